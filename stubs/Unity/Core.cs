// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour lifecycle, ScriptableObject, Time, Debug, attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        internal int id = ++nextId;
        internal bool destroyed, dying;
        internal string _name = "";
        public string name
        {
            get => this is Component c && c.go is not null ? c.go._name : _name;
            set { if (this is Component c && c.go is not null) c.go._name = value; else _name = value; }
        }
        public int GetInstanceID() => id;
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object ob ? this == ob : o is null && !this;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, position, rotation);

        static Object Clone(Object o, Transform parent, bool stays, Vector3? pos, Quaternion? rot)
        {
            var src = o as GameObject ?? (o as Component)?.go;
            if (src is null)
            {
                // Here a non-GameObject is copied member by member, private and non-serialised
                // fields included. Apart from the arrays and generic collections that Unshare
                // renews, it shares every referenced object with the original. Unity copies only
                // serialised fields, and copies them in full.
                var c = (Object)o.MemberwiseClone();
                c.id = ++nextId;
                c.name = o.name + "(Clone)";
                Cloner.Unshare(c);
                return c;
            }
            var map = new Dictionary<Object, Object>();
            var root = Cloner.Tree(src, map);
            foreach (var kv in map) if (kv.Key is Component sc) Cloner.CopyFields(sc, kv.Value, map);
            root.name = src.name + "(Clone)";
            var t = root.transform;
            if (pos.HasValue)
            {
                t.SetParent(parent, false);
                t.SetPositionAndRotation(pos.Value, rot.Value);
            }
            else if (parent is not null) t.SetParent(parent, stays);
            else t.SetPositionAndRotation(src.transform.position, src.transform.rotation);
            root.SetActive(src.activeSelf);
            return map[o];
        }

        public static void Destroy(Object o) => Destroy(o, 0f);
        // Destruction happens at the end of the frame (or later with a delay), as in Unity.
        public static void Destroy(Object o, float t)
        {
            if (o) GameLoop.Doom(o, Time.time + t);
        }
        public static void DestroyImmediate(Object o) => DestroyNow(o);
        public static void DontDestroyOnLoad(Object o)
        {
            var g = o as GameObject ?? (o as Component)?.go;
            if (g) g.transform.root.go.persistent = true;
        }

        internal static void DestroyNow(Object o)
        {
            if (!o || o.dying) return;
            if (o is GameObject g)
            {
                var all = new List<GameObject>();
                g.Collect(all);
                foreach (var x in all) x.dying = true;
                if (g.activeInHierarchy) GameObject.Cascade(g, false);
                foreach (var x in all)
                    foreach (var c in x.components.ToArray()) c.Kill();
                g.transform.Detach();
                foreach (var x in all) { x.destroyed = true; x.components.Clear(); }
            }
            else if (o is Transform) { }
            else if (o is Component c)
            {
                c.dying = true;
                if (c.Runs) Hooks.Call(c.hooks?.onDisable, c);
                c.Kill();
                c.go.components.Remove(c);
            }
            else
            {
                o.dying = true;
                // A destroyed ScriptableObject gets only OnDestroy here, while Unity calls
                // OnDisable on it first.
                if (o is ScriptableObject) Hooks.Call(Hooks.For(o.GetType()).onDestroy, o);
                o.destroyed = true;
            }
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var live = GameLoop.objects.Where(g => g && g.activeInHierarchy);
            if (typeof(T) == typeof(GameObject)) return live.Cast<T>().ToArray();
            return live.SelectMany(g => g.components.OfType<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;
        bool active = true;
        public Transform transform { get; private set; }
        public int layer;
        /// <summary>
        /// Any tag string and any layer number are accepted here. Unity throws for a tag not
        /// defined in the project and rejects layers outside 0 to 31.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform), true) { }
        public GameObject(string name, params Type[] components)
            : this(name, components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform), true)
        {
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, Type transformType, bool active)
        {
            _name = name;
            this.active = active;
            transform = (Transform)Activator.CreateInstance(transformType, true);
            transform.go = this;
            components.Add(transform);
            GameLoop.objects.Add(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is null || transform.parent.go.activeInHierarchy);
        public void SetActive(bool v)
        {
            if (active == v) return;
            bool was = activeInHierarchy;
            active = v;
            if (was != activeInHierarchy) Cascade(this, !was);
        }
        public bool CompareTag(string t) => tag == t;

        // Runs Awake/OnEnable (on) or OnDisable (off) through every object of g's subtree whose own flag is set.
        internal static void Cascade(GameObject g, bool on)
        {
            if (!g.active || g.destroyed) return;
            foreach (var c in g.components.ToArray())
            {
                if (c.destroyed || c.hooks is null) continue;
                if (on) c.Wake();
                else if (c.awoken && c.Enabled) Hooks.Call(c.hooks.onDisable, c);
            }
            foreach (var k in g.transform.kids.ToArray()) Cascade(k.go, on);
        }

        internal void Collect(List<GameObject> all)
        {
            all.Add(this);
            foreach (var k in transform.kids) k.go.Collect(all);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in r.types)
                    if (rt != null && GetComponent(rt) is null) AddComponent(rt);
            var c = Attach(type);
            if (c.hooks is not null && activeInHierarchy) c.Wake();
            return c;
        }
        internal Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            c.hooks = Hooks.For(type);
            if (!c.hooks.any) c.hooks = null;
            else GameLoop.Register(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Below(this, includeInactive, list);
            return list.ToArray();
        }
        static void Below<T>(GameObject g, bool inactive, List<T> list)
        {
            if (!inactive && !g.activeInHierarchy) return;
            list.AddRange(g.components.OfType<T>());
            foreach (var k in g.transform.kids) Below(k.go, inactive, list);
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t is not null; t = t.parent)
                if (includeInactive || t.go.activeInHierarchy) list.AddRange(t.go.components.OfType<T>());
            return list.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            var m = g.AddComponent<MeshFilter>().sharedMesh = type == PrimitiveType.Sphere ? Primitives.Sphere() : Primitives.Quad();
            g.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) g.AddComponent<SphereCollider>();
            else g.AddComponent<MeshCollider>().sharedMesh = m;
            return g;
        }
    }

    /// <summary>
    /// Only two shapes exist here, and Quad has the value 1 rather than Unity's 5, so a
    /// PrimitiveType cast from a number means something else in this stub.
    /// </summary>
    public enum PrimitiveType { Sphere, Quad }

    static class Primitives
    {
        static Mesh sphere, quad;
        // A unit quad in the XY plane facing -Z.
        internal static Mesh Quad()
        {
            if (quad) return quad;
            quad = new Mesh
            {
                name = "Quad",
                vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0) },
                uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) },
                triangles = new[] { 0, 3, 1, 3, 0, 2 },
                normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back },
            };
            quad.RecalculateBounds();
            return quad;
        }
        // A UV sphere of diameter 1, like the engine's built-in one.
        internal static Mesh Sphere()
        {
            if (sphere) return sphere;
            const int lon = 24, lat = 16;
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            for (int i = 0; i <= lat; i++)
                for (int j = 0; j <= lon; j++)
                {
                    float th = Mathf.PI * i / lat, ph = 2f * Mathf.PI * j / lon;
                    v.Add(new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph)) * 0.5f);
                    uv.Add(new Vector2((float)j / lon, 1f - (float)i / lat));
                    if (i < lat && j < lon)
                    {
                        int a = i * (lon + 1) + j, b = a + lon + 1;
                        tri.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                    }
                }
            sphere = new Mesh { name = "Sphere", vertices = v.ToArray(), uv = uv.ToArray(), triangles = tri.ToArray() };
            sphere.normals = v.Select(p => p.normalized).ToArray();
            sphere.RecalculateBounds();
            return sphere;
        }
    }

    // Lifecycle methods of a type, found by name (private or public, most derived first), cached per type.
    sealed class Hooks
    {
        static readonly Dictionary<Type, Hooks> cache = new Dictionary<Type, Hooks>();
        internal MethodInfo awake, onEnable, start, fixedUpdate, update, lateUpdate, onDisable, onDestroy;
        internal int order;
        internal bool any;

        internal static Hooks For(Type t)
        {
            if (cache.TryGetValue(t, out var h)) return h;
            h = new Hooks
            {
                awake = Find(t, "Awake"), onEnable = Find(t, "OnEnable"), start = Find(t, "Start"),
                fixedUpdate = Find(t, "FixedUpdate"), update = Find(t, "Update"), lateUpdate = Find(t, "LateUpdate"),
                onDisable = Find(t, "OnDisable"), onDestroy = Find(t, "OnDestroy"),
                order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
            };
            h.any = new[] { h.awake, h.onEnable, h.start, h.fixedUpdate, h.update, h.lateUpdate, h.onDisable, h.onDestroy }.Any(m => m != null);
            return cache[t] = h;
        }

        static MethodInfo Find(Type t, string n)
        {
            for (; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                var m = t.GetMethod(n, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        // A throwing script is logged and the loop goes on, as in the engine.
        internal static void Call(MethodInfo m, Object target)
        {
            if (m is null) return;
            // A lifecycle method that returns IEnumerator is invoked and its enumerator is
            // dropped, so none of its body runs here. Unity runs such a Start as a coroutine.
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal Hooks hooks;
        internal bool awoken, started;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public bool CompareTag(string t) => go.CompareTag(t);

        internal virtual bool Enabled => true;
        internal bool Runs => !destroyed && awoken && Enabled && go.activeInHierarchy;

        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                Hooks.Call(hooks.awake, this);
            }
            if (Enabled && !destroyed && go.activeInHierarchy) Hooks.Call(hooks.onEnable, this);
        }
        internal void Kill()
        {
            if (hooks is not null && awoken) Hooks.Call(hooks.onDestroy, this);
            destroyed = true;
        }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] internal bool _enabled = true;
        internal override bool Enabled => _enabled;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (hooks is null || destroyed || go is null || !awoken || !go.activeInHierarchy) return;
                Hooks.Call(value ? hooks.onEnable : hooks.onDisable, this);
            }
        }
        public bool isActiveAndEnabled => _enabled && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var s = (ScriptableObject)Activator.CreateInstance(t, true);
            var h = Hooks.For(t);
            Hooks.Call(h.awake, s);
            Hooks.Call(h.onEnable, s);
            return s;
        }
    }

    // Instantiate's copy: fresh components, then the fields the engine would serialise.
    static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();

        internal static GameObject Tree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src._name, src.transform.GetType(), false) { layer = src.layer, tag = src.tag };
            map[src] = g;
            map[src.transform] = g.transform;
            var t = g.transform;
            t.localPosition = src.transform.localPosition;
            t.localRotation = src.transform.localRotation;
            t.localScale = src.transform.localScale;
            foreach (var c in src.components)
                if (c is not Transform && !c.destroyed) map[c] = g.Attach(c.GetType());
            foreach (var k in src.transform.kids)
            {
                var kg = Tree(k.go, map);
                kg.transform.SetParent(t, false);
                kg.SetActive(k.go.activeSelf);
            }
            return g;
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour b) ((Behaviour)dst)._enabled = b._enabled;
            foreach (var f in Fields(src.GetType())) f.SetValue(dst, Copy(f.GetValue(src), map, 0));
        }

        static FieldInfo[] Fields(Type t)
        {
            if (fields.TryGetValue(t, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var b = t; b != null && b != typeof(Object) && b != typeof(object) && b != typeof(ValueType); b = b.BaseType)
                foreach (var f in b.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Kept(f.FieldType))
                        list.Add(f);
            return fields[t] = list.ToArray();
        }

        // What the engine serialises: values, strings, enums, structs, engine objects, arrays/Lists of these, [Serializable] plain classes.
        static bool Kept(Type t)
        {
            // Every struct type counts as serialised here, and so do arrays and Lists nested in
            // one another. Unity skips custom structs not marked [Serializable] and does not
            // serialise nested collections.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Kept(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Kept(t.GetGenericArguments()[0]);
            return t.IsClass && !typeof(Delegate).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System")
                && (t.IsDefined(typeof(SerializableAttribute), false) || (t.Namespace ?? "").StartsWith("UnityEngine"));
        }

        static object Copy(object v, Dictionary<Object, Object> map, int depth)
        {
            // A null field stays null in the clone. Unity's serialiser gives a null field of a
            // [Serializable] plain class a fresh instance instead.
            if (v is null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || depth > 8) return v;
            if (v is Array a)
            {
                var r = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(Copy(a.GetValue(i), map, depth + 1), i);
                return r;
            }
            if (v is IList l && t.IsGenericType)
            {
                var r = (IList)Activator.CreateInstance(t);
                foreach (var e in l) r.Add(Copy(e, map, depth + 1));
                return r;
            }
            if (t.IsValueType)
            {
                foreach (var f in Fields(t)) if (!f.FieldType.IsPrimitive) f.SetValue(v, Copy(f.GetValue(v), map, depth + 1));
                return v;
            }
            object n;
            try { n = Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { n = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
            foreach (var f in Fields(t)) f.SetValue(n, Copy(f.GetValue(v), map, depth + 1));
            return n;
        }

        // A cloned asset (mesh, material...) gets its own arrays and collections.
        internal static void Unshare(object o)
        {
            for (var t = o.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var v = f.GetValue(o);
                    if (v is Array a) f.SetValue(o, a.Clone());
                    else if (v is ICollection && v.GetType().IsGenericType && !f.IsInitOnly)
                        f.SetValue(o, Activator.CreateInstance(v.GetType(), v));
                }
        }
    }

    public static class Time
    {
        internal static double now;
        public static float time => (float)now;
        public static float fixedTime => (float)now;
        public static float unscaledTime => (float)now;
        /// <summary>
        /// Every frame here lasts exactly 1/60 s, and time, fixedTime and unscaledTime are one
        /// clock. In Unity, deltaTime follows the real frame length and scaled time follows
        /// timeScale.
        /// </summary>
        public static float deltaTime => fixedDeltaTime;
        public static float fixedDeltaTime => 1f / 60f;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.Error.WriteLine("[Exception] " + e);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public readonly int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type[] types;
        public RequireComponent(params Type[] types) { this.types = types; }
    }
}
