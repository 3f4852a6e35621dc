/*
 * Runs a timed skill state: a seal gesture on entry, a spit gesture and swell sound at SealTime, a
 * server-side Karura spawn at a ground point at SpitAt, and a return to the main state at
 * Duration. Each timed step is guarded by a flag so it fires once. The spawn happens only while
 * NetworkServer is active, and the exit only on the authority.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeidaraMod
{
    public sealed class KaruraCast : BaseSkillState
    {
        /// <summary>
        /// With these values the state seals for 0.50 s, spawns at 0.62 s and ends at 1.05 s.
        /// </summary>
        public static float SealTime = 0.50f, SpitAt = 0.62f, Duration = 1.05f;
        bool spawned, spitPosed;
        Gesture gest;
        Vector3 aimPt; bool aimed;

        public override void OnEnter()
        {
            base.OnEnter();
            CharVisual vis = CharVisual.Find(characterBody);
            // The seal gesture lasts SealTime + 0.08 = 0.58 s, overlapping the spit gesture that
            // starts at 0.50 s.
            if (vis) { gest = new Gesture { clip = "skl1_s", startF = 3f, endF = 12f, playSeconds = 0.22f, duration = SealTime + 0.08f, fadeIn = 0.06f, fadeOut = 0.1f, fullBodyWhenStill = true }; vis.PlayGesture(gest, 0.08f); }
            bool mounted = DragonRide.Mounted(characterBody);
            // unmounted, the character faces and aims where the cursor is and slows down
            if (!mounted) { characterBody.SetAimTimer(Duration + 0.30f); StartAimMode(Duration + 0.20f, false); }
            // Only the authority changes the motor; horizontal speed drops to 30% while vertical
            // speed is kept, so a jump continues.
            if (characterMotor && !mounted && isAuthority)
                characterMotor.velocity = new Vector3(characterMotor.velocity.x * 0.3f, characterMotor.velocity.y, characterMotor.velocity.z * 0.3f);
            Lines.C4(characterBody);
            // ruminate: the mouth works before it spits
            Snd.Sfx("Knead", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!spitPosed && fixedAge >= SealTime)
            {
                spitPosed = true;
                CharVisual vis = CharVisual.Find(characterBody);
                if (vis) vis.PlayGesture(new Gesture { clip = "supa00", startF = 4f, endF = 12f, playSeconds = 0.20f, duration = Duration - SealTime + 0.10f, fadeIn = 0.05f, fadeOut = 0.18f, fullBodyWhenStill = false }, 0.08f);
                Snd.Sfx("C4Swell", gameObject);
            }
            if (!spawned && fixedAge >= SpitAt)
            {
                // The flag is set on every peer, so clients also stop re-checking even though only
                // the server spawns.
                spawned = true;
                if (NetworkServer.active)
                {
                    Ray r = GetAimRay();
                    // Aiming nearly straight up or down leaves no horizontal direction, so the
                    // body's forward is used instead.
                    Vector3 dir = r.direction; dir.y = 0; dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : characterBody.transform.forward;
                    bool mounted = DragonRide.Mounted(characterBody);
                    // flown spits reach farther
                    float range = mounted ? 90f : 40f; RaycastHit hit;
                    Vector3 target = Combat.AimHit(r, characterBody, range, out hit, true) ? hit.point : (characterBody.footPosition + dir * 14f);
                    Vector3 flat = target - characterBody.footPosition; flat.y = 0;
                    // A target closer than 8 units horizontally moves to 9 units along the aim; an
                    // aim hit 5 units away becomes a point 9 units out.
                    if (flat.magnitude < 8f) target = characterBody.footPosition + dir * 9f;
                    target = Combat.Ground(target + Vector3.up * 2f, mounted ? 120f : 60f);
                    // scatter from the mouth towards the target
                    Karura.Spawn(characterBody, target, Quaternion.LookRotation(-dir), Karura.MouthOf(characterBody));
                }
            }
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Until 0.67 s, just past the spawn, only PrioritySkill or higher can interrupt, so the
        /// spit is not cancelled before it fires; after that the lower Skill level applies.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => fixedAge < SpitAt + 0.05f ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;
    }
}
