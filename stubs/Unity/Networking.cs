// Stand-in for UnityEngine.Networking (UNET) as a single-player host: server and client are both this process, objects get net ids, and writer/reader really round-trip their values.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public uint Value { get; }
        public NetworkInstanceId(uint value) { Value = value; }
        public bool IsEmpty() => Value == 0;
        public override bool Equals(object o) => o is NetworkInstanceId n && n.Value == Value;
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        static uint last;
        internal static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        public NetworkInstanceId netId { get; private set; }

        internal void Assign()
        {
            if (!netId.IsEmpty()) return;
            netId = new NetworkInstanceId(++last);
            spawned[last] = this;
        }

        /// <summary>
        /// Ids are handed out in Awake here, while UNET leaves netId empty until the object is
        /// spawned; Spawn then keeps an id that was already given.
        /// </summary>
        void Awake() => Assign();
        void OnDestroy() => spawned.Remove(netId.Value);
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public uint syncVarDirtyBits { get; private set; }
        public void SetDirtyBit(uint bits) => syncVarDirtyBits |= bits;
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }

    public static class NetworkServer
    {
        /// <summary>
        /// Always true here, and settable, while in UNET it is read-only and true only once a
        /// server has been started.
        /// </summary>
        public static bool active = true;

        public static void Spawn(GameObject go)
        {
            var id = go.GetComponent<NetworkIdentity>();
            if (id) id.Assign();
        }

        public static void Destroy(GameObject go) => Object.Destroy(go);

        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            NetworkIdentity.spawned.TryGetValue(netId.Value, out var i) && i ? i.gameObject : null;
    }

    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }

    public class NetworkWriter
    {
        readonly MemoryStream ms = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() => w = new BinaryWriter(ms);
        public byte[] ToArray() => ms.ToArray();
        public void Write(bool v) => w.Write(v);
        public void Write(byte v) => w.Write(v);
        public void Write(short v) => w.Write(v);
        public void Write(float v) => w.Write(v);
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        // A GameObject travels as its NetworkIdentity's net id (0 for none).
        public void Write(GameObject v)
        {
            var id = v ? v.GetComponent<NetworkIdentity>() : null;
            WritePackedUInt32(id ? id.netId.Value : 0u);
        }
        public void WritePackedUInt32(uint v) => w.Write7BitEncodedInt((int)v);
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] buffer) => r = new BinaryReader(new MemoryStream(buffer));
        public bool ReadBoolean() => r.ReadBoolean();
        public byte ReadByte() => r.ReadByte();
        public short ReadInt16() => r.ReadInt16();
        public float ReadSingle() => r.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public GameObject ReadGameObject() => ClientScene.FindLocalObject(new NetworkInstanceId(ReadPackedUInt32()));
        public uint ReadPackedUInt32() => (uint)r.Read7BitEncodedInt();
    }
}
