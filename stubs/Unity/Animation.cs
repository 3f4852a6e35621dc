// Stand-in for UnityEngine's curves and legacy animation: curves evaluate for real, clips record Transform curves and sample them onto bones, Animation advances and blends its states every frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] Keyframe[] k;
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;
        public Keyframe[] keys
        {
            get => (Keyframe[])k.Clone();
            set { k = (Keyframe[])(value ?? new Keyframe[0]).Clone(); Array.Sort(k, (a, b) => a.time.CompareTo(b.time)); }
        }
        public int length => k.Length;
        public Keyframe this[int i] => k[i];

        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float s = t1 == t0 ? 0f : (v1 - v0) / (t1 - t0);
            return new AnimationCurve(new Keyframe(t0, v0, 0f, s), new Keyframe(t1, v1, s, 0f));
        }
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) =>
            new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));

        // Cubic Hermite between the keys either side of t, clamped outside the keys.
        public float Evaluate(float t)
        {
            if (k.Length == 0) return 0f;
            if (t <= k[0].time) return k[0].value;
            if (t >= k[k.Length - 1].time) return k[k.Length - 1].value;
            int i = 1;
            while (k[i].time < t) i++;
            Keyframe a = k[i - 1], b = k[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float u = (t - a.time) / dt, u2 = u * u, u3 = u2 * u;
            return (2 * u3 - 3 * u2 + 1) * a.value + (u3 - 2 * u2 + u) * a.outTangent * dt
                 + (-2 * u3 + 3 * u2) * b.value + (u3 - u2) * b.inTangent * dt;
        }
    }

    // Only Transform curves are kept: localPosition, localRotation and localScale components per bone path.
    public sealed class AnimationClip : Object
    {
        static readonly string[] props = { "localPosition.x", "localPosition.y", "localPosition.z", "localRotation.x", "localRotation.y",
            "localRotation.z", "localRotation.w", "localScale.x", "localScale.y", "localScale.z" };
        internal readonly Dictionary<string, AnimationCurve[]> paths = new Dictionary<string, AnimationCurve[]>();
        public bool legacy;
        public WrapMode wrapMode;

        public float length
        {
            get
            {
                float l = 0f;
                foreach (var cs in paths.Values)
                    foreach (var c in cs)
                        if (c != null && c.length > 0) l = Mathf.Max(l, c[c.length - 1].time);
                return l;
            }
        }

        /// <summary>
        /// Only curves on a Transform type that name one of the ten properties above (or their
        /// m_-prefixed form) are kept. Anything else is dropped without any message, unlike Unity,
        /// whose legacy clips also animate float properties of other components.
        /// </summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            string p = propertyName.StartsWith("m_") ? char.ToLowerInvariant(propertyName[2]) + propertyName.Substring(3) : propertyName;
            int i = Array.IndexOf(props, p);
            if (!typeof(Transform).IsAssignableFrom(type) || i < 0) return;
            if (!paths.TryGetValue(relativePath, out var c)) paths[relativePath] = c = new AnimationCurve[10];
            c[i] = curve;
        }

        public void SampleAnimation(GameObject go, float time)
        {
            var v = new float[10];
            foreach (var kv in paths)
            {
                var t = Bone(go.transform, kv.Key);
                if (!t) continue;
                Eval(kv.Value, t, time, v);
                Write(t, v, Has(kv.Value));
            }
        }

        internal static Transform Bone(Transform root, string path) => path == "" ? root : root.Find(path);
        internal static bool[] Has(AnimationCurve[] c) =>
            new[] { c[0] != null || c[1] != null || c[2] != null, c[3] != null || c[4] != null || c[5] != null || c[6] != null, c[7] != null || c[8] != null || c[9] != null };

        // Components without a curve keep the transform's current value.
        internal static void Eval(AnimationCurve[] c, Transform t, float time, float[] v)
        {
            Vector3 p = t.localPosition, s = t.localScale;
            Quaternion q = t.localRotation;
            float[] cur = { p.x, p.y, p.z, q.x, q.y, q.z, q.w, s.x, s.y, s.z };
            for (int i = 0; i < 10; i++) v[i] = c[i] != null ? c[i].Evaluate(time) : cur[i];
        }

        internal static void Write(Transform t, float[] v, bool[] has)
        {
            if (has[0]) t.localPosition = new Vector3(v[0], v[1], v[2]);
            if (has[1]) t.localRotation = new Quaternion(v[3], v[4], v[5], v[6]).normalized;
            if (has[2]) t.localScale = new Vector3(v[7], v[8], v[9]);
        }
    }

    public class AnimationState
    {
        internal Animation owner;
        internal float fadeTo, fadeRate;
        internal bool fading, stopWhenFaded;
        public string name;
        public AnimationClip clip;
        public float time, speed = 1f, weight;
        public bool enabled;
        public WrapMode wrapMode;
        public int layer;
        public float length => clip.length;
        public static implicit operator bool(AnimationState s) => s is not null;

        internal WrapMode Wrap => wrapMode != WrapMode.Default ? wrapMode : owner.wrapMode;
        internal float ClipTime()
        {
            float len = length;
            if (len <= 0f) return 0f;
            switch (Wrap)
            {
                case WrapMode.Loop: return (time % len + len) % len;
                case WrapMode.PingPong: float r = (time % (2 * len) + 2 * len) % (2 * len); return r > len ? 2 * len - r : r;
                default: return Mathf.Clamp(time, 0f, len);
            }
        }
        List<(Transform t, bool rec)> mix;
        // Once any are added, the state moves only these bones (and, if recursive, their children).
        public void AddMixingTransform(Transform mix, bool recursive = true) => (this.mix ??= new List<(Transform, bool)>()).Add((mix, recursive));
        internal bool Mixes(Transform b) => mix == null || mix.Exists(m => m.t && (b == m.t || m.rec && b.IsChildOf(m.t)));
        internal void Halt() { enabled = false; fading = false; weight = 0f; time = 0f; }
    }

    // Runs after every script's Update and before LateUpdate, as the engine's animation pass does.
    [DefaultExecutionOrder(32000)]
    public sealed class Animation : Behaviour, IEnumerable
    {
        [SerializeField] List<AnimationClip> clips = new List<AnimationClip>();
        [SerializeField] List<string> names = new List<string>();
        public AnimationClip clip;
        public bool playAutomatically = true;
        public WrapMode wrapMode;
        readonly List<AnimationState> states = new List<AnimationState>();
        readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();

        List<AnimationState> States
        {
            get
            {
                for (int i = states.Count; i < clips.Count; i++)
                    states.Add(new AnimationState { owner = this, name = names[i], clip = clips[i], wrapMode = clips[i] ? clips[i].wrapMode : WrapMode.Default });
                return states;
            }
        }

        public IEnumerator GetEnumerator() => States.ToArray().GetEnumerator();
        public AnimationState this[string name] => States.FirstOrDefault(s => s.name == name);
        public int GetClipCount() => clips.Count;
        public AnimationClip GetClip(string name) => this[name]?.clip;
        public bool isPlaying => States.Any(s => s.enabled);

        public void AddClip(AnimationClip c, string newName)
        {
            var s = this[newName];
            if (s != null) { s.clip = clips[names.IndexOf(newName)] = c; return; }
            clips.Add(c);
            names.Add(newName);
        }

        void StopOthers(AnimationState s, PlayMode mode)
        {
            foreach (var o in States) if (o != s && (mode == PlayMode.StopAll || o.layer == s.layer)) o.Halt();
        }

        public bool Play() => clip && (this[clip.name] != null ? Play(clip.name) : States.Count > 0 && Play(states[0].name));
        public bool Play(string animation, PlayMode mode = PlayMode.StopSameLayer)
        {
            var s = this[animation];
            if (s == null) return false;
            StopOthers(s, mode);
            s.enabled = true;
            s.weight = 1f;
            s.fading = false;
            return true;
        }

        public void CrossFade(string animation, float fadeLength = 0.3f, PlayMode mode = PlayMode.StopSameLayer)
        {
            var s = this[animation];
            if (s == null) return;
            foreach (var o in States)
                if (o != s && o.enabled && (mode == PlayMode.StopAll || o.layer == s.layer)) Fade(o, 0f, fadeLength, true);
            if (!s.enabled) { s.enabled = true; s.time = 0f; }
            Fade(s, 1f, fadeLength, false);
        }

        static void Fade(AnimationState s, float to, float len, bool stop)
        {
            if (len <= 0f) { s.weight = to; s.fading = false; if (stop && to <= 0f) s.Halt(); return; }
            s.fadeTo = to; s.fadeRate = Mathf.Abs(to - s.weight) / len; s.fading = true; s.stopWhenFaded = stop;
        }

        public void Stop() { foreach (var s in States) s.Halt(); }

        void Start()
        {
            if (playAutomatically && clip && !isPlaying) Play();
        }

        void Update()
        {
            float dt = Time.deltaTime;
            foreach (var s in States)
            {
                if (!s.enabled) continue;
                s.time += dt * s.speed;
                if (s.fading)
                {
                    s.weight = Mathf.MoveTowards(s.weight, s.fadeTo, s.fadeRate * dt);
                    if (s.weight == s.fadeTo) { s.fading = false; if (s.stopWhenFaded && s.weight <= 0f) { s.Halt(); continue; } }
                }
                var w = s.Wrap;
                if ((w == WrapMode.Once || w == WrapMode.Default) && s.speed > 0f && s.time >= s.length) s.Halt();
            }
            if (isPlaying) Sample();
        }

        Transform Bone(string path)
        {
            if (!bones.TryGetValue(path, out var t) || !t) bones[path] = t = AnimationClip.Bone(transform, path);
            return t;
        }

        static int G(int i) => i < 3 ? 0 : i < 7 ? 1 : 2;

        // Writes the blend of every enabled state. Per bone and channel, higher layers take their weight
        // first and lower layers get what is left; the weights taken are then normalised.
        public void Sample()
        {
            var acc = new Dictionary<Transform, float[]>();
            var v = new float[10];
            foreach (var layer in States.Where(s => s.enabled && s.weight > 0f && s.clip).GroupBy(s => s.layer).OrderByDescending(g => g.Key))
            {
                var la = new Dictionary<Transform, float[]>();
                foreach (var s in layer)
                {
                    float t = s.ClipTime();
                    foreach (var kv in s.clip.paths)
                    {
                        var bone = Bone(kv.Key);
                        if (!bone || !s.Mixes(bone)) continue;
                        if (!la.TryGetValue(bone, out var a)) la[bone] = a = new float[13];
                        AnimationClip.Eval(kv.Value, bone, t, v);
                        var has = AnimationClip.Has(kv.Value);
                        // Rotations are summed on the current rotation's hemisphere, then normalised.
                        var q = bone.localRotation;
                        if (q.x * v[3] + q.y * v[4] + q.z * v[5] + q.w * v[6] < 0f) for (int i = 3; i < 7; i++) v[i] = -v[i];
                        for (int i = 0; i < 10; i++) if (has[G(i)]) a[i] += v[i] * s.weight;
                        for (int g = 0; g < 3; g++) if (has[g]) a[10 + g] += s.weight;
                    }
                }
                foreach (var kv in la)
                {
                    if (!acc.TryGetValue(kv.Key, out var a)) acc[kv.Key] = a = new float[13];
                    var l = kv.Value;
                    for (int g = 0; g < 3; g++)
                    {
                        if (l[10 + g] <= 0f) continue;
                        float take = Mathf.Min(l[10 + g], 1f - a[10 + g]), k = take / l[10 + g];
                        for (int i = 0; i < 10; i++) if (G(i) == g) a[i] += l[i] * k;
                        a[10 + g] += take;
                    }
                }
            }
            foreach (var kv in acc)
            {
                var a = kv.Value;
                for (int i = 0; i < 10; i++) if (a[10 + G(i)] > 0f) v[i] = a[i] / a[10 + G(i)];
                AnimationClip.Write(kv.Key, v, new[] { a[10] > 0f, a[11] > 0f, a[12] > 0f });
            }
        }
    }

    public class RuntimeAnimatorController : Object { }

    /// <summary>
    /// This Animator only holds a controller and never moves a bone, unlike Unity's, which runs the
    /// controller's state machine every frame.
    /// </summary>
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
    }
}
