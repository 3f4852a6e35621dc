// Stand-in for UnityEngine's particle systems and gradients: module settings are plain data; emitted particles are real and age, fall, slow and expire as Time.time advances.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Donut = 17 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float c) : this() { constantMin = constantMax = c; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            /// <summary>
            /// TwoCurves is treated like Curve here: it reads the one curve and ignores lerp, while
            /// Unity blends a min and a max curve by the per-particle random.
            /// </summary>
            public MinMaxCurve(float multiplier, AnimationCurve c) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curve = c; }
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
            // t is the normalised life time, lerp the per-particle random between min and max.
            public float Evaluate(float t, float lerp) => mode switch
            {
                ParticleSystemCurveMode.Constant => constantMax,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerp),
                _ => curve != null ? curve.Evaluate(t) * curveMultiplier : curveMultiplier,
            };
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color c) : this() { colorMin = colorMax = c; }
            public MinMaxGradient(Gradient g) : this() { mode = ParticleSystemGradientMode.Gradient; gradient = g; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
            /// <summary>
            /// TwoGradients falls back to the single gradient here, where Unity blends two
            /// gradients by the per-particle random.
            /// </summary>
            public Color Evaluate(float t, float lerp) => mode switch
            {
                ParticleSystemGradientMode.Color => colorMax,
                ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerp),
                _ => gradient != null ? gradient.Evaluate(t) : Color.white,
            };
        }

        public struct Particle
        {
            public Vector3 position, velocity;
            public float startSize, startLifetime, remainingLifetime, rotation, angularVelocity;
            public Color32 startColor;
        }

        // Each value set here replaces the system's own start value for the emitted particles.
        public struct EmitParams
        {
            Vector3? p, v; float? size, life, rot, spin; Color32? col;
            public Vector3 position { get => p ?? default; set => p = value; }
            public Vector3 velocity { get => v ?? default; set => v = value; }
            public float startSize { get => size ?? 0f; set => size = value; }
            public float startLifetime { get => life ?? 0f; set => life = value; }
            public float rotation { get => rot ?? 0f; set => rot = value; }
            public float angularVelocity { get => spin ?? 0f; set => spin = value; }
            public Color32 startColor { get => col ?? default; set => col = value; }
            internal void Apply(ref Particle q)
            {
                if (p.HasValue) q.position = p.Value;
                if (v.HasValue) q.velocity = v.Value;
                if (size.HasValue) q.startSize = size.Value;
                if (life.HasValue) q.startLifetime = q.remainingLifetime = life.Value;
                if (rot.HasValue) q.rotation = rot.Value;
                if (spin.HasValue) q.angularVelocity = spin.Value;
                if (col.HasValue) q.startColor = col.Value;
            }
        }

        [Serializable]
        public class MainModule
        {
            public float duration = 5f, simulationSpeed = 1f;
            public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
        }

        [Serializable]
        public class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
        }

        [Serializable]
        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f, donutRadius = 0.2f;
            public Vector3 position, rotation, scale = Vector3.one;
        }

        [Serializable]
        public class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color = Color.white;
        }

        [Serializable]
        public class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size = 1f;
        }

        [Serializable]
        public class LimitVelocityOverLifetimeModule
        {
            public bool enabled;
            public float dampen, drag;
            public MinMaxCurve limit = 1f;
        }

        [SerializeField] MainModule mainM = new MainModule();
        [SerializeField] EmissionModule emissionM = new EmissionModule();
        [SerializeField] ShapeModule shapeM = new ShapeModule();
        [SerializeField] ColorOverLifetimeModule colorM = new ColorOverLifetimeModule();
        [SerializeField] SizeOverLifetimeModule sizeM = new SizeOverLifetimeModule();
        [SerializeField] LimitVelocityOverLifetimeModule limitM = new LimitVelocityOverLifetimeModule();
        public MainModule main => mainM;
        public EmissionModule emission => emissionM;
        public ShapeModule shape => shapeM;
        public ColorOverLifetimeModule colorOverLifetime => colorM;
        public SizeOverLifetimeModule sizeOverLifetime => sizeM;
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => limitM;

        // Particles live in the simulation space (local to the transform, or world).
        readonly List<Particle> live = new List<Particle>();
        bool? playing;
        bool emitting;
        float simT = float.NaN, playT, rateAcc;

        // Advances the particles to Time.time: lazily, whenever the system is looked at or changed.
        void Sim()
        {
            float now = Time.time;
            // playOnAwake starts the system at the first Sim call rather than at Awake as in
            // Unity, so the duration clock of a non-looping system starts then.
            if (playing == null) { playing = emitting = mainM.playOnAwake; playT = now; }
            float dt = float.IsNaN(simT) ? 0f : (now - simT) * mainM.simulationSpeed;
            simT = now;
            if (dt <= 0f || !gameObject.activeInHierarchy) return;
            Vector3 g = Physics.gravity * mainM.gravityModifier.Evaluate(0f, 0.5f);
            // Only drag is applied here, and limit and dampen are never read, while Unity also
            // slows particles whose speed is above the limit by the dampen fraction.
            float drag = limitM.enabled ? limitM.drag : 0f;
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var q = live[i];
                q.remainingLifetime -= dt;
                if (q.remainingLifetime <= 0f) { live.RemoveAt(i); continue; }
                q.velocity = (q.velocity + g * dt) * Mathf.Max(0f, 1f - drag * dt);
                q.position += q.velocity * dt;
                q.rotation += q.angularVelocity * dt;
                live[i] = q;
            }
            if (playing == true && emitting)
            {
                if (!mainM.loop && now - playT >= mainM.duration) emitting = false;
                else if (emissionM.enabled)
                {
                    rateAcc += emissionM.rateOverTime.Evaluate(0f, Random.value) * dt;
                    int n = (int)rateAcc;
                    rateAcc -= n;
                    int first = live.Count;
                    Spawn(n, null);
                    // Spread the births over the step, so a long step leaves the right ages behind.
                    for (int i = live.Count - 1; i >= first; i--)
                    {
                        var q = live[i];
                        float age = dt * (i - first + 0.5f) / n;
                        q.remainingLifetime -= age;
                        q.position += q.velocity * age;
                        if (q.remainingLifetime <= 0f) live.RemoveAt(i); else live[i] = q;
                    }
                }
            }
            if (playing == true && !emitting && !mainM.loop && live.Count == 0) playing = false;
        }

        void Spawn(int count, EmitParams? ep)
        {
            bool world = mainM.simulationSpace == ParticleSystemSimulationSpace.World;
            var shapeRot = Quaternion.Euler(shapeM.rotation);
            for (int i = 0; i < count && live.Count < mainM.maxParticles; i++)
            {
                float r = Random.value;
                Vector3 pos, dir;
                if (!shapeM.enabled) { pos = Vector3.zero; dir = Random.onUnitSphere; }
                else
                {
                    switch (shapeM.shapeType)
                    {
                        case ParticleSystemShapeType.Hemisphere:
                        case ParticleSystemShapeType.Sphere:
                            dir = Random.onUnitSphere;
                            if (shapeM.shapeType == ParticleSystemShapeType.Hemisphere) dir.z = Mathf.Abs(dir.z);
                            pos = dir * (shapeM.radius * Mathf.Pow(Random.value, 1f / 3f));
                            break;
                        case ParticleSystemShapeType.Donut:
                        case ParticleSystemShapeType.Circle:
                            float a = Random.Range(0f, Mathf.PI * 2f);
                            dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                            pos = dir * shapeM.radius;
                            if (shapeM.shapeType == ParticleSystemShapeType.Donut) pos += Random.insideUnitSphere * shapeM.donutRadius;
                            break;
                        case ParticleSystemShapeType.Box:
                            pos = Vector3.Scale(new Vector3(Random.value - 0.5f, Random.value - 0.5f, Random.value - 0.5f), shapeM.scale);
                            dir = Vector3.forward;
                            break;
                        default:
                            var d = Random.insideUnitCircle;
                            pos = new Vector3(d.x, d.y, 0f) * shapeM.radius;
                            float spread = Mathf.Tan(shapeM.angle * Mathf.Deg2Rad);
                            dir = new Vector3(d.x * spread, d.y * spread, 1f).normalized;
                            break;
                    }
                    pos = shapeRot * Vector3.Scale(pos, shapeM.scale) + shapeM.position;
                    dir = shapeRot * dir;
                }
                if (world) { pos = transform.TransformPoint(pos); dir = transform.TransformDirection(dir); }
                float life = mainM.startLifetime.Evaluate(0f, Random.value);
                var q = new Particle
                {
                    position = pos, velocity = dir * mainM.startSpeed.Evaluate(0f, Random.value),
                    startSize = mainM.startSize.Evaluate(0f, Random.value), startLifetime = life, remainingLifetime = life,
                    rotation = mainM.startRotation.Evaluate(0f, Random.value) * Mathf.Rad2Deg,
                    startColor = mainM.startColor.Evaluate(r, r),
                };
                ep?.Apply(ref q);
                live.Add(q);
            }
        }

        public int particleCount { get { Sim(); return live.Count; } }

        public void Emit(int count) { Sim(); Spawn(count, null); }
        public void Emit(EmitParams emitParams, int count) { Sim(); Spawn(count, emitParams); }

        public int GetParticles(Particle[] particles)
        {
            Sim();
            int n = Math.Min(particles.Length, live.Count);
            live.CopyTo(0, particles, 0, n);
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            Sim();
            live.Clear();
            for (int i = 0; i < size && i < mainM.maxParticles; i++) if (particles[i].remainingLifetime > 0f) live.Add(particles[i]);
        }

        ParticleSystem[] Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true)
        {
            foreach (var s in Family(withChildren))
            {
                s.Sim();
                if (s.playing != true || !s.emitting) s.playT = Time.time;
                s.playing = s.emitting = true;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var s in Family(withChildren))
            {
                s.Sim();
                s.playing = s.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.live.Clear();
            }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float maxParticleSize = 0.5f, velocityScale, lengthScale = 2f;
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a)
        {
            colorKeys = (GradientColorKey[])c.Clone();
            alphaKeys = (GradientAlphaKey[])a.Clone();
            Array.Sort(colorKeys, (x, y) => x.time.CompareTo(y.time));
            Array.Sort(alphaKeys, (x, y) => x.time.CompareTo(y.time));
        }

        // Linear blend between the keys either side of t, clamped to the end keys.
        public Color Evaluate(float t)
        {
            var c = Lerp(colorKeys.Length, i => colorKeys[i].time, i => colorKeys[i].color, t);
            c.a = Lerp(alphaKeys.Length, i => alphaKeys[i].time, i => new Color(alphaKeys[i].alpha, 0, 0, 0), t).r;
            return c;
        }

        static Color Lerp(int n, Func<int, float> time, Func<int, Color> val, float t)
        {
            if (n == 0) return Color.white;
            if (t <= time(0)) return val(0);
            for (int i = 1; i < n; i++)
                if (t <= time(i)) return Color.LerpUnclamped(val(i - 1), val(i), (t - time(i - 1)) / Mathf.Max(1e-6f, time(i) - time(i - 1)));
            return val(n - 1);
        }
    }
}
