// Stand-in for the engine's player loop: fixed steps and frames, delayed destroys, scene reset and hidden prefabs.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class GameLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        // Components with lifecycle methods, by execution order, then creation.
        static readonly List<Component> live = new List<Component>();
        static readonly List<(Object o, float due)> doomed = new List<(Object, float)>();
        static GameObject holder;
        public static event Action Resetting;

        internal static void Register(Component c)
        {
            int i = live.Count;
            while (i > 0 && live[i - 1].hooks.order > c.hooks.order) i--;
            live.Insert(i, c);
        }
        internal static void Doom(Object o, float due) => doomed.Add((o, due));

        public static void Step(float seconds)
        {
            int n = (int)(seconds / Time.fixedDeltaTime + 1e-3f);
            for (int i = 0; i < n; i++) Tick();
        }

        public static void Tick()
        {
            live.RemoveAll(c => c.destroyed);
            objects.RemoveAll(g => g.destroyed);
            Phase(null);
            Phase(h => h.fixedUpdate);
            Time.now += Time.fixedDeltaTime;
            Phase(h => h.update);
            Phase(h => h.lateUpdate);
            var due = doomed.FindAll(d => d.due <= Time.time + 1e-4f);
            doomed.RemoveAll(d => d.due <= Time.time + 1e-4f);
            foreach (var d in due) Object.DestroyNow(d.o);
            Time.frameCount++;
        }

        // Start runs before a component's first FixedUpdate/Update (pick null: only pending Starts).
        static void Phase(Func<Hooks, MethodInfo> pick)
        {
            foreach (var c in live.ToArray())
            {
                var m = pick?.Invoke(c.hooks);
                if ((pick != null && m == null) || !c.Runs) continue;
                if (!c.started)
                {
                    c.started = true;
                    Hooks.Call(c.hooks.start, c);
                    if (!c.Runs) continue;
                }
                Hooks.Call(m, c);
            }
        }

        public static void Reset()
        {
            // Objects spawned by OnDisable/OnDestroy while the scene goes are cleared too.
            for (bool again = true; again;)
            {
                again = false;
                foreach (var g in objects.ToArray())
                    if (g && g.transform.parent is null && !g.persistent) { Object.DestroyNow(g); again = true; }
            }
            doomed.RemoveAll(d => !d.o);
            Resetting?.Invoke();
        }

        // A prefab sits inactive under a hidden, kept holder, so none of its lifecycle runs.
        public static GameObject MakePrefab(GameObject go)
        {
            if (!holder)
            {
                holder = new GameObject("Prefabs");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }
            go.transform.SetParent(holder.transform, false);
            return go;
        }
    }
}
