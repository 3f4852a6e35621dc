// Stand-in for UnityEngine's physics queries and colliders: real ray/sphere casts and overlaps against box, sphere, capsule and mesh-bounds colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    // A collider's world shape: a core (point, segment or oriented box) grown by a radius.
    struct Shape
    {
        public bool box;
        public Vector3 a, b, c, h;
        public Quaternion rot;
        public float r;

        public Vector3 Core(Vector3 p)
        {
            if (box)
            {
                var l = Quaternion.Inverse(rot) * (p - c);
                return c + rot * new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            }
            return Seg(a, b, p);
        }
        public static Vector3 Seg(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float s = ab.sqrMagnitude;
            return s < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / s);
        }
        public Vector3 Closest(Vector3 p)
        {
            var q = Core(p);
            var d = p - q;
            return d.magnitude <= r ? p : q + d.normalized * r;
        }

        // Least distance between this shape and another (alternating projection; exact for touching tests).
        public float Gap(Shape o)
        {
            var p = o.box ? o.c : o.a;
            Vector3 q = p;
            for (int i = 0; i < 48; i++)
            {
                q = Core(p);
                var np = o.Core(q);
                if ((np - p).sqrMagnitude < 1e-10f) { p = np; break; }
                p = np;
            }
            return (p - q).magnitude - r - o.r;
        }

        // First distance t in [0, max] at which a sphere of radius rad moving from o along unit d touches the shape.
        public bool Cast(Vector3 o, Vector3 d, float rad, float max, out float t, out Vector3 n)
        {
            t = float.MaxValue;
            n = default;
            float R = r + rad;
            if ((Core(o) - o).magnitude <= R) return false;
            if (!box) Capsule(o, d, a, b, R, ref t, ref n);
            else
            {
                var lo = Quaternion.Inverse(rot) * (o - c);
                var ld = Quaternion.Inverse(rot) * d;
                for (int i = 0; i < 3; i++)
                {
                    var e = h;
                    e[i] += R;
                    Slab(lo, ld, e, ref t, ref n);
                }
                if (R > 0)
                    for (int i = 0; i < 3; i++)
                        for (int s1 = -1; s1 <= 1; s1 += 2)
                            for (int s2 = -1; s2 <= 1; s2 += 2)
                            {
                                Vector3 p0 = default;
                                p0[(i + 1) % 3] = s1 * h[(i + 1) % 3];
                                p0[(i + 2) % 3] = s2 * h[(i + 2) % 3];
                                var p1 = p0;
                                p0[i] = -h[i];
                                p1[i] = h[i];
                                Capsule(lo, ld, p0, p1, R, ref t, ref n);
                            }
                n = rot * n;
            }
            return t <= max;
        }

        static void Slab(Vector3 o, Vector3 d, Vector3 e, ref float best, ref Vector3 n)
        {
            float t0 = float.MinValue, t1 = float.MaxValue;
            int ax = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -e[i] || o[i] > e[i]) return;
                    continue;
                }
                float ta = (-e[i] - o[i]) / d[i], tb = (e[i] - o[i]) / d[i];
                if (ta > tb) (ta, tb) = (tb, ta);
                if (ta > t0) { t0 = ta; ax = i; }
                t1 = Mathf.Min(t1, tb);
            }
            if (ax < 0 || t0 > t1 || t0 < 0 || t0 >= best) return;
            best = t0;
            n = default;
            n[ax] = -Mathf.Sign(d[ax]);
        }

        static void Capsule(Vector3 o, Vector3 d, Vector3 pa, Vector3 pb, float r, ref float best, ref Vector3 n)
        {
            var ba = pb - pa;
            var oa = o - pa;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float k2 = baba - bard * bard;
            if (k2 > 1e-9f)
            {
                float k1 = baba * Vector3.Dot(oa, d) - baoa * bard, k0 = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
                float hh = k1 * k1 - k2 * k0;
                if (hh >= 0)
                {
                    float t = (-k1 - Mathf.Sqrt(hh)) / k2, y = baoa + t * bard;
                    if (y > 0 && y < baba) Take(o, d, pa, pb, t, ref best, ref n);
                }
            }
            Ball(o, d, pa, r, pa, pb, ref best, ref n);
            Ball(o, d, pb, r, pa, pb, ref best, ref n);
        }
        static void Ball(Vector3 o, Vector3 d, Vector3 c, float r, Vector3 pa, Vector3 pb, ref float best, ref Vector3 n)
        {
            var oc = o - c;
            float b = Vector3.Dot(d, oc), hh = b * b - (oc.sqrMagnitude - r * r);
            if (hh >= 0) Take(o, d, pa, pb, -b - Mathf.Sqrt(hh), ref best, ref n);
        }
        static void Take(Vector3 o, Vector3 d, Vector3 pa, Vector3 pb, float t, ref float best, ref Vector3 n)
        {
            if (t < 0 || t >= best) return;
            best = t;
            var p = o + d * t;
            n = (p - Seg(pa, pb, p)).normalized;
        }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        [SerializeField] bool on = true;
        public bool isTrigger;
        public Collider() { all.Add(this); }
        public bool enabled { get => on; set => on = value; }
        internal virtual Shape World() => default;
        public Bounds bounds
        {
            get
            {
                var s = World();
                var b = new Bounds(s.box ? s.c : s.a, Vector3.zero);
                if (s.box)
                    for (int i = 0; i < 8; i++)
                        b.Encapsulate(s.c + s.rot * new Vector3((i & 1) == 0 ? -s.h.x : s.h.x, (i & 2) == 0 ? -s.h.y : s.h.y, (i & 4) == 0 ? -s.h.z : s.h.z));
                else b.Encapsulate(s.b);
                b.Expand(s.r * 2f);
                return b;
            }
        }
        public Vector3 ClosestPoint(Vector3 p) => World().Closest(p);
        internal static float MaxAbs(Vector3 v) => Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));
        internal Shape Box(Vector3 center, Vector3 size)
        {
            var s = transform.lossyScale;
            return new Shape { box = true, c = transform.TransformPoint(center), rot = transform.rotation, h = Vector3.Scale(size * 0.5f, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))) };
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Shape World() => Box(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Shape World()
        {
            var p = transform.TransformPoint(center);
            return new Shape { a = p, b = p, r = radius * MaxAbs(transform.lossyScale) };
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override Shape World()
        {
            var s = transform.lossyScale;
            var axis = Vector3.zero;
            axis[direction] = 1f;
            var side = s;
            side[direction] = 0f;
            float r = radius * MaxAbs(side), half = Mathf.Max(0f, height * 0.5f * Mathf.Abs(s[direction]) - r);
            var c = transform.TransformPoint(center);
            var d = transform.rotation * axis * half;
            return new Shape { a = c - d, b = c + d, r = r };
        }
    }

    // Treated as the box of its mesh's bounds.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        internal override Shape World() => sharedMesh ? Box(sharedMesh.bounds.center, sharedMesh.bounds.size) : Box(Vector3.zero, Vector3.zero);
    }

    /// <summary>
    /// Holds data only: nothing here integrates velocity or gravity, so a body never moves, unlike
    /// a Unity rigidbody.
    /// </summary>
    public class Rigidbody : Component
    {
        public float mass = 1f, drag, angularDrag = 0.05f;
        public Vector3 velocity, angularVelocity;
    }

    public struct SoftJointLimit
    {
        public float limit;
    }

    /// <summary>
    /// Holds settings only, and no joint constraint is ever solved.
    /// </summary>
    public class CharacterJoint : Component
    {
        public Rigidbody connectedBody;
        public bool enableProjection;
        public SoftJointLimit lowTwistLimit, highTwistLimit, swing1Limit;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4, AllLayers = -1;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) { ignored.Add((a, b)); ignored.Add((b, a)); }
            else { ignored.Remove((a, b)); ignored.Remove((b, a)); }
        }

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            // UseGlobal counts as Collide here, which matches Unity's default, but there is no
            // queriesHitTriggers switch to change it.
            bool triggers = q != QueryTriggerInteraction.Ignore;
            Collider.all.RemoveAll(c => c.destroyed);
            foreach (var c in Collider.all)
                if (c.go is not null && ((1 << c.go.layer) & mask) != 0 && c.enabled && (triggers || !c.isTrigger) && c.go.activeInHierarchy) yield return c;
        }

        static List<RaycastHit> Cast(Vector3 o, Vector3 dir, float rad, float max, int mask, QueryTriggerInteraction q)
        {
            var list = new List<RaycastHit>();
            var d = dir.normalized;
            if (d == Vector3.zero) return list;
            foreach (var col in Candidates(mask, q))
            {
                if (!col.World().Cast(o, d, rad, max, out var t, out var n)) continue;
                list.Add(new RaycastHit { distance = t, normal = n, point = o + d * t - n * rad, collider = col });
            }
            list.Sort((x, y) => x.distance.CompareTo(y.distance));
            return list;
        }
        static bool First(List<RaycastHit> l, out RaycastHit hit)
        {
            hit = l.FirstOrDefault();
            return l.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, direction, 0f, maxDistance, layerMask, q), out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            // Hits come back sorted by distance here, while Unity's RaycastNonAlloc gives them in
            // no guaranteed order.
            var l = Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, q);
            int n = Math.Min(l.Count, results.Length);
            l.CopyTo(0, results, 0, n);
            return n;
        }
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, q);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, direction, radius, maxDistance, layerMask, q), out hitInfo);

        static int Overlap(Shape s, Collider[] results, int mask, QueryTriggerInteraction q)
        {
            int n = 0;
            foreach (var col in Candidates(mask, q))
            {
                if (n >= results.Length) break;
                // Contact is judged within a 1e-4 tolerance, and Gap comes from a bounded
                // iterative search, so results near the touching distance can differ from Unity's
                // exact overlap test.
                if (s.Gap(col.World()) <= 1e-4f) results[n++] = col;
            }
            return n;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var s = new Shape { a = position, b = position, r = radius };
            return Candidates(layerMask, q).Where(c => s.Gap(c.World()) <= 1e-4f).ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Overlap(new Shape { a = position, b = position, r = radius }, results, layerMask, q);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Overlap(new Shape { a = point0, b = point1, r = radius }, results, layerMask, q);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Overlap(new Shape { box = true, c = center, h = halfExtents, rot = orientation }, results, mask, q);
    }
}
