/*
 * Implements a mounted flight mode for a character body, a component that keeps fall-damage
 * immunity until the body lands after dismounting, and a skill that drops snakes from the mount.
 * DragonRide runs on the body's "Body" state machine. On enter it overrides the primary skill and
 * camera; on each authority physics tick it turns aim, move input, jump and the sprint button into
 * a target velocity, eases toward it and writes the result to the motor. OnExit undoes the
 * overrides and adds SafeLanding, which checks DragonRide.Mounted to stop early on a remount.
 * SnakeDrop captures the ride velocity on the authority and serializes it, and the server spawns
 * the snakes from it.
 */
using BepInEx;
using RoR2;
using R2API;
using R2API.Utils;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HG;

using LanguageAPI = R2API.LanguageAPI;
using ContentAddition = R2API.ContentAddition;
using EntityStates;
using EntityStates.Loader;
using RoR2.Skills;
using RoR2.UI;
using RoR2.Audio;

namespace DeidaraMod
{
    /// <summary>
    /// While this state is current on the "Body" machine, Mounted reports true. The public static
    /// tuning fields are shared by every rider.
    /// </summary>
    public sealed class DragonRide : EntityStates.GenericCharacterMain
    {
        /// <summary>
        /// Static cache keyed by body GameObject, shared by all bodies for the life of the process.
        /// </summary>
        static readonly Dictionary<GameObject, EntityStateMachine> machines = new Dictionary<GameObject, EntityStateMachine>();

        /// <summary>
        /// A null or destroyed body gives false; otherwise the result is true only when the body's
        /// "Body" machine is currently in this state.
        /// </summary>
        public static bool Mounted(CharacterBody b)
        {
            if (!b)
            {
                return false;
            }
            var m = Machine(b);
            return m && m.state is DragonRide;
        }

        static EntityStateMachine Machine(CharacterBody b)
        {
            // Cached per body. If the cached machine was destroyed, it is looked up again; entries of
            // destroyed bodies are dropped then.
            if (!machines.TryGetValue(b.gameObject, out var m) || !m)
            {
                // The keys are copied with ToList before removal so the dictionary is not changed
                // while it is enumerated; destroyed GameObject keys test false.
                foreach (var dead in machines.Keys.Where(k => !k).ToList()) machines.Remove(dead);
                // A null lookup result is still stored, and since !m is true for it, the next call
                // searches again.
                machines[b.gameObject] = m = EntityStateMachine.FindByCustomName(b.gameObject, "Body");
            }
            return m;
        }

        /// <summary>
        /// Accel, SprintAccel and HoverDamp are per-second rates for the exponential easing in
        /// FixedUpdate. MinAltitude sets the ground clearance, WingPeriod is seconds per flap
        /// cycle, and DescendHold is how long sprint must be held before it counts as descend.
        /// </summary>
        public static float Accel = 2.6f, SprintAccel = 1.6f, HoverDamp = 3f, MinAltitude = 2.2f, WingPeriod = 0.62f, BankMax = 28f, DescendHold = 0.2f;

        private Vector3 vel;
        private CameraTargetParams.CameraParamsOverrideHandle cam;
        private float wingT;
        public float bank;
        public bool climbing;
        private float rideStart;
        public static float LastSpeed;
        private float descendHeld;
        public bool descending;
        // raw S tracker.
        static readonly FieldInfo rawSprint = typeof(InputBankTest).GetField("rawSprintInput");
        /// <summary>
        /// rawPrev is last tick's button state and detects new presses. sprintBlocked latches once
        /// a press outlasts DescendHold. pressSprinting records whether the ride was sprinting when
        /// the current press began.
        /// </summary>
        private bool rawPrev;
        private bool sprintBlocked;
        private bool pressSprinting;
        private bool sprintLastTick;
        public static bool RawSprintFound { get { return rawSprint != null; } }
        public static bool LastDescending, LastSprintBlocked;

        /// <summary>
        /// Reads rawSprintInput by reflection when that field exists and holds a ButtonState,
        /// otherwise falls back to sprint.down.
        /// </summary>
        static bool SprintHeld(InputBankTest ib)
        {
            if (rawSprint != null)
            {
                object v = rawSprint.GetValue(ib);
                if (v is InputBankTest.ButtonState)
                {
                    return ((InputBankTest.ButtonState)v).down;
                }
            }
            return ib.sprint.down;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            rideStart = Time.time;
            if (base.characterMotor)
            {
                vel = base.characterMotor.velocity;
                // Only the authority lifts off, giving at least 9 m/s upward and ungrounding so
                // the motor does not pin the body to the floor.
                if (base.isAuthority)
                {
                    base.characterMotor.disableAirControlUntilCollision = true;
                    base.characterMotor.Motor.ForceUnground();
                    vel.y = Mathf.Max(vel.y, 9f);
                }
            }
            if (base.skillLocator && base.skillLocator.primary)
            {
                base.skillLocator.primary.SetSkillOverride(this, SkillSetup.Shot, GenericSkill.SkillOverridePriority.Contextual);
            }
            if (base.cameraTargetParams)
            {
                var cp = base.cameraTargetParams.cameraParams.data;
                cp.idealLocalCameraPos = new Vector3(0f, 6.5f, -27f);
                cp.pivotVerticalOffset = -0.5f;
                // The handle is kept so OnExit can remove this exact override; the view blends out
                // to the farther camera over 0.6 s.
                cam = base.cameraTargetParams.AddParamsOverride(
                    new CameraTargetParams.CameraParamsOverrideRequest { cameraParamsData = cp, priority = 1f }, 0.6f);
            }
            Fx.Emit(ClayFx.Poof, base.characterBody.footPosition, 4f, Vector3.zero, 0f, null);
            if (base.isAuthority || NetworkServer.active)
            {
                // The flag outlives the ride, because SafeLanding clears it only after the body
                // lands.
                base.characterBody.bodyFlags = base.characterBody.bodyFlags | CharacterBody.BodyFlags.IgnoreFallDamage;
            }
            Snd.Sfx("DragonSummon", base.gameObject);
            Lines.Mount(base.characterBody);
            Plugin.Log.LogInfo("DEIDARA_RIDE mount authority=" + base.isAuthority);
        }

        /// <summary>
        /// Left empty so jump does not jump; FixedUpdate reads jump.down as the climb input
        /// instead.
        /// </summary>
        public override void ProcessJump()
        {
        }

        public override void Update()
        {
            // Runs after base.Update so the facing picked in the last FixedUpdate overwrites any
            // moveVector set for this frame.
            base.Update();
            if (base.isAuthority && hasFace && base.characterDirection)
            {
                base.characterDirection.moveVector = lastFace;
            }
        }

        private Vector3 lastFace;
        private bool hasFace;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!base.isAuthority || !base.characterMotor)
            {
                return;
            }
            float dt = Time.fixedDeltaTime;

            Vector3 aim = base.GetAimRay().direction;
            Vector3 fwd = aim;
            fwd.y = 0f;
            // When aim is near vertical (flattened length squared under 1e-4), the current facing
            // is used so the frame stays defined.
            fwd = fwd.sqrMagnitude > 1e-4f ? fwd.normalized : base.characterDirection.forward;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector3 rawIn = base.inputBank.moveVector;
            // x is the strafe part and y the forward part of input in the aim frame; input
            // straight along fwd gives (0,1), so moveWorld equals fwd and throttle is 1.
            Vector3 f = new Vector3(Vector3.Dot(rawIn, right), Vector3.Dot(rawIn, fwd));
            Vector3 moveWorld = fwd * f.y + right * f.x;
            float throttle = Mathf.Clamp01(moveWorld.magnitude);

            climbing = base.inputBank.jump.down;

            bool sp = SprintHeld(base.inputBank);
            // A new press resets the hold timer and the block, and remembers whether the ride was
            // sprinting just before.
            if (sp && !rawPrev)
            {
                descendHeld = 0f;
                sprintBlocked = false;
                pressSprinting = sprintLastTick;
            }
            descendHeld = sp ? descendHeld + dt : 0f;
            if (sp && descendHeld > DescendHold)
            {
                sprintBlocked = true;
            }
            rawPrev = sp;
            // With DescendHold at 0.2, holding sprint 0.3 s descends from 0.2 s onward and forces
            // game sprinting off; holding jump cancels descent.
            descending = sp && descendHeld > DescendHold && !climbing;
            if (sprintBlocked && base.characterBody.isSprinting)
            {
                base.characterBody.isSprinting = false;
            }
            LastDescending = descending;
            LastSprintBlocked = sprintBlocked;

            // During the first 0.2 s of a press made while not sprinting, the press is treated as
            // a possible descend, so it does not start a sprint first.
            bool holdTap = sp && descendHeld <= DescendHold && !pressSprinting;
            bool sprint = !sprintBlocked && !holdTap && base.inputBank.sprint.down && f.y > 0.2f;
            // Scales by current over base move speed; when sprint is suppressed, the game's sprint
            // multiplier is divided back out. For example, moveSpeed 10.15 over base 7 gives 1.45
            // times the ride speed.
            float mul = base.characterBody.moveSpeed / Mathf.Max(1f, base.characterBody.baseMoveSpeed);
            if ((sprintBlocked || holdTap) && base.characterBody.isSprinting)
            {
                mul /= Mathf.Max(1f, base.characterBody.sprintingSpeedMultiplier);
            }
            float target = (sprint ? Tuning.RideSprint.Value : Tuning.RideSpeed.Value) * Mathf.Max(0.6f, mul);

            Vector3 want = moveWorld.sqrMagnitude > 1e-4f ? moveWorld.normalized * throttle * target : Vector3.zero;
            float pitch = Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f));
            // sin(asin(y)) is just aim.y, so with aim.y 0.5 and full forward input, the rise is
            // 0.45 times target; without forward input there is no pitch climb.
            want.y = Mathf.Sin(pitch) * target * Mathf.Clamp01(f.y) * 0.9f;
            if (climbing)
            {
                wingT += dt / WingPeriod;
                // Only the positive half of each wing cycle counts, so climb varies from 0.55 to
                // 1.45 times RideClimb.
                float flap = Mathf.Max(0f, Mathf.Sin(wingT * Mathf.PI * 2f));
                want.y = Mathf.Max(want.y, Tuning.RideClimb.Value * (0.55f + 0.9f * flap));
            }
            else
            {
                wingT = 0f;
            }
            if (descending)
            {
                float ground = 40f;
                if (Physics.Raycast(transform.position, Vector3.down, out RaycastHit g, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    ground = g.distance;
                }
                // Full descend speed at 8.2 m or more above ground, fading to none at 3.2 m;
                // ground 5.7 m below gives half. With no hit within 40 m, 40 is used.
                want.y = Mathf.Min(want.y, -Tuning.RideDescend.Value * Mathf.Clamp01((ground - (MinAltitude + 1f)) / 5f));
            }
            if (Physics.Raycast(base.transform.position, Vector3.down, out RaycastHit hit, MinAltitude + 1f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // Below 3.2 m the ride is pushed up 4 m/s per metre short; a hit at 2.2 m gives at
                // least 4 m/s.
                want.y = Mathf.Max(want.y, (MinAltitude + 1f - hit.distance) * 4f);
            }

            // 1 - exp(-rate*dt) makes easing independent of tick rate; Accel 2.6 at dt 0.02 closes
            // about 5% of the gap per tick.
            float ax = 1f - Mathf.Exp(-(sprint ? SprintAccel : Accel) * dt);
            Vector3 nxz = Vector3.Lerp(new Vector3(vel.x, 0f, vel.z), new Vector3(want.x, 0f, want.z), ax);
            float ny = Mathf.Lerp(vel.y, want.y, 1f - Mathf.Exp(-((climbing || descending) ? 4f : HoverDamp) * dt));
            vel = new Vector3(nxz.x, ny, nxz.z);

            LastSpeed = nxz.magnitude;
            sprintLastTick = sprint;
            base.characterMotor.disableAirControlUntilCollision = true;
            base.characterMotor.moveDirection = Vector3.zero;
            if (base.characterMotor.isGrounded)
            {
                base.characterMotor.Motor.ForceUnground();
            }
            // One tick of gravity is taken off here; SnakeDrop adds it back to recover vel.
            base.characterMotor.velocity = vel - Physics.gravity * dt;

            if (base.characterDirection)
            {
                // The ride faces its travel direction above 2 m/s horizontal (squared 4),
                // otherwise the flattened aim.
                var face = nxz.sqrMagnitude > 4f ? nxz.normalized : fwd;
                base.characterDirection.forward = face;
                base.characterDirection.moveVector = face;
                lastFace = face;
                hasFace = true;
            }
        }

        /// <summary>
        /// Reverses OnEnter's skill and camera overrides, blending the camera back over 0.8 s, and
        /// hands fall-damage immunity to SafeLanding.
        /// </summary>
        public override void OnExit()
        {
            if (base.skillLocator && base.skillLocator.primary)
            {
                base.skillLocator.primary.UnsetSkillOverride(this, SkillSetup.Shot, GenericSkill.SkillOverridePriority.Contextual);
            }
            if (base.cameraTargetParams)
            {
                base.cameraTargetParams.RemoveParamsOverride(cam, 0.8f);
            }
            if (base.characterMotor && base.isAuthority)
            {
                base.characterMotor.disableAirControlUntilCollision = false;
            }
            if (base.characterBody)
            {
                Fx.Emit(ClayFx.Poof, base.characterBody.footPosition + Vector3.down * 2f, 5f, Vector3.zero, 1f, null);
                base.characterBody.gameObject.AddComponent<SafeLanding>();
            }
            Plugin.Log.LogInfo("DEIDARA_RIDE dismount after " + (Time.time - rideStart).ToString("0.0") + "s");
            base.OnExit();
        }
    }

    /// <summary>
    /// Clears IgnoreFallDamage when the body is grounded after 0.3 s, or after 20 s in any case. It
    /// removes itself without clearing if the body is gone or mounted again.
    /// </summary>
    public sealed class SafeLanding : MonoBehaviour
    {
        float born;
        CharacterBody b;
        private void Start()
        {
            born = Time.time;
            b = GetComponent<CharacterBody>();
        }

        private void FixedUpdate()
        {
            if (!b)
            {
                Destroy(this);
                return;
            }
            if (DragonRide.Mounted(b))
            {
                Destroy(this);
                return;
            }
            if ((b.characterMotor && b.characterMotor.isGrounded && (Time.time - born) > 0.3f) || Time.time - born > 20f)
            {
                b.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
                Destroy(this);
            }
        }
    }

    public sealed class SnakeDrop : EntityStates.BaseSkillState
    {
        Vector3 vel;
        bool dropped;
        float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed is floored at 0.5, so duration is at most 0.6 s; attack speed 2 gives
            // 0.15 s.
            duration = 0.30f / Mathf.Max(0.5f, attackSpeedStat);
            if (base.isAuthority && base.characterMotor)
            {
                // Adds back the gravity tick DragonRide subtracted, recovering the ride's intended
                // velocity; the server receives it through OnSerialize.
                vel = base.characterMotor.velocity + Physics.gravity * Time.fixedDeltaTime;
            }
            CharVisual c = CharVisual.Find(base.characterBody);
            if (c)
            {
                c.Ride.Shoot();
                c.PlayGesture(Poses.Cast("awaskl1_s", 0f, 12f, 0.14f, 0.42f), 0.06f);
            }
            Snd.Sfx("Throw", base.gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Fires once, at 0.08 s or at duration if that is shorter; only the server spawns.
            if (!dropped && base.fixedAge >= Mathf.Min(0.08f, duration))
            {
                dropped = true;
                if (NetworkServer.active)
                {
                    Drop();
                }
            }
            if (base.isAuthority && base.fixedAge >= duration)
            {
                outer.SetNextStateToMain();
            }
        }

        private void Drop()
        {
            CharacterBody o = base.characterBody;
            int n = Mathf.Max(1, Tuning.SnakesPerDrop.Value);
            Vector3 horiz = new Vector3(vel.x, 0f, vel.z);
            // Travel direction above 1 m/s horizontal, otherwise the body's facing.
            Vector3 ahead = horiz.sqrMagnitude > 1f ? horiz.normalized : (base.characterDirection ? base.characterDirection.forward : o.transform.forward);
            Vector3 side = Vector3.Cross(Vector3.up, ahead);
            // The snakes start 2.4 m below the feet, or 1 m above the ground under the ride where that is nearer.
            float below = Physics.Raycast(o.footPosition, Vector3.down, out RaycastHit g, 3.40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? g.distance - 1f : 2.40f;
            for (int i = 0; i < n; i++)
            {
                // Offsets are centred on zero: n=3 gives -1, 0, 1 and n=2 gives -0.5, 0.5, spaced
                // 2.2 m apart and fanned sideways.
                float off = n > 1 ? i - (n - 1) * 0.5f : 0f;
                Vector3 pos = o.footPosition + Vector3.down * Mathf.Min(2.40f, below) + ahead * 2.5f + side * off * 2.2f;
                // Snakes inherit the ride's velocity with the vertical part clamped to [-12, 0],
                // then lowered by 3 so they always start falling.
                Vector3 sv = new Vector3(vel.x, Mathf.Clamp(vel.y, -12f, 0f) - 3f, vel.z) + side * off * 2.5f;
                ClayCharge.SpawnSnake(o, pos, sv);
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Until duration passes, only PrioritySkill or higher can interrupt the drop.
            return fixedAge < duration ? InterruptPriority.PrioritySkill : InterruptPriority.Any;
        }

        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            w.Write(vel);
        }

        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            vel = r.ReadVector3();
        }
    }
}
