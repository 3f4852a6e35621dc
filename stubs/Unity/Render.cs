// Stand-in for UnityEngine's rendering objects: renderers, meshes (real geometry, bounds, normals, skinning bake), materials, shaders, property blocks, lights and cameras.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CullMode { Off, Front, Back }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Renderer : Component
    {
        [SerializeField] Material[] mats = new Material[0];
        public bool enabled = true, forceRenderingOff, receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        MaterialPropertyBlock block;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        public void SetPropertyBlock(MaterialPropertyBlock b) => block = b == null ? null : new MaterialPropertyBlock(b);
        public void GetPropertyBlock(MaterialPropertyBlock b) => b.CopyFrom(block);
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // World-space box around a local box under a matrix.
        internal static Bounds ToWorld(Bounds b, Matrix4x4 m)
        {
            Vector3 e = b.extents;
            var w = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(m.MultiplyPoint3x4(b.center), w * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                return mf && mf.sharedMesh ? ToWorld(mf.sharedMesh.bounds, transform.localToWorldMatrix) : base.bounds;
            }
        }
    }

    public class MeshFilter : Component
    {
        [SerializeField] Mesh m;
        public Mesh sharedMesh { get => m; set => m = value; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Transform[] bs = new Transform[0];
        [SerializeField] Transform root;
        [SerializeField] Mesh m;
        public Transform[] bones { get => (Transform[])bs.Clone(); set => bs = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Transform rootBone { get => root; set => root = value; }
        public Mesh sharedMesh { get => m; set => m = value; }
        float[] shapeW = new float[0];
        public void SetBlendShapeWeight(int index, float weight)
        {
            if (index >= shapeW.Length) Array.Resize(ref shapeW, index + 1);
            shapeW[index] = weight;
        }

        // Blend shape offsets (weight relative to each shape's frame weight), then linear blend skinning of the shared mesh into world space.
        Vector3[] Skin(Vector3[] src, bool point)
        {
            if (point)
            {
                src = (Vector3[])src.Clone();
                for (int s = 0; s < shapeW.Length && s < m.shapes.Length; s++)
                    if (shapeW[s] != 0f)
                        for (int i = 0; i < src.Length; i++) src[i] += m.shapes[s].d[i] * (shapeW[s] / m.shapes[s].w);
            }
            var bw = m.boneWeights;
            var bp = m.bindposes;
            var mats = new Matrix4x4[bs.Length];
            for (int i = 0; i < bs.Length; i++)
                mats[i] = (bs[i] ? bs[i].localToWorldMatrix : transform.localToWorldMatrix) * (i < bp.Length ? bp[i] : Matrix4x4.identity);
            var own = transform.localToWorldMatrix;
            var o = new Vector3[src.Length];
            for (int v = 0; v < src.Length; v++)
            {
                if (v >= bw.Length || bs.Length == 0) { o[v] = point ? own.MultiplyPoint3x4(src[v]) : own.MultiplyVector(src[v]); continue; }
                var w = bw[v];
                Vector3 acc = Vector3.zero;
                acc += Apply(mats, w.boneIndex0, w.weight0, src[v], point);
                acc += Apply(mats, w.boneIndex1, w.weight1, src[v], point);
                acc += Apply(mats, w.boneIndex2, w.weight2, src[v], point);
                acc += Apply(mats, w.boneIndex3, w.weight3, src[v], point);
                o[v] = acc;
            }
            return o;
        }

        static Vector3 Apply(Matrix4x4[] mats, int i, float w, Vector3 v, bool point) =>
            w == 0f || i < 0 || i >= mats.Length ? Vector3.zero : (point ? mats[i].MultiplyPoint3x4(v) : mats[i].MultiplyVector(v)) * w;

        public void BakeMesh(Mesh mesh, bool useScale = false)
        {
            mesh.CopyFrom(m);
            var inv = useScale ? Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse : transform.worldToLocalMatrix;
            var v = Skin(m.vertices, true);
            var n = Skin(m.normals, false);
            for (int i = 0; i < v.Length; i++) v[i] = inv.MultiplyPoint3x4(v[i]);
            for (int i = 0; i < n.Length; i++) n[i] = inv.MultiplyVector(n[i]).normalized;
            mesh.vertices = v;
            mesh.normals = n;
            mesh.RecalculateBounds();
        }

        public override Bounds bounds
        {
            get
            {
                if (!m || m.vertexCount == 0) return base.bounds;
                var v = Skin(m.vertices, true);
                var b = new Bounds(v[0], Vector3.zero);
                foreach (var p in v) b.Encapsulate(p);
                return b;
            }
        }
    }

    public class LineRenderer : Renderer { }
    public class TrailRenderer : Renderer { }

    public class BillboardRenderer : Renderer { }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    // Arrays are replaced, never changed in place, so copies made by Instantiate stay independent.
    public class Mesh : Object
    {
        Vector3[] v = new Vector3[0], n = new Vector3[0];
        Vector2[] uv0 = new Vector2[0];
        Color[] col = new Color[0];
        BoneWeight[] bw = new BoneWeight[0];
        Matrix4x4[] bp = new Matrix4x4[0];
        int[][] sub = { new int[0] };
        MeshTopology[] topo = { MeshTopology.Triangles };
        internal (string n, float w, Vector3[] d)[] shapes = new (string, float, Vector3[])[0];
        public Bounds bounds { get; set; }
        /// <summary>
        /// Unity reports false for a mesh imported without read/write access, while this stub
        /// always gives true.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => v.Length;
        public Vector3[] vertices { get => (Vector3[])v.Clone(); set => v = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])n.Clone(); set => n = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set => uv0 = (Vector2[])value.Clone(); }
        public Color32[] colors32 { get => Array.ConvertAll(col, c => (Color32)c); set => col = Array.ConvertAll(value, c => (Color)c); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])bw.Clone(); set => bw = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])bp.Clone(); set => bp = (Matrix4x4[])value.Clone(); }
        public int subMeshCount
        {
            get => sub.Length;
            set { var s = new int[value][]; var t = new MeshTopology[value]; for (int i = 0; i < value; i++) { s[i] = i < sub.Length ? sub[i] : new int[0]; t[i] = i < topo.Length ? topo[i] : MeshTopology.Triangles; } sub = s; topo = t; }
        }
        public int[] triangles
        {
            get { var l = new List<int>(); for (int i = 0; i < sub.Length; i++) if (topo[i] == MeshTopology.Triangles) l.AddRange(sub[i]); return l.ToArray(); }
            set { sub = new[] { (int[])value.Clone() }; topo = new[] { MeshTopology.Triangles }; RecalculateBounds(); }
        }
        public void SetVertices(List<Vector3> p) => v = p.ToArray();
        /// <summary>
        /// Unity keeps UVs for several channels, but this stub stores channel 0 only and drops
        /// every other channel without an error.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> p) { if (channel == 0) uv0 = p.ToArray(); }
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true) => SetIndices(t.ToArray(), 0, t.Count, MeshTopology.Triangles, submesh, calculateBounds, 0);
        public void SetIndices(int[] idx, int start, int length, MeshTopology t, int submesh, bool calculateBounds, int baseVertex)
        {
            if (submesh >= sub.Length) subMeshCount = submesh + 1;
            var s = (int[][])sub.Clone();
            var tp = (MeshTopology[])topo.Clone();
            s[submesh] = new int[length];
            for (int i = 0; i < length; i++) s[submesh][i] = idx[start + i] + baseVertex;
            tp[submesh] = t;
            sub = s; topo = tp;
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetIndices(int submesh) => (int[])sub[submesh].Clone();
        public MeshTopology GetTopology(int submesh) => topo[submesh];
        public void MarkDynamic() { }
        public void ClearBlendShapes() => shapes = new (string, float, Vector3[])[0];
        // One frame per shape is kept (the vertex offsets; normal and tangent offsets are not used).
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var l = new List<(string, float, Vector3[])>(shapes) { (shapeName, frameWeight, (Vector3[])deltaVertices.Clone()) };
            shapes = l.ToArray();
        }

        public void RecalculateBounds()
        {
            if (v.Length == 0) { bounds = default; return; }
            var b = new Bounds(v[0], Vector3.zero);
            foreach (var p in v) b.Encapsulate(p);
            bounds = b;
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var a = new Vector3[v.Length];
            for (int s = 0; s < sub.Length; s++)
            {
                if (topo[s] != MeshTopology.Triangles) continue;
                var t = sub[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                    a[t[i]] += f; a[t[i + 1]] += f; a[t[i + 2]] += f;
                }
            }
            for (int i = 0; i < a.Length; i++) a[i] = a[i].normalized;
            n = a;
        }

        internal void CopyFrom(Mesh o)
        {
            v = o.v; n = o.n; uv0 = o.uv0; col = o.col; bw = o.bw; bp = o.bp; sub = o.sub; topo = o.topo; shapes = o.shapes; bounds = o.bounds;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public int renderQueue = 2000;
        // Game shaders are not shipped here; every name resolves to one shared plain shader object.
        public static Shader Find(string name)
        {
            // Unity's Shader.Find gives null for a name it cannot find, but here every name gets a
            // shader object, cached per name and remade if destroyed. Its queue is 3000 when the
            // name contains Particles and 2000 otherwise.
            if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader { name = name, renderQueue = name.Contains("Particles") ? 3000 : 2000 };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    // Named values shared by Material and MaterialPropertyBlock, keyed by property id.
    public class MaterialPropertyBlock
    {
        internal Dictionary<int, object> p = new Dictionary<int, object>();
        public MaterialPropertyBlock() { }
        internal MaterialPropertyBlock(MaterialPropertyBlock o) => CopyFrom(o);
        internal void CopyFrom(MaterialPropertyBlock o) => p = o == null ? new Dictionary<int, object>() : new Dictionary<int, object>(o.p);
        public void SetColor(string n, Color c) => p[Shader.PropertyToID(n)] = c;
        public void SetColor(int id, Color c) => p[id] = c;
        public void SetFloat(string n, float f) => p[Shader.PropertyToID(n)] = f;
        public void SetFloat(int id, float f) => p[id] = f;
        public void SetVector(string n, Vector4 f) => p[Shader.PropertyToID(n)] = f;
        public void SetTexture(string n, Texture t) => p[Shader.PropertyToID(n)] = t;
        public Color GetColor(string n) => p.TryGetValue(Shader.PropertyToID(n), out var o) && o is Color c ? c : default;
    }

    // Fields are plain collections, so Instantiate gives the copy its own.
    public class Material : Object
    {
        Dictionary<int, object> p = new Dictionary<int, object>();
        HashSet<string> kw = new HashSet<string>();
        int queue = -1;
        public Shader shader;
        public Material(Shader s) { shader = s; name = s ? s.name : ""; }
        public Material(Material m) { shader = m.shader; name = m.name; queue = m.queue; p = new Dictionary<int, object>(m.p); kw = new HashSet<string>(m.kw); }
        MaterialPropertyBlock B => new MaterialPropertyBlock { p = p };
        // -1 stands for the shader's own queue.
        public int renderQueue { get => queue >= 0 ? queue : shader ? shader.renderQueue : 2000; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// In Unity this tells whether the material's shader declares the property. Here it is true
        /// only once a value for that name has been set on this material, because these shaders
        /// hold no property list.
        /// </summary>
        public bool HasProperty(string n) => p.ContainsKey(Shader.PropertyToID(n));
        public void SetColor(string n, Color c) => B.SetColor(n, c);
        public Color GetColor(string n) => B.GetColor(n);
        public void SetFloat(string n, float f) => B.SetFloat(n, f);
        public void SetInt(string n, int i) => B.SetFloat(n, i);
        public void SetVector(string n, Vector4 v) => B.SetVector(n, v);
        public void SetTexture(string n, Texture t) => B.SetTexture(n, t);
        public Texture GetTexture(string n) => p.TryGetValue(Shader.PropertyToID(n), out var o) ? o as Texture : null;
        public void SetTextureScale(string n, Vector2 s) => p[Shader.PropertyToID(n + "_ST.scale")] = s;
        public void EnableKeyword(string k) => kw.Add(k);
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f, intensity = 1f;
        public Color color = Color.white;
        public LightShadows shadows;
        public LightRenderMode renderMode;
    }

    public class Camera : Behaviour
    {
        // The first enabled camera tagged MainCamera, else the only enabled camera.
        public static Camera main
        {
            get
            {
                var on = new List<Camera>();
                foreach (var c in FindObjectsOfType<Camera>()) if (c.isActiveAndEnabled) on.Add(c);
                // Unity's Camera.main gives null when no enabled camera carries the MainCamera
                // tag. Falling back to a single untagged camera is this stub's own rule.
                foreach (var c in on) if (c.CompareTag("MainCamera")) return c;
                return on.Count == 1 ? on[0] : null;
            }
        }
    }
}
