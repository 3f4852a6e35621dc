// Stand-in for RoR2's effect spawning (EffectManager, EffectData, EffectComponent, EffectDef), camera shake emitters, and the projectile and audio namespaces.
using UnityEngine;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin, start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f, genericFloat;
        public uint genericUInt;
        public Color32 color = new Color32(255, 255, 255, 255);
        public GameObject rootObject;

        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
    }

    public class EffectDef
    {
        public GameObject prefab;
        public EffectDef(GameObject prefab) { this.prefab = prefab; }
    }

    // The effect prefabs of the loaded content packs; only these can be spawned.
    public static class EffectCatalog
    {
        internal static readonly System.Collections.Generic.HashSet<GameObject> prefabs = new System.Collections.Generic.HashSet<GameObject>();
    }

    public static class EffectManager
    {
        // The copy of the data is in place before the effect's Start runs; on a single-player host transmit changes nothing.
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            if (!EffectCatalog.prefabs.Contains(effectPrefab)) { System.Console.WriteLine("[Warning: EffectManager] " + effectPrefab.name + " is not in the effect catalog"); return; }
            var go = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            var ec = go.GetComponent<EffectComponent>();
            if (ec) ec.effectData = effectData.Clone();
        }
    }

    public struct Wave
    {
        public float amplitude, frequency;
    }

    // A shake source that lasts its duration; cameras within radius would shake by the wave.
    public class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
        public float duration, radius;
        public bool scaleShakeRadiusWithLocalScale;

        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool scaleShakeRadiusWithLocalScale)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            var s = go.AddComponent<ShakeEmitter>();
            s.wave = wave; s.duration = duration; s.radius = radius; s.scaleShakeRadiusWithLocalScale = scaleShakeRadiusWithLocalScale;
            Destroy(go, duration);
            return s;
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour { }
}

namespace RoR2.Audio
{
    public class NetworkSoundEventDef : ScriptableObject { }
}
