using System.Collections.Generic;
using EntityStates;
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace DeidaraMod
{
    /// <summary>
    /// Death that drops the mount, spawns a ragdoll and arms the delayed blast.
    /// </summary>
    public sealed class DeidaraDeath : GenericCharacterDeath
    {
        public override void OnEnter()
        {
            base.OnEnter();
            // Let go of the mount on death.
            var cv = CharVisual.Find(characterBody);
            if (cv) cv.Ride.Clear();
            Snd.Voice(characterBody, "Death", 3f, false, 3, false);
            // Wrapped so a ragdoll failure is only logged and the charge below still arms.
            if (cv) { try { Ragdoll.Spawn(cv, DeidaraRemoteMotion.For(characterBody) ? DeidaraRemoteMotion.For(characterBody).Velocity : Vector3.zero); } catch (System.Exception e) { Plugin.Log.LogWarning("DEIDARA_RAGDOLL " + e); } }
            else Plugin.Log.LogWarning("DEIDARA_RAGDOLL no visual");
            // The charge holds the body: shouldAutoDestroy waits while it is held.
            if (NetworkServer.active && characterBody) UltimateArt.Arm(characterBody);
        }
        // No clip, no stray death cue over the charge.
        public override void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }
        /// <summary>
        /// The body waits until the charge's object is destroyed and releases it.
        /// </summary>
        public override bool shouldAutoDestroy => base.shouldAutoDestroy && !UltimateArt.Holding(gameObject);
    }

    // The charge and the blast, held on its own object after Death has marked the body.
    public sealed class UltimateArt : MonoBehaviour
    {
        /// <summary>
        /// Counters that only feed the log lines.
        /// </summary>
        public static int Fired;
        public static int OnHitCalls;
        public static int OnHitSkipped;

        /// <summary>
        /// Keyed by body instance ID, so a body arms at most once. It is removed only when a revive
        /// is pending, letting the later real death arm again.
        /// </summary>
        static readonly HashSet<int> firedFor = new HashSet<int>();
        // Bodies kept from auto-destroy while their charge runs.
        static readonly HashSet<GameObject> holding = new HashSet<GameObject>();

        public static bool Holding(GameObject g)
        {
            // Drops destroyed objects first, so entries for bodies already gone never pile up.
            holding.RemoveWhere(x => !x);
            return g && holding.Contains(g);
        }

        public static void Build() => ArmedMarks.Ensure();

        public static void Arm(CharacterBody b)
        {
            // A second call for the same body does nothing.
            if (!b || !firedFor.Add(b.GetInstanceID())) return;
            var go = new GameObject("DeidaraC0");
            var art = go.AddComponent<UltimateArt>();
            // Team, damage and crit are taken at death, so the blast still works after the body is
            // gone.
            art.body = b; art.master = b.master; art.at = b.corePosition; art.born = Time.fixedTime;
            art.attacker = b.gameObject; art.team = b.teamComponent ? b.teamComponent.teamIndex : TeamIndex.Player;
            art.damage = b.damage; art.crit = b.RollCrit();
            art.english = VoiceLoadout.Get(b) == VoiceLoadout.Lang.English;
            holding.Add(b.gameObject);
        }

        readonly HashSet<HealthComponent> done = new HashSet<HealthComponent>();
        CharacterBody body; CharacterMaster master; Vector3 at;
        float born; bool decided, blasting; float blastStart;
        GameObject attacker; TeamIndex team; float damage; bool crit;
        bool english;

        /// <summary>
        /// attacker is the body's object, so this ends the hold.
        /// </summary>
        void OnDestroy() { if (attacker) holding.Remove(attacker); }

        /// <summary>
        /// Falls back to the master's current body when the dead one is gone.
        /// </summary>
        GameObject Attacker() => attacker ? attacker : (master ? master.GetBodyObject() : null);

        static bool PendingRevive(CharacterMaster m)
        {
            if (!m) return false;
            // Looked up by name; if the method is absent or throws, no revive is assumed.
            try { var mi = typeof(CharacterMaster).GetMethod("IsExtraLifePendingServer");
                if (mi != null && (bool)mi.Invoke(m, null)) return true; } catch { }
            return false;
        }

        // Lives on its own empty object, not the body. Unity's overlap test is blind to a collider parented under
        // a rigidbody that is not awake, so scanning from the body got nothing at all.
        void FixedUpdate()
        {
            // Server only; other copies drop it at once.
            if (!NetworkServer.active) { Destroy(gameObject); return; }
            float t = Time.fixedTime - born;
            // The revive check runs 0.25 s after arming.
            if (!decided && t >= 0.25f)
            {
                decided = true;
                // An extra life already converted this body-loss into a respawn. The charge was armed for the real
                // death, not this one, so it stands down rather than spoiling the revived run.
                if (PendingRevive(master)) { Plugin.Log.LogInfo("DEIDARA_C0 skipped: revive pending (C0 kept for the real death)"); firedFor.Remove(body ? body.GetInstanceID() : 0); Destroy(gameObject); return; }
                // Over his position, set on the ground beneath it.
                at = Combat.Ground(at + Vector3.up, 30f) + Vector3.up * 0.8f;
                EffectManager.SpawnEffect(ClayFx.C0, new EffectData { origin = at, start = at, scale = Tuning.C0Radius.Value, genericFloat = Tuning.C0Delay.Value, genericUInt = (uint)(english ? 1 : 0) }, true);
                Fired++;
                Plugin.Log.LogInfo("DEIDARA_C0 confirmed death -> Ultimate Art at " + at);
            }
            // The blast starts 0.25 + C0Delay + C0Gather seconds after arming.
            if (decided && !blasting && t >= 0.25f + Tuning.C0Delay.Value + ClayFx.C0Gather)
            { blasting = true; blastStart = Time.fixedTime; }
            if (blasting)
            {
                // Example: radius 30 with a RingTime of 1 is 20 at 0.5 s. Below 10 the radius
                // stays fixed.
                float since = Time.fixedTime - blastStart, radius = Tuning.C0Radius.Value;
                // The ring widens over the first seconds, so victims line up in it as the wave meets them.
                float r = Mathf.Min(radius, 10f + (radius - 10f) * Mathf.Clamp01(since / ClayFx.C0RingTime));
                var hits = Physics.OverlapSphere(at, r, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
                int hitCount = 0;
                foreach (var c in hits)
                {
                    var hb = c.GetComponent<HurtBox>();
                    // The sphere is rescanned every tick; done keeps each victim to one hit.
                    if (!hb || !hb.healthComponent || !hb.healthComponent.alive || done.Contains(hb.healthComponent)) continue;
                    // Other teams only, and only where friendly-fire rules allow the hit.
                    var vb = hb.healthComponent.body;
                    // Team comes from the body when there is one, else from the hurtbox.
                    if (((vb && vb.teamComponent) ? vb.teamComponent.teamIndex : hb.teamIndex) == team) continue;
                    if (!FriendlyFireManager.ShouldDirectHitProceed(hb.healthComponent, team)) continue;
                    done.Add(hb.healthComponent);
                    float amt = damage * Tuning.C0Damage.Value;
                    // Bosses and champions are capped at a fraction of full health. Example: a
                    // fraction of 0.2 on 5000 caps the hit at 1000.
                    if (vb && (vb.isBoss || vb.isChampion))
                        amt = Mathf.Min(amt, hb.healthComponent.fullCombinedHealth * Tuning.C0BossCapFraction.Value);
                    // Pushed outward flat; a victim at the centre goes straight up.
                    Vector3 dir = (hb.transform.position - at); dir.y = 0f; dir = dir.sqrMagnitude < 0.01f ? Vector3.up : dir.normalized;
                    var attacker = Attacker();
                    var info = new DamageInfo
                    {
                        attacker = attacker, inflictor = attacker,
                        damage = amt, crit = crit,
                        position = hb.transform.position,
                        force = (dir + Vector3.up * 0.5f) * 3000f, procCoefficient = 1f,
                        damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special),
                        damageColorIndex = DamageColorIndex.Default,
                    };
                    Combat.Source = "C0";
                    hb.healthComponent.TakeDamage(info);
                    // C0's own damage feeds on-hit effects like the rest of his damage.
                    if (!info.rejected && attacker) { OnHitCalls++; GlobalEventManager.instance?.OnHitEnemy(info, hb.healthComponent.gameObject); GlobalEventManager.instance?.OnHitAll(info, hb.healthComponent.gameObject); }
                    else OnHitSkipped++;
                    if (Combat.Trace != null) Combat.Trace("DAMAGE source=C0 slot=Special victim=" + (vb ? vb.name : hb.healthComponent.name) + " attacker=" + (attacker ? attacker.name : "none") + " proc=1 rejected=" + info.rejected);
                    // At most 13 victims per tick; the rest are not yet in done and are hit on
                    // later ticks.
                    if (++hitCount > 12) break;
                }
                // Removed 0.3 s after the ring is full; OnDestroy then frees the body.
                if (since > ClayFx.C0RingTime + 0.3f) { Plugin.Log.LogInfo("DEIDARA_C0 done victims=" + done.Count + " onHit=" + OnHitCalls + " skipped=" + OnHitSkipped + " attackerAlive=" + (bool)attacker); Destroy(gameObject); }
            }
        }
    }
}
