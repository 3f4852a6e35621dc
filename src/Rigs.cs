using System.Collections.Generic;
using UnityEngine;

namespace DeidaraMod
{
    // Rigs built from the model pack: a root holding the bones, one skinned mesh per pack mesh and a
    // legacy Animation whose clip curves are paths from that root.
    public static class Rigs
    {
        sealed class Parts
        {
            public Mesh[] meshes;
            public Material[] mats;
            public AnimationClip[] clips;
        }

        // Meshes, materials and clips are made once per role and shared by every rig of it.
        static readonly Dictionary<string, Parts> made = new Dictionary<string, Parts>();
        static readonly string[] Channels =
        {
            "localPosition.x", "localPosition.y", "localPosition.z",
            "localRotation.x", "localRotation.y", "localRotation.z", "localRotation.w",
            "localScale.x", "localScale.y", "localScale.z"
        };
        static Material clay, clayWarm;

        public static Material Clay => clay ? clay : clay = Lit(new Color(0.9f, 0.88f, 0.82f));
        public static Material ClayWarm => clayWarm ? clayWarm : clayWarm = Lit(new Color(0.95f, 0.8f, 0.62f));

        static Material Lit(Color c) => new Material(Shader.Find("Standard")) { color = c };

        // A clay creature scaled by scale; a role missing from the pack gives none.
        public static GameObject Creature(string id, Transform parent = null, float scale = 1f)
        {
            if (!Media.HasModel(id)) return null;
            var rig = Make(id, parent, Clay, null, out _);
            rig.transform.localScale = Vector3.one * scale;
            return rig;
        }

        // Deidara's rig with only the pose clip "charsel11" (the statue).
        public static GameObject Instantiate(Transform parent) => Make("Deidara", parent, null, "charsel11", out _);

        // Leaves the bare body: the outfit meshes go at once, before the caller reads the renderers.
        public static void StripOutfits(GameObject rig)
        {
            foreach (var r in rig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.name.StartsWith("outfit")) Object.DestroyImmediate(r.gameObject);
        }

        // Builds the role's rig at rest under parent; mat replaces the pack's colours, and only keeps one clip.
        internal static GameObject Make(string role, Transform parent, Material mat, string only, out Transform[] bones)
        {
            var m = Media.Model(role);
            var root = new GameObject(role + "Rig");
            root.transform.SetParent(parent, false);
            bones = new Transform[m.bones.Length];
            for (int i = 0; i < bones.Length; i++) bones[i] = new GameObject(m.bones[i].name).transform;
            // A bone may come before its parent in the pack, so parents are set once all exist.
            for (int i = 0; i < bones.Length; i++)
            {
                var b = m.bones[i];
                bones[i].SetParent(b.parent < 0 ? root.transform : bones[b.parent], false);
                bones[i].localPosition = V(b.rest.p, 0);
                bones[i].localRotation = new Quaternion(b.rest.q[0], b.rest.q[1], b.rest.q[2], b.rest.q[3]);
                bones[i].localScale = V(b.rest.s, 0);
            }
            if (!made.TryGetValue(role, out var parts)) made[role] = parts = Bake(m, bones, root.transform);
            for (int i = 0; i < parts.meshes.Length; i++)
            {
                var go = new GameObject(m.meshes[i].name);
                go.transform.SetParent(root.transform, false);
                var r = go.AddComponent<SkinnedMeshRenderer>();
                r.sharedMesh = parts.meshes[i];
                r.bones = bones;
                r.rootBone = root.transform;
                r.sharedMaterial = mat ? mat : parts.mats[i];
            }
            var anim = root.AddComponent<Animation>();
            foreach (var c in parts.clips)
                if (only == null || c.name == only) anim.AddClip(c, c.name);
            return root;
        }

        // Meshes are in root space at rest, so each bind pose is the bone's rest inverse from the root.
        static Parts Bake(ModelData m, Transform[] bones, Transform root)
        {
            var bind = new Matrix4x4[bones.Length];
            var paths = new string[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                bind[i] = bones[i].worldToLocalMatrix * root.localToWorldMatrix;
                paths[i] = bones[i].name;
                for (var t = bones[i].parent; t != root; t = t.parent) paths[i] = t.name + "/" + paths[i];
            }
            var parts = new Parts
            {
                meshes = new Mesh[m.meshes.Length],
                mats = new Material[m.meshes.Length],
                clips = new AnimationClip[m.clips.Length]
            };
            for (int i = 0; i < m.meshes.Length; i++)
            {
                var d = m.meshes[i];
                int n = d.v.Length / 3;
                var w = new BoneWeight[n];
                // Four bone indices and weights per vertex.
                for (int k = 0; k < n; k++)
                    w[k] = new BoneWeight
                    {
                        boneIndex0 = d.bi[k * 4], boneIndex1 = d.bi[k * 4 + 1], boneIndex2 = d.bi[k * 4 + 2], boneIndex3 = d.bi[k * 4 + 3],
                        weight0 = d.bw[k * 4], weight1 = d.bw[k * 4 + 1], weight2 = d.bw[k * 4 + 2], weight3 = d.bw[k * 4 + 3]
                    };
                var mesh = new Mesh { name = d.name };
                mesh.vertices = V3(d.v);
                mesh.normals = V3(d.n);
                var uv = new Vector2[n];
                for (int k = 0; k < n; k++) uv[k] = new Vector2(d.uv[k * 2], d.uv[k * 2 + 1]);
                mesh.uv = uv;
                mesh.boneWeights = w;
                mesh.bindposes = bind;
                mesh.triangles = d.tri;
                mesh.RecalculateBounds();
                parts.meshes[i] = mesh;
                var mat = Lit(new Color(d.color[0], d.color[1], d.color[2], d.color[3]));
                mat.mainTexture = Media.Texture(d.texture);
                parts.mats[i] = mat;
            }
            // Frames spread evenly over the clip's duration; each bone holds ten curves.
            for (int i = 0; i < m.clips.Length; i++)
            {
                var c = m.clips[i];
                var clip = new AnimationClip { name = c.name, legacy = true, wrapMode = c.loop ? WrapMode.Loop : WrapMode.ClampForever };
                int frames = c.frames.Length;
                for (int b = 0; b < c.frames[0].bones.Length; b++)
                    for (int ch = 0; ch < 10; ch++)
                    {
                        var keys = new Keyframe[frames];
                        for (int f = 0; f < frames; f++)
                        {
                            var p = c.frames[f].bones[b];
                            keys[f] = new Keyframe(frames > 1 ? c.duration * f / (frames - 1) : 0f,
                                ch < 3 ? p.p[ch] : ch < 7 ? p.q[ch - 3] : p.s[ch - 7]);
                        }
                        clip.SetCurve(paths[b], typeof(Transform), Channels[ch], new AnimationCurve(keys));
                    }
                parts.clips[i] = clip;
            }
            return parts;
        }

        static Vector3 V(float[] a, int i) => new Vector3(a[i], a[i + 1], a[i + 2]);

        static Vector3[] V3(float[] a)
        {
            var v = new Vector3[a.Length / 3];
            for (int i = 0; i < v.Length; i++) v[i] = V(a, i * 3);
            return v;
        }
    }
}
