using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeidaraMod
{
    /// <summary>
    /// Everything Deidara hits something with goes through here, so every
    /// attack uses the game's own target rules: enemies only, casters ignored,
    /// friendly fire respected, and one hurtbox per body.
    /// </summary>
    public static class Combat
    {
        /// <summary>Optional sink for a line per dealt hit.</summary>
        public static Action<string> Trace;

        /// <summary>Label of the attack being dealt right now; Deal's trace reads it.</summary>
        public static string Source = "";

        /// <summary>
        /// All overlap queries here share this buffer. Results hold only until the next query, and
        /// colliders past 512 are dropped.
        /// </summary>
        static readonly Collider[] buffer = new Collider[512];

        // Most hits a spread deals per physics step.
        public static int PerStep = 6;
        public sealed class SpreadDealer : MonoBehaviour
        {
            public readonly List<HurtBox> targets = new List<HurtBox>();
            public CharacterBody attacker;
            public Vector3 center;
            public float coef, proc, force, upward;
            public DamageType type;
            public bool crit;
            public string source;
            public DamageSource damageSource;
            void FixedUpdate()
            {
                // Only live targets count toward PerStep, so skipped dead ones cost nothing. With
                // 20 live targets and PerStep 6, the spread takes 4 physics steps.
                int done = 0;
                while (targets.Count > 0 && done < PerStep)
                {
                    // Targets come from Around nearest first, so near bodies are hit first.
                    var h = targets[0]; targets.RemoveAt(0);
                    if (!h || !h.healthComponent || !h.healthComponent.alive || !attacker) continue;
                    done++;
                    Vector3 p = Combat.Point(h, center);
                    Vector3 d = p - center; d.y = 0; d = d.sqrMagnitude < .01f ? Vector3.up : d.normalized;
                    // Deal's trace reads the static Source, so it must be set just before each
                    // Deal.
                    Combat.Source = source;
                    Combat.Deal(attacker, h, p, coef, proc, crit, (d + Vector3.up * upward).normalized * force,
                        type, null, DamageColorIndex.Default, damageSource);
                }
                // Finished once every target is dealt with or the attacker is gone.
                if (targets.Count == 0 || !attacker) Destroy(gameObject);
            }
        }

        /// <summary>The game's own target rule — the same one the bots use.</summary>
        public static bool Target(HurtBox hurt, CharacterBody attacker)
        {
            if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive) return false;
            if (!attacker || !attacker.teamComponent) return false;
            // The attacker never hits itself.
            if (hurt.healthComponent == attacker.healthComponent) return false;

            var b = hurt.healthComponent.body;
            // The body's team is preferred and the hurtbox's team is the fallback. A match on
            // either one rejects the hit.
            int vTeam = b && b.teamComponent ? (int)b.teamComponent.teamIndex : (int)hurt.teamIndex;
            int aTeam = (int)attacker.teamComponent.teamIndex;
            if (vTeam == aTeam || (int)hurt.teamIndex == aTeam) return false;
            return FriendlyFireManager.ShouldDirectHitProceed(hurt.healthComponent, attacker.teamComponent.teamIndex);
        }

        /// <summary>Whole-body version, for work measured from centres rather than boxes.</summary>
        public static bool TargetBody(CharacterBody victim, CharacterBody attacker)
        {
            if (!victim || !attacker || victim == attacker || !victim.healthComponent || !victim.healthComponent.alive) return false;
            if (!attacker.teamComponent) return false;
            // A victim with no team component counts as team -1, so it passes the team check
            // unless the attacker is also team -1.
            int vTeam = victim.teamComponent ? (int)victim.teamComponent.teamIndex : -1;
            if (vTeam == (int)attacker.teamComponent.teamIndex) return false;
            return FriendlyFireManager.ShouldDirectHitProceed(victim.healthComponent, attacker.teamComponent.teamIndex);
        }

        /// <summary>Is there nothing solid between these two points?</summary>
        public static bool Visible(Vector3 a, Vector3 b)
        {
            // Only world geometry blocks sight. Characters do not.
            return !Physics.Linecast(a, b, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>The nearest point on a target, which is where the blow lands.</summary>
        public static Vector3 Point(HurtBox h, Vector3 from)
        {
            var c = h ? h.collider : null;
            // Without a collider, or with one ClosestPoint cannot use (a non-convex mesh), the
            // hurtbox position is used. With no hurtbox at all, from is used.
            return c && !(c is MeshCollider mc && !mc.convex) ? c.ClosestPoint(from) : (h ? h.transform.position : from);
        }

        /// <summary>
        /// The one place damage is dealt, so protection, forces and credit are
        /// applied consistently. Returns whether it actually went through.
        /// </summary>
        public static bool Deal(CharacterBody attacker, HurtBox hurt, Vector3 position, float coefficient,
                                float proc, bool crit, Vector3 force, DamageType type = DamageType.Generic,
                                GameObject inflictor = null, DamageColorIndex color = DamageColorIndex.Default,
                                DamageSource damageSource = DamageSource.NoneSpecified)
        {
            // Server only.
            if (!NetworkServer.active || !Target(hurt, attacker)) return false;

            var info = new DamageInfo
            {
                attacker = attacker.gameObject,
                inflictor = inflictor ? inflictor : attacker.gameObject,
                damage = attacker.damage * coefficient,
                crit = crit,
                position = position,
                force = force,
                procCoefficient = proc,
                damageType = new DamageTypeCombo(type, DamageTypeExtended.Generic, damageSource),
                damageColorIndex = color,
            };
            var h = hurt.healthComponent;
            // combinedHealth includes shield and barrier, so the traced loss covers them too.
            float lossBefore = h.combinedHealth;
            h.TakeDamage(info);
            // On-hit effects only for hits that were not rejected.
            if (!info.rejected)
            {
                GlobalEventManager.instance?.OnHitEnemy(info, h.gameObject);
                GlobalEventManager.instance?.OnHitAll(info, h.gameObject);
            }
            if (Trace != null)
                Trace("DAMAGE source=" + Source + " slot=" + damageSource +
                    " victim=" + (h.body ? h.body.name : h.name) +
                    " team=" + (h.body && h.body.teamComponent ? h.body.teamComponent.teamIndex.ToString() : "?") +
                    " coef=" + coefficient.ToString("0.00") +
                    " proc=" + proc.ToString("0.00") +
                    " loss=" + (lossBefore - h.combinedHealth).ToString("0.0") +
                    " rejected=" + info.rejected);
            // true only when TakeDamage did not reject the hit.
            return !info.rejected;
        }

        /// <summary>
        /// Every living, hittable thing inside a capsule between two points,
        /// one hurtbox per body.
        /// </summary>
        public static int Capsule(CharacterBody attacker, Vector3 a, Vector3 b, float radius,
                                   List<HurtBox> into, HashSet<HealthComponent> exclude)
        {
            int n = Physics.OverlapCapsuleNonAlloc(a, b, radius, buffer,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            int added = 0;
            for (int i = 0; i < n; i++)
            {
                var hurt = buffer[i].GetComponent<HurtBox>();
                if (!Target(hurt, attacker)) continue;
                // exclude must not be null.
                if (exclude.Contains(hurt.healthComponent)) continue;

                bool dup = false;
                // Duplicates are checked against everything already in into, including entries
                // from earlier calls. The return value counts only new entries.
                foreach (var e in into) if (e.healthComponent == hurt.healthComponent) { dup = true; break; }
                if (dup) continue;
                into.Add(hurt); added++;
            }
            return added;
        }

        /// <summary>Every living thing inside a sphere, one hurtbox per body.</summary>
        public static List<HurtBox> Around(CharacterBody attacker, Vector3 origin, float radius, bool sight = true)
        {
            var best = new Dictionary<HealthComponent, HurtBox>();
            int n = Physics.OverlapSphereNonAlloc(origin, radius, buffer,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                var hurt = buffer[i].GetComponent<HurtBox>();
                if (!Target(hurt, attacker)) continue;

                Vector3 p = Point(hurt, origin);
                // Within 0.5 units of the origin, the sight check is skipped.
                if (sight && (p - origin).sqrMagnitude > .25f && !Visible(origin, p)) continue;

                HurtBox existing;
                if (best.TryGetValue(hurt.healthComponent, out existing))
                {
                    // Keep whichever part of the body is nearest the blast
                    if ((Point(hurt, origin) - origin).sqrMagnitude < (Point(existing, origin) - origin).sqrMagnitude)
                        best[hurt.healthComponent] = hurt;
                    continue;
                }
                best[hurt.healthComponent] = hurt;
            }
            var list = new List<HurtBox>(best.Values);
            // Nearest first, measured to each body's closest point.
            list.Sort((x, y) => (Point(x, origin) - origin).sqrMagnitude.CompareTo((Point(y, origin) - origin).sqrMagnitude));
            return list;
        }

        // Reused per cast.
        static readonly RaycastHit[] rayHits = new RaycastHit[32];

        public static int Blast(CharacterBody attacker, Vector3 center, float radius, float coefficient,
                                float proc, float force, DamageType type = DamageType.Generic,
                                HashSet<HealthComponent> once = null, GameObject inflictor = null,
                                float upward = .35f, DamageSource damageSource = DamageSource.NoneSpecified,
                                bool sight = true)
        {
            if (!NetworkServer.active || !attacker) return 0;
            // Crit is rolled once for the whole blast.
            bool crit = attacker.RollCrit();
            int n = 0;
            foreach (var h in Around(attacker, center, radius, sight))
            {
                // The body is marked before Deal, so a rejected hit still uses up its one chance
                // for this shared set.
                if (once != null && !once.Add(h.healthComponent)) continue;
                Vector3 p = Point(h, center);
                Vector3 dir = p - center; dir.y = 0f;
                // Push is horizontal and outward, with straight up for a body at the centre. With
                // upward 0.35, the unit direction is about 0.94 out and 0.33 up.
                dir = dir.sqrMagnitude < .01f ? Vector3.up : dir.normalized;
                if (Deal(attacker, h, p, coefficient, proc, crit, (dir + Vector3.up * upward).normalized * force, type, inflictor, DamageColorIndex.Default, damageSource)) n++;
            }
            return n;
        }

        public static int BlastSpread(CharacterBody attacker, Vector3 center, float radius, float coefficient,
                                      float proc, float force, DamageType type = DamageType.Generic, float upward = .35f,
                                      string source = null, DamageSource damageSource = DamageSource.NoneSpecified)
        {
            // Server only, like Blast.
            if (!NetworkServer.active || !attacker) return 0;
            // Targets are fixed now and checked again each step. The crit roll and source are also
            // captured now.
            var hits = Around(attacker, center, radius, true);
            if (hits.Count == 0) return 0;
            var d = new GameObject("DeidaraBlastSpread").AddComponent<SpreadDealer>();
            d.attacker = attacker; d.center = center; d.coef = coefficient; d.proc = proc;
            d.force = force; d.type = type; d.upward = upward; d.crit = attacker.RollCrit();
            d.source = source ?? Source; d.damageSource = damageSource;
            d.targets.AddRange(hits);
            // This counts hits queued, not hits dealt.
            return hits.Count;
        }

        /// <summary>
        /// Whatever the crosshair is on — enemies first, walls if not.
        /// </summary>
        public static bool AimHit(Ray ray, CharacterBody owner, float range, out RaycastHit best, bool entities = true)
        {
            best = default(RaycastHit);
            float dist = float.MaxValue;
            int mask = LayerIndex.world.mask | (entities ? (int)LayerIndex.entityPrecise.mask : 0);
            // Shared buffer, no allocation per cast.
            int c = Physics.RaycastNonAlloc(ray, rayHits, range, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < c; i++)
            {
                var hit = rayHits[i];
                // RaycastNonAlloc returns hits unordered, so the nearest qualifying hit wins, wall
                // or enemy. Hits past 32 are dropped.
                if (hit.distance >= dist || !hit.collider) continue;
                var h = hit.collider.GetComponent<HurtBox>();
                if (h)
                {
                    // Allies and the owner's own hurtboxes let the ray pass through.
                    if (!Target(h, owner)) continue;
                }
                else if (owner && hit.collider.transform.IsChildOf(owner.gameObject.transform)) continue;

                best = hit; dist = hit.distance;
            }
            // false with a default hit when nothing qualified.
            return dist < float.MaxValue;
        }

        /// <summary>Every living thing inside a box, for proper box-bound swings.</summary>
        public static int Box(CharacterBody attacker, Vector3 center, Vector3 half, Quaternion rot,
                              Dictionary<HealthComponent, HurtBox> into)
        {
            into.Clear();
            int n = Physics.OverlapBoxNonAlloc(center, half, buffer, rot, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                var h = buffer[i].GetComponent<HurtBox>();
                if (!Target(h, attacker)) continue;
                // The first hurtbox per body is kept, but a bullseye hurtbox always replaces it.
                if (!into.ContainsKey(h.healthComponent) || h.isBullseye) into[h.healthComponent] = h;
            }
            return into.Count;
        }

        /// <summary>Everything in a forward cone.</summary>
        public static List<HurtBox> Cone(CharacterBody attacker, Vector3 origin, Vector3 dir,
                                          float range, float halfAngle, bool sight = false)
        {
            var outList = new List<HurtBox>();
            dir = dir.normalized;
            // A halfAngle of 60 gives cos 0.5.
            float cos = Mathf.Cos(halfAngle * Mathf.Deg2Rad);
            foreach (var h in Around(attacker, origin, range, sight))
            {
                Vector3 to = Point(h, origin) - origin;
                float d = to.magnitude;
                // Anything within arm's length counts regardless of angle
                if (d >= 2.5f && Vector3.Dot(to / Mathf.Max(.01f, d), dir) < cos) continue;
                outList.Add(h);
            }
            return outList;
        }

        /// <summary>
        /// A flat wedge limited in height: anything within 2m in front, plus
        /// everything in the wedge, between minUp and maxUp above the origin.
        /// </summary>
        public static List<HurtBox> Front(CharacterBody attacker, Vector3 origin, Vector3 fwd,
                                           float range, float halfAngle, float minUp, float maxUp)
        {
            var outList = new List<HurtBox>();
            fwd.y = 0;
            fwd = fwd.normalized;
            float cos = Mathf.Cos(halfAngle * Mathf.Deg2Rad);
            // The sphere is centred at mid-height with radius sqrt(range² + (half height)²), so it
            // reaches the slab's corners. For range 6 and height 0..4, it sits 2 up with radius ≈
            // 6.32.
            foreach (var h in Around(attacker, origin + Vector3.up * (minUp + maxUp) * .5f,
                Mathf.Sqrt(range * range + (maxUp - minUp) * (maxUp - minUp) * .25f), false))
            {
                Vector3 to = Point(h, origin) - origin;
                float up = to.y;
                to.y = 0f;
                // d is horizontal distance from the origin, not from the sphere centre.
                float d = to.magnitude;
                if (up < minUp || up > maxUp || d > range) continue;
                // Closer than two metres counts regardless of angle
                if (d >= 2f && Vector3.Dot(to / Mathf.Max(.01f, d), fwd) < cos) continue;
                outList.Add(h);
            }
            return outList;
        }

        /// <summary>Where the ground under a point actually is, or the point itself.</summary>
        public static Vector3 Ground(Vector3 p, float down = 60f)
        {
            RaycastHit h;
            // The cast starts 3 above the point, so ground slightly above it is still found.
            if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out h, down, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return h.point;
            return p;
        }


        /// <summary>
        /// Is there actually ground under a point within reach of where it is now?
        /// Returns false, leaving the point unchanged, when nothing is found.
        /// </summary>
        public static bool TryGround(Vector3 p, float down, out Vector3 g)
        {
            RaycastHit h;
            // The cast starts 1.5 above the point and reaches down - 1.5 below it.
            if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out h, down, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            { g = h.point; return true; }
            g = p; return false;
        }

        // ------------------------------------------------------------------
        // HEAVY TARGETS. Mass comes from the CharacterMotor or, failing that,
        // the Rigidbody, so forces can be scaled to the target itself.

        /// <summary>Is this character boss-class or at least 700 mass?</summary>
        public static bool IsHeavy(CharacterBody b)
        {
            if (!b) return false;
            return b.isChampion || b.isBoss
                || (b.characterMotor && b.characterMotor.mass >= 700f)
                || (b.rigidbody && b.rigidbody.mass >= 700f);
        }

        /// <summary>
        /// The game's own stored mass for a body, or 100 when it has neither
        /// a motor nor a rigidbody.
        /// </summary>
        public static float Mass(CharacterBody b)
        {
            // b must not be null.
            return b.characterMotor ? b.characterMotor.mass
                 : b.rigidbody ? b.rigidbody.mass : 100f;
        }
    }
}
