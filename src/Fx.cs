using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace DeidaraMod
{
    // The shared effect toolkit: effect prefabs and their spawning, pooled particle systems, and
    // the textures and materials the effects are drawn with (made in code).
    public static class Fx
    {
        public static readonly List<EffectDef> Effects = new List<EffectDef>();
        public static Texture2D Soft, Ring;
        public static Material Glow, SmokeMat;

        // Builds the textures and materials every effect shares.
        public static void Prepare()
        {
            Soft = Radial(r => 1f - Mathf.SmoothStep(0f, 1f, r));
            // A band peaking at 0.8 of the radius, gone 0.15 either side.
            Ring = Radial(r => 1f - Mathf.Abs(r - 0.8f) / 0.15f);
            Glow = Additive(Soft);
            SmokeMat = AlphaTex(ClayFx.Puff);
        }

        // A white 64x64 texture whose alpha is a function of the distance from the centre
        // (0 at the centre, 1 at the edge midpoints).
        static Texture2D Radial(Func<float, float> alpha)
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            var px = new Color[64 * 64];
            for (var y = 0; y < 64; y++)
            {
                for (var x = 0; x < 64; x++)
                {
                    var r = Vector2.Distance(new Vector2(x, y), new Vector2(31.5f, 31.5f)) / 31.5f;
                    px[y * 64 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha(r)));
                }
            }
            t.SetPixels(px);
            t.Apply(true);
            t.wrapMode = TextureWrapMode.Clamp;
            return t;
        }

        // The particle shaders double their default grey _TintColor, so particle colours come
        // through as given until a caller sets a tint.
        public static Material Additive(Texture2D t) =>
            new Material(Shader.Find("Legacy Shaders/Particles/Additive")) { mainTexture = t };
        public static Material AlphaTex(Texture2D t) =>
            new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended")) { mainTexture = t };

        // Soft-particle fade against the scene depth and a render queue (-1 keeps the material's).
        // `copy` leaves the given material untouched.
        public static Material Soft3D(Material m, float invFade, int queue, bool copy = false)
        {
            if (copy) m = new Material(m);
            m.SetFloat("_InvFade", invFade);
            if (queue >= 0) m.renderQueue = queue;
            return m;
        }

        // Particle vertex colours reach the shader unconverted, so a colour is given gamma-encoded.
        public static Color Enc(Color c) => c.gamma;

        // A gradient from (time, colour) pairs; each colour's alpha becomes an alpha key.
        public static Gradient Grad(params object[] keys)
        {
            var n = keys.Length / 2;
            var ck = new GradientColorKey[n];
            var ak = new GradientAlphaKey[n];
            for (var i = 0; i < n; i++)
            {
                var t = (float)keys[i * 2];
                var c = (Color)keys[i * 2 + 1];
                ck[i] = new GradientColorKey(c, t);
                ak[i] = new GradientAlphaKey(c.a, t);
            }
            var g = new Gradient();
            g.SetKeys(ck, ak);
            return g;
        }

        // An effect prefab: an EffectComponent plus what `setup` adds, listed for the content pack.
        public static GameObject MakeEffect(string name, Action<GameObject> setup)
        {
            var go = new GameObject(name);
            go.AddComponent<EffectComponent>();
            setup(go);
            var prefab = PrefabAPI.InstantiateClone(go, name, false);
            Object.DestroyImmediate(go);
            Effects.Add(new EffectDef(prefab));
            return prefab;
        }

        // Spawns the effect for everyone; Local plays it on this machine only.
        public static void Emit(GameObject fx, Vector3 origin, float scale, Vector3 start, float f, GameObject root = null) =>
            Spawn(fx, origin, scale, start, f, root, true);
        public static void EmitRoot(GameObject fx, Vector3 origin, float scale, Vector3 start, float f, GameObject root) =>
            Spawn(fx, origin, scale, start, f, root, true);
        public static void Local(GameObject fx, Vector3 origin, float scale, Vector3 start, float f, GameObject root) =>
            Spawn(fx, origin, scale, start, f, root, false);

        static void Spawn(GameObject fx, Vector3 origin, float scale, Vector3 start, float f, GameObject root, bool transmit)
        {
            EffectManager.SpawnEffect(fx, new EffectData { origin = origin, scale = scale, start = start,
                genericFloat = f, rootObject = root }, transmit);
        }

        // A lasting world-space system that only One emits into; size and colour follow the curves
        // over each particle's life.
        public static ParticleSystem Pool(string name, Material m, int max, float gravity, float drag,
            AnimationCurve size, Gradient col)
        {
            var go = new GameObject(name);
            Object.DontDestroyOnLoad(go);
            var ps = go.AddComponent<ParticleSystem>();
            var mn = ps.main;
            mn.maxParticles = max;
            mn.gravityModifier = gravity;
            mn.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = ps.emission;
            em.enabled = false;
            var lv = ps.limitVelocityOverLifetime;
            lv.enabled = true;
            lv.drag = drag;
            var so = ps.sizeOverLifetime;
            so.enabled = true;
            so.size = new ParticleSystem.MinMaxCurve(1f, size);
            var co = ps.colorOverLifetime;
            co.enabled = true;
            co.color = col;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
            return ps;
        }

        // One particle into a pool, at a random angle, turning up to `spin` degrees a second.
        public static void One(ParticleSystem ps, Vector3 pos, Vector3 vel, float size, float life,
            float spin = 0f, Color? tint = null)
        {
            if (!ps) return;
            ps.Emit(new ParticleSystem.EmitParams { position = pos, velocity = vel, startSize = size,
                startLifetime = life, rotation = Random.Range(0f, 360f), angularVelocity = Random.Range(-spin, spin),
                startColor = tint ?? Color.white }, 1);
        }

        // A system under an effect that emits only when the caller calls Emit; particles fade out
        // over their life.
        public static ParticleSystem Particles(Transform parent, Material m, Color c, float size, float life,
            float speed, int max)
        {
            var go = new GameObject("Particles");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            var mn = ps.main;
            mn.startColor = c;
            mn.startSize = size;
            mn.startLifetime = life;
            mn.startSpeed = speed;
            mn.maxParticles = max;
            var em = ps.emission;
            em.enabled = false;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.1f;
            var so = ps.sizeOverLifetime;
            so.enabled = true;
            var co = ps.colorOverLifetime;
            co.enabled = true;
            co.color = Grad(0f, Color.white, 1f, new Color(1f, 1f, 1f, 0f));
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = m;
            return ps;
        }

        // A textured quad without a collider.
        public static GameObject Quad(Transform parent, Material m, string name)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = name;
            Object.DestroyImmediate(go.GetComponent<Collider>());
            if (parent) go.transform.SetParent(parent, false);
            go.GetComponent<Renderer>().sharedMaterial = m;
            return go;
        }

        // Dirt clods thrown up and out from around a point.
        public static void Debris(Vector3 at, float radius, int count, float speed, float size, float life)
        {
            for (var i = 0; i < count; i++)
            {
                var d = Random.onUnitSphere;
                d.y = Mathf.Abs(d.y);
                One(ClayFx.Dirt, at + d * radius, d * speed * Random.Range(0.5f, 1f),
                    size * Random.Range(0.3f, 1f), life * Random.Range(0.7f, 1f));
            }
        }

        // The scene camera of the local viewer, or null.
        public static Camera Cam()
        {
            foreach (var rig in CameraRigController.readOnlyInstancesList)
            {
                if (rig && rig.localUserViewer != null) return rig.sceneCam;
            }
            return null;
        }
    }
}
