/*
 * Runs one swing of a three-hit melee combo per state instance, chaining into a new instance when
 * the button is clicked again late enough in the swing. Two statics shared by every instance,
 * nextStage and lastEnd, decide the stage: the authority continues the chain only if the previous
 * swing ended under 0.8 s ago. Each swing's timing comes from its Spec scaled by attack speed. At
 * the hit time, the server deals damage in a frontal area, and the finisher also attaches a clay
 * charge to its best-placed struck target. The swing slow and the M1Gate are set from here, and
 * the slow is cleared when the chain ends.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeidaraMod
{
    public sealed class DetonatingCombo : BaseSkillState
    {
        /// <summary>
        /// start, hit, end and tail are clip frames, converted at 30 per second. pre and post are
        /// seconds before and after the hit, both multiplied by Scale.
        /// </summary>
        public sealed class Spec
        {
            public string clip;
            public float start;
            public float hit;
            public float end;
            public float tail;
            public float pre;
            public float post;
            public string swing;
        }

        public static readonly Spec[] Specs = new[]
        {
            new Spec { clip = "cmb00", start = 1f,  hit = 8f,  end = 15f, tail = 30f, pre = 0.22f, post = 0.30f, swing = "SwingS" },
            new Spec { clip = "cmb01", start = 2f,  hit = 9f,  end = 18f, tail = 30f, pre = 0.24f, post = 0.34f, swing = "SwingM" },
            new Spec { clip = "cmb02", start = 3f,  hit = 13f, end = 20f, tail = 34f, pre = 0.28f, post = 0.44f, swing = "SwingL" },
        };

        public static int Hits { get => Specs.Length; }

        /// <summary>
        /// Any positive value replaces the tuned finisher shove.
        /// </summary>
        public static float ShoveOverride = -1f;
        public static float ChainAt = 0.72f;      // a queued swing may chain from this fraction of the swing
        /// <summary>
        /// Clicks only queue after this fraction of the swing has passed.
        /// </summary>
        public static float BufferFrom = 0.25f;

        /// <summary>
        /// Static, so the next stage carries across state instances.
        /// </summary>
        private static int nextStage;
        public int stage;
        public bool chained;
        Spec spec;
        float duration, hitAge, enterFixed;
        bool fired, queued, slowLifted;
        Gesture gest;
        /// <summary>
        /// Time.time when the last swing ended or is predicted to end. It starts far in the past,
        /// so the first swing is stage 0.
        /// </summary>
        static float lastEnd = -9f;
        OneClick click;
        float yaw;
        bool grounded;

        static float Shove => ShoveOverride > 0f ? ShoveOverride : Tuning.M1Shove.Value;
        static float Reach => Tuning.M1Reach.Value;

        /// <summary>
        /// Higher attack speed shortens everything, with speed floored at 0.1. With M1Speed 1 and
        /// attack speed 1.5, Scale is 0.667, so stage 0 hits at 0.147 s and lasts 0.347 s.
        /// </summary>
        float Scale => Tuning.M1Speed.Value / Mathf.Max(0.1f, attackSpeedStat);

        public override void OnEnter()
        {
            base.OnEnter();
            if (base.isAuthority)
            {
                // Next swing in the chain while the last one is still recent.
                stage = Time.time - lastEnd < 0.8f ? nextStage : 0;
                // Yaw comes from the level aim; a vertical aim falls back to the current facing.
                var ray = GetAimRay();
                Vector3 d = ray.direction; d.y = 0f;
                if (d.sqrMagnitude < 1e-4f) d = characterDirection ? characterDirection.forward : Vector3.forward;
                yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            }
            // Non-authority copies take stage from deserialization; the clamp keeps it a valid
            // index into Specs.
            stage = Mathf.Clamp(stage, 0, Hits - 1);
            spec = Specs[stage];
            hitAge = spec.pre * Scale;
            duration = (spec.pre + spec.post) * Scale;
            enterFixed = Time.fixedTime;
            // A chained swing inherits the previous click tracker through the object initializer;
            // otherwise it starts fresh.
            click = new OneClick(chained ? click : null);
            // Sampled once at entry; it later decides whether the finisher attaches clay.
            grounded = characterMotor && characterMotor.isGrounded;

            if (characterDirection)
                characterDirection.forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            characterBody.SetAimTimer(duration + 0.5f);
            StartAimMode(duration + 0.3f);
            // Slowed for the swing; lifted once steering without a queued click.
            ComboSlow.Set(characterBody, duration);

            var cv = CharVisual.Find(characterBody);
            if (cv && cv.Anim && cv.Anim[spec.clip])
            {
                // Held to the hit then slams through the tail.
                float hitWall = hitAge + (spec.end - spec.hit) / 30f * Scale * 0.9f;
                // The tail runs 1.6 times faster than the clip's own frame rate.
                float tailWall = (spec.tail - spec.end) / 30f / 1.6f * Scale;
                // Worked example for stage 0 at Scale 1: hitAge is 0.22 and hitWall is 0.22 +
                // 7/30·0.9 = 0.43. tailWall is 15/30/1.6 ≈ 0.31, so hitFrac ≈ 0.51 and the gesture
                // lasts about 0.82 s, longer than the 0.52 s state.
                gest = new Gesture
                {
                    clip = spec.clip, startF = spec.start, endF = spec.end, hitF = spec.hit, hitFrac = hitAge / hitWall,
                    tailF = spec.tail, tailSeconds = tailWall, playSeconds = hitWall,
                    duration = hitWall + tailWall + 0.08f,
                    fadeIn = Mathf.Min(0.08f, hitAge * 0.5f), fadeOut = 0.14f, fullBodyWhenStill = true,
                    legsFrom = 0f, legsUntil = hitWall,
                };
                // The crossfade scales with speed but stays at or below 60% of the time to the hit
                // and at or above 0.03 s.
                cv.PlayGesture(gest, Mathf.Max(0.03f, Mathf.Min(0.1f * Scale, hitAge * 0.6f)));
            }

            Snd.Sfx(spec.swing, gameObject);
            PrimaryVoice.Swing(characterBody, stage, Hits - 1, stage == Hits - 1 ? "Atk3" : "Atk1", 0.7f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Fires once, on the first tick at or past hitAge.
            if (!fired && fixedAge >= hitAge)
            {
                fired = true;
                if (NetworkServer.active) Strike();
                // The finisher's hand pop plays on every copy, not only the server.
                if (stage == Hits - 1)
                {
                    var cv = CharVisual.Find(characterBody);
                    var lh = cv ? cv.Bone("l hand") : null; var rh = cv ? cv.HandR : null;
                    if (lh && rh)
                        ClayFx.HandPop(lh.position, rh.position, Quaternion.Euler(0f, yaw, 0f) * Vector3.forward);
                }
                if (isAuthority)
                {
                    // Records the next stage and this swing's predicted end, so a swing started
                    // within 0.8 s continues the chain.
                    nextStage = (stage + 1) % Hits;
                    lastEnd = Time.time + Mathf.Max(0f, duration - fixedAge);
                    // Guard that reads the clock, so it cannot strand. Kept past its tail to meet the next swing.
                    M1Gate.Set(characterBody, enterFixed + duration * ChainAt + Time.fixedDeltaTime * 1.5f);
                }
            }
            // Clicks before BufferFrom of the duration do not queue.
            if (isAuthority && click.Queue(inputBank.skill1, fixedAge > duration * BufferFrom)) queued = true;

            if (isAuthority && fired)
            {
                // Sprinting out of a landed swing ends it at once.
                if (characterBody.isSprinting)
                {
                    // A sprint cancel still records the chain, so the next swing continues from
                    // here.
                    lastEnd = Time.time + Mathf.Max(0f, duration - fixedAge);
                    nextStage = (stage + 1) % Hits;
                    outer.SetNextStateToMain();
                    return;
                }
                // Once no more swings are coming, steering lifts the slow. A queued click holds it.
                if (!queued && !slowLifted && inputBank.moveVector.sqrMagnitude > 0.04f)
                {
                    // Triggers on move input longer than 0.2; the flag limits it to once per
                    // swing.
                    slowLifted = true;
                    ComboSlow.Set(characterBody, 0f);
                }
            }

            if (isAuthority)
            {
                // Ends at full duration, or early at ChainAt once the hit has fired and a click is
                // queued; a 0.347 s swing chains from 0.25 s.
                if (fixedAge >= duration || (queued && fired && fixedAge >= duration * ChainAt))
                {
                    lastEnd = Time.time;
                    nextStage = (stage + 1) % Hits;
                    // Passing click lets the next swing keep an already-buffered press.
                    if (queued) outer.SetNextState(new DetonatingCombo { chained = true, click = click });
                    else outer.SetNextStateToMain();
                }
            }
        }

        void Strike()
        {
            CharacterBody self = characterBody;
            Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // Damage coefficient per stage.
            float dmg = stage == 0 ? Tuning.M1Hit1.Value : stage == 1 ? Tuning.M1Hit2.Value : Tuning.M1Hit3.Value;
            List<HurtBox> boxes = Combat.Front(self, self.footPosition, dir, Reach, 62f, -1.2f, 3f);
            bool crit = self.RollCrit();
            // The beetle target is the struck target with the lowest score: flat distance plus
            // 0.02 per degree off the swing line. For example, 3 m dead ahead scores 3, while 2 m
            // at 60° scores 3.2.
            HurtBox beetleTarget = null; float beetleScore = float.MaxValue; int hits = 0;
            foreach (var hb in boxes)
            {
                Vector3 point = Combat.Point(hb, self.corePosition);
                Vector3 flat = point - self.corePosition; flat.y = 0f;
                bool finisher = stage == Hits - 1;
                // The finisher launches forward and upward with the shove strength; other swings
                // push 350 along the swing.
                Vector3 force = finisher ? (dir + Vector3.up * 0.55f).normalized * Shove : dir * 350f;
                Combat.Source = "M1." + (stage + 1);
                // Only targets Deal reports as hit count toward the sound and the beetle choice.
                if (Combat.Deal(self, hb, point, dmg, Tuning.M1Proc.Value, crit, force, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Primary))
                {
                    hits++;
                    Fx.Emit(ClayFx.Punch, point, finisher ? 1.4f : 1f, dir, stage);
                    float sc = flat.magnitude + Vector3.Angle(flat, dir) * 0.02f;
                    if (sc < beetleScore && hb.healthComponent && hb.healthComponent.alive) { beetleScore = sc; beetleTarget = hb; }
                }
            }
            if (hits > 0) Snd.Sfx(stage == Hits - 1 ? "HitL" : "HitS", gameObject);

            // Finisher glues a little clay to its target.
            if (stage == Hits - 1 && grounded && beetleTarget && beetleTarget.healthComponent && beetleTarget.healthComponent.alive)
            {
                Vector3 at = Combat.Point(beetleTarget, self.corePosition + Vector3.up * 0.3f);
                ClayCharge.SpawnAttached(self, ClayKind.Beetle, beetleTarget, at);
                // Adds an extra shove to the glued target on top of the hit force.
                beetleTarget.healthComponent.TakeDamageForce((dir + Vector3.up * 0.45f).normalized * Shove, true, true);
            }
        }

        public override void OnExit()
        {
            // Keeps the slow when chaining into another swing; any other exit clears it.
            if (!(outer.nextState is DetonatingCombo)) ComboSlow.Set(characterBody, 0f);
            base.OnExit();
        }

        /// <summary>
        /// Before the hit, only priority skills interrupt; once fired, anything can.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() =>
            fired ? InterruptPriority.Any : (fixedAge < hitAge ? InterruptPriority.PrioritySkill : InterruptPriority.Skill);

        /// <summary>
        /// Stage is sent as a byte along with yaw, so remote copies swing the same stage in the
        /// same direction.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write((byte)stage); w.Write(yaw); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); stage = r.ReadByte(); yaw = r.ReadSingle(); }
    }
}
