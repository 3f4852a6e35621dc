/*
 * Implements a two-step clay throw. ClayCast runs while the secondary key is held and plays a
 * kneading pose. When the key is released, or the hold time is reached, it picks spiders or birds,
 * fixes an aim point, and hands both to ClayThrow. ClayThrow turns the body toward the aim and
 * plays the throw pose. At an attack-speed-scaled moment, the server spawns a volley of clay
 * charges, and the choice and aim reach other copies through serialization.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace DeidaraMod
{
    // Charge-to-decide. Release early = spiders, hold = birds.
    public sealed class ClayCast : BaseSkillState
    {
        public bool birds;

        bool decided, thrown;
        float decideAt, throwAt, duration;

        Gesture gest;
        Vector3 aimPoint;
        bool hasAim;
        Vector3 aimDir;

        public override void OnEnter()
        {
            base.OnEnter();
            decideAt = Tuning.C1HoldTime.Value;
            // Outside the dragon mount, the body is kept in aim mode so it faces the aim while
            // kneading.
            if (!DragonRide.Mounted(characterBody)) { characterBody.SetAimTimer(1.5f); StartAimMode(1.2f); }
            var cv = CharVisual.Find(characterBody);
            if (cv) { gest = Poses.Knead(); cv.PlayGesture(gest, 0.08f); }
            Snd.Sfx("Knead", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && !decided)
            {
                // Decides on whichever comes first: reaching the hold time or letting go. Birds
                // need both; with a 0.4 s hold time, releasing at 0.2 s gives spiders, while still
                // holding at 0.4 s gives birds.
                if (fixedAge >= decideAt || !inputBank.skill2.down)
                {
                    decided = true;
                    birds = fixedAge >= decideAt && inputBank.skill2.down;
                    var ray = GetAimRay(); aimDir = ray.direction;
                    RaycastHit hit;
                    // The aim point is the ray hit within 140 units, or 80 units along the ray
                    // when nothing is hit.
                    hasAim = Combat.AimHit(ray, characterBody, 140f, out hit, true);
                    aimPoint = hasAim ? hit.point : ray.origin + ray.direction * 80f;
                    hasAim = true;
                    outer.SetNextState(new ClayThrow { birds = birds, aimPoint = aimPoint, aimDir = aimDir });
                }
            }
            // If the authority is still in this state after 2 seconds, it returns to the main
            // state.
            if (isAuthority && fixedAge > 2f) outer.SetNextStateToMain();
        }

        public override void OnExit() { base.OnExit(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;

        // How far the hold has filled toward the charge threshold.
        public float HoldProgress => Mathf.Clamp01(fixedAge / Mathf.Max(0.01f, decideAt));
        public bool StillHeld => inputBank && inputBank.skill2.down;
    }

    /// <summary>
    /// Receives the decided kind and aim from ClayCast; these three public fields are the ones
    /// serialized at the bottom.
    /// </summary>
    public sealed class ClayThrow : BaseSkillState
    {
        public bool birds;
        public Vector3 aimPoint, aimDir;
        bool thrown;
        float throwAt, duration;
        Gesture gest;

        public override void OnEnter()
        {
            base.OnEnter();
            // Times shrink with attack speed, floored at 0.5, so slow speeds at most double them.
            // At attack speed 2, birds throw at 0.06 s and end at 0.17 s; at 0.3 the floor of 0.5
            // applies, so they throw at 0.24 s and end at 0.68 s.
            throwAt = (birds ? 0.12f : 0.1f) / Mathf.Max(0.5f, attackSpeedStat);
            duration = (birds ? 0.34f : 0.3f) / Mathf.Max(0.5f, attackSpeedStat);
            var cv = CharVisual.Find(characterBody);
            if (cv) { gest = birds ? Poses.ThrowBirds() : Poses.ThrowSpiders(); cv.PlayGesture(gest, 0.06f); }
            // Faces the level aim direction; skipped for a near-vertical aim or while mounted.
            Vector3 d = aimDir; d.y = 0f;
            if (characterDirection && d.sqrMagnitude > 1e-3f && !DragonRide.Mounted(characterBody)) characterDirection.forward = d.normalized;
            Snd.Sfx(birds ? "Wing" : "Throw", gameObject);
            Lines.Clay(characterBody, birds);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Every copy sets thrown, so the throw moment passes once, but only the server spawns
            // charges.
            if (!thrown && fixedAge >= throwAt)
            {
                thrown = true;
                if (NetworkServer.active) Throw();
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        void Throw()
        {
            CharacterBody self = characterBody;
            int n = Mathf.Max(1, Tuning.C1PerVolley.Value);
            // From the casting hand, or the chest when there is none.
            var cv = CharVisual.Find(self);
            Transform hand = cv ? cv.Bone("r hand") : null;
            Vector3 muzzle = hand ? hand.position : self.corePosition + Vector3.up * 0.3f;
            Vector3 flat = aimDir; flat.y = 0f;
            // Falls back to the body's facing when aiming nearly straight up or down.
            flat = flat.sqrMagnitude > 1e-4f ? flat.normalized : self.transform.forward;
            Vector3 lateral = Vector3.Cross(Vector3.up, flat);
            for (int i = 0; i < n; i++)
            {
                // Spreads the volley evenly from -1 to 1; n=3 gives -1, 0, 1, and a single charge
                // gets 0.
                float side = n > 1 ? (i / (n - 1f) * 2f - 1f) : 0f;
                if (birds)
                {
                    // Each bird goes to its own piece of the sky rather than all flying the exact same line.
                    Vector3 bearing = Quaternion.AngleAxis(side * 22f, Vector3.up)
                                    * Quaternion.AngleAxis(-12f - Mathf.Abs(side) * 6f, lateral) * aimDir;
                    // Each bird is yawed up to 22° and tilted upward 12° at the centre, 18° at the
                    // edges. Its start is offset 0.4 and its target 1.2 to the side per unit of
                    // side.
                    ClayCharge.Spawn(self, ClayKind.Bird, muzzle + lateral * side * 0.4f + Vector3.up * 0.2f,
                        bearing.normalized, aimPoint + lateral * side * 1.2f, true);
                }
                else
                {
                    // Spiders fan up to 34° either side of the level aim.
                    Vector3 dir = Quaternion.AngleAxis(side * 34f, Vector3.up) * flat;
                    // Spiders set off at his feet, fanned out.
                    Vector3 origin = self.footPosition + flat * 0.8f + lateral * side * 0.5f + Vector3.up * 0.1f;
                    if (DragonRide.Mounted(self))
                    {
                        // When mounted, the origin drops toward the ground by the height above it
                        // minus 1.3, clamped to 0..3. For example, 2.5 above the ground lowers it
                        // 1.2; with no ground within 1000, the drop counts as 99 and the full 3 is
                        // used.
                        float drop = Combat.TryGround(self.footPosition, 1000f, out var t) ? self.footPosition.y - t.y : 99f;
                        origin = self.footPosition + Vector3.down * Mathf.Clamp(drop - 1.3f, 0f, 3f) + flat * 0.5f + lateral * side * 0.8f;
                    }
                    ClayCharge.Spawn(self, ClayKind.Spider, origin, dir, aimPoint, true);
                }
            }
        }

        /// <summary>
        /// Once the volley has fired, anything may interrupt.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => thrown ? InterruptPriority.Any : InterruptPriority.PrioritySkill;

        /// <summary>
        /// Sends kind and aim so non-authority copies use the same values.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(birds); w.Write(aimPoint); w.Write(aimDir); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); birds = r.ReadBoolean(); aimPoint = r.ReadVector3(); aimDir = r.ReadVector3(); }
    }
}
