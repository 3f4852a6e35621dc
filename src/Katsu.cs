/*
 * The seal state plays a gesture, speaks a line sized by the armed-charge count, and once SealAt
 * is reached calls Katsu.Detonate on the server. Detonate collects the owner's armed charges,
 * splits them into ground and aerial, sorts each group nearest first, and queues them with delays
 * on a new KatsuRun object, with aerial charges starting after the last ground one. KatsuRun fires
 * each queued charge when its delay passes. It deals a target's first hit directly, sums later
 * hits and flushes them periodically, and destroys itself once idle. Tick adds a KatsuCounter to
 * HUD icons of the Katsu skill, which shows the armed count in a cloned stock label.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace DeidaraMod
{
    // The seal gesture; the detonation itself runs on the server at SealAt.
    public sealed class KatsuCast : BaseSkillState
    {
        /// <summary>
        /// Both values are seconds of fixedAge. Detonation fires at SealAt and the authority leaves
        /// the state at Duration, so SealAt has to stay below Duration or the state may end before
        /// it fires.
        /// </summary>
        public static float SealAt = 0.12f;
        public static float Duration = 0.45f;

        /// <summary>
        /// Keeps the detonation to once per state entry, since FixedUpdate runs every tick after
        /// SealAt.
        /// </summary>
        private bool fired;
        /// <summary>
        /// Stays null when the body has no visual, and OnExit uses that to skip ending a gesture
        /// that never started.
        /// </summary>
        private Gesture gesture;

        public override void OnEnter()
        {
            base.OnEnter();
            CharVisual visual = CharVisual.Find(characterBody);
            if (visual)
            {
                gesture = Poses.Seal();
                visual.PlayGesture(gesture, 0.06f);
            }
            // The aim timer is skipped while mounted.
            if (characterBody && !DragonRide.Mounted(characterBody)) characterBody.SetAimTimer(1f);
            // The count is read before the server detonates, so the line reflects the charges
            // about to go off; Lines.Katsu switches to the big pool at 12 or more.
            Lines.Katsu(characterBody, ClayOwner.ArmedCount(characterBody));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= SealAt)
            {
                // The flag flips on every peer, but only the server calls Detonate; clients just
                // stop checking.
                fired = true;
                if (NetworkServer.active) Katsu.Detonate(characterBody);
            }
            // Only the authority ends the state; other peers follow the state machine's networked
            // transition.
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            CharVisual visual = CharVisual.Find(characterBody);
            if (visual && gesture != null) visual.EndGesture(gesture, 0.15f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Pain;
        }
    }

    // Ground charges go off nearest first along a fuse; aerial charges follow in a short volley.
    public static class Katsu
    {
        public static int LastCount;
        public static int LastAerial;
        public static int LastC4;
        public static float FuseSpeed = 70f;

        /// <summary>
        /// Works only on the server and does nothing when the owner is missing.
        /// </summary>
        public static void Detonate(CharacterBody owner)
        {
            if (!NetworkServer.active || !owner) return;
            GameObject ownerObject = owner.gameObject;
            List<ClayCharge> ground = new List<ClayCharge>();
            List<ClayCharge> aerial = new List<ClayCharge>();
            foreach (ClayCharge charge in ClayCharge.All)
            {
                // Only this owner's charges that report Armed take part; every other charge stays
                // in place.
                if (charge && charge.ownerObj == ownerObject && charge.Armed)
                    (charge.Aerial ? aerial : ground).Add(charge);
            }

            Vector3 from = owner.corePosition;
            // Squared distances keep the same nearest-first order without a square root.
            ground.Sort((a, b) => (a.WorldPos() - from).sqrMagnitude.CompareTo((b.WorldPos() - from).sqrMagnitude));
            aerial.Sort((a, b) => (a.WorldPos() - from).sqrMagnitude.CompareTo((b.WorldPos() - from).sqrMagnitude));

            // Each detonation gets its own run object, and one crit roll is shared by every blast
            // in it.
            KatsuRun run = new GameObject("DeidaraKatsu").AddComponent<KatsuRun>();
            run.owner = owner;
            run.crit = owner.RollCrit();

            int groundCount = ground.Count;
            // The nearest ground charge is the fuse's zero point, so it goes off at once.
            float nearest = groundCount > 0 ? (ground[0].WorldPos() - from).magnitude : 0f;
            float lastGround = 0f;
            for (int i = 0; i < groundCount; i++)
            {
                // The delay is the extra distance over FuseSpeed, at least i times 0.015, capped
                // at 0.8, plus up to 0.02 of jitter. For example, with nearest 5, a charge at 40
                // gets (40 - 5) / 70 = 0.5 s. Ten charges all at the same distance still stagger
                // by index, so the tenth (i = 9) gets 0.135 s. Because the jitter comes after the
                // cap, a delay can reach 0.82 s.
                float delay = Mathf.Min(0.8f, Mathf.Max(((ground[i].WorldPos() - from).magnitude - nearest) / FuseSpeed, i * 0.015f))
                    + UnityEngine.Random.Range(0f, 0.02f);
                run.Add(ground[i], delay);
                lastGround = Mathf.Max(lastGround, delay);
            }
            // The aerial volley starts 0.18 s after the latest ground delay, or immediately when
            // there are no ground charges.
            float aerialStart = groundCount > 0 ? lastGround + 0.18f : 0f;
            // The step spreads the volley over about 0.36 s but never more than 0.08 s apart.
            // Three aerial charges give 0.36 / 3 = 0.12, capped to 0.08, while nine give 0.04.
            // Max(1, ...) avoids dividing by zero when there are none.
            float aerialStep = Mathf.Min(0.08f, 0.36f / Mathf.Max(1, aerial.Count));
            for (int i = 0; i < aerial.Count; i++)
                run.Add(aerial[i], aerialStart + i * aerialStep + UnityEngine.Random.Range(0f, 0.03f));

            // Karura.Detonate receives the same run, and its return value is stored as LastC4.
            LastC4 = Karura.Detonate(owner, run);
            // The Last fields hold the result of the most recent Detonate call.
            LastCount = groundCount + aerial.Count;
            LastAerial = aerial.Count;

            Vector3 sum = Vector3.zero;
            foreach (ClayCharge charge in ground) sum += charge.WorldPos();
            foreach (ClayCharge charge in aerial) sum += charge.WorldPos();
            // The centroid of all charges, falling back to the owner's core when there are none.
            Vector3 center = LastCount > 0 ? sum / LastCount : from;
            float spread = 0f;
            // Spread is the largest distance from the centroid to any charge.
            foreach (ClayCharge charge in ground) spread = Mathf.Max(spread, (charge.WorldPos() - center).magnitude);
            foreach (ClayCharge charge in aerial) spread = Mathf.Max(spread, (charge.WorldPos() - center).magnitude);

            // The chain effect is emitted only when charges exist. The last value carries the
            // count in its integer part and the spread divided by 100 in its fraction, and the cap
            // of 99 keeps the fraction below 1. For example, 5 charges with a spread of 30 give
            // 5.30.
            if (LastCount > 0)
                Fx.Emit(ClayFx.Chain, center, groundCount > 0 ? Mathf.Max(0.08f, lastGround * 0.7f) : 0.1f,
                    owner.corePosition, LastCount + Mathf.Min(spread, 99f) / 100f, null);

            Plugin.Log.LogInfo("DEIDARA_KATSU charges=" + LastCount + " aerial=" + aerial.Count + " c4=" + LastC4
                + " span=" + (aerialStart + aerial.Count * 0.07f).ToString("0.00") + "s");
        }
    }

    // Runs one detonation: fires queued charges on time, deals the first hit per target
    // directly and merges later hits into one damage event every MergeEvery seconds.
    public sealed class KatsuRun : MonoBehaviour
    {
        /// <summary>
        /// Seconds between flushes of the summed repeat hits.
        /// </summary>
        public static float MergeEvery = 0.25f;

        public CharacterBody owner;
        public bool crit;
        /// <summary>
        /// Each callback is invoked every FixedUpdate with the run's age until the object is
        /// destroyed.
        /// </summary>
        public readonly List<System.Action<float>> extra = new List<System.Action<float>>();

        private float nextFlush;
        /// <summary>
        /// A value of -1 means not started yet, so the age counts from the first physics tick
        /// rather than from creation.
        /// </summary>
        private float born = -1f;
        private readonly List<Job> jobs = new List<Job>();
        /// <summary>
        /// Hit counts per target last for the whole run, while merged holds damage that has not
        /// been flushed.
        /// </summary>
        private readonly Dictionary<HealthComponent, int> hits = new Dictionary<HealthComponent, int>();
        private readonly Dictionary<HealthComponent, Merge> merged = new Dictionary<HealthComponent, Merge>();

        /// <summary>
        /// Deals one damage event per target, using the summed coefficient and force, the highest
        /// proc, and the last box and point. Entries whose target is dead or gone, or whose owner
        /// is gone, are skipped. All entries are cleared either way, so skipped damage is dropped
        /// rather than retried.
        /// </summary>
        private void Flush()
        {
            foreach (KeyValuePair<HealthComponent, Merge> entry in merged)
            {
                Merge merge = entry.Value;
                if (entry.Key && entry.Key.alive && merge.box && owner)
                {
                    Combat.Source = "Katsu.merged";
                    Combat.Deal(owner, merge.box, merge.point, merge.coef, merge.proc, crit, merge.force,
                        DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
                }
            }
            merged.Clear();
        }

        public void Add(ClayCharge charge, float time)
        {
            // The position is recorded now as a fallback in case the charge object is gone by the
            // time it fires.
            jobs.Add(new Job { charge = charge, at = charge.WorldPos(), time = time, aerial = charge.Aerial, kind = charge.kind });
        }

        /// <summary>
        /// This counts the hit and returns the damage scale for it. With count as the number of
        /// earlier hits, proc is full for the first KatsuProcHits hits and then drops to the lower
        /// of the two proc values. The scale is falloff raised to count, clamped at the floor. For
        /// example, with a falloff of 0.6 and a floor of 0.2, the scales run 1, 0.6, 0.36, 0.216,
        /// then 0.2.
        /// </summary>
        public float Next(HealthComponent health, out float proc)
        {
            int count;
            hits.TryGetValue(health, out count);
            hits[health] = count + 1;
            proc = count < Tuning.KatsuProcHits.Value
                ? Tuning.KatsuProc.Value
                : Mathf.Min(Tuning.KatsuProc.Value, Tuning.KatsuRepeatProc.Value);
            return Mathf.Max(Tuning.KatsuRepeatFloor.Value, Mathf.Pow(Tuning.KatsuRepeatFalloff.Value, count));
        }

        private void FixedUpdate()
        {
            if (born < 0f) born = Time.fixedTime;
            float age = Time.fixedTime - born;
            // Iterating backwards lets RemoveAt run without skipping the next job.
            for (int i = jobs.Count - 1; i >= 0; i--)
            {
                Job job = jobs[i];
                if (age < job.time) continue;
                jobs.RemoveAt(i);
                if (job.charge)
                {
                    // A charge that still exists may have moved, so its current position replaces
                    // the stored one before it is marked detonated.
                    job.at = job.charge.WorldPos();
                    job.charge.Detonated();
                }
                // Beetle charges hit 15% harder.
                Blast(job.at, job.aerial, job.kind == ClayKind.Beetle ? 1.15f : 1f);
            }
            for (int i = extra.Count - 1; i >= 0; i--) extra[i](age);
            // nextFlush starts at 0, so the first merged hit flushes on the tick it appears; after
            // that flushes are at least MergeEvery apart. Once the queue is empty, flushes happen
            // straight away so the last hits don't wait.
            if (merged.Count > 0 && (age >= nextFlush || jobs.Count == 0))
            {
                nextFlush = age + MergeEvery;
                Flush();
            }
            // The run lasts at least 1.2 s, even with nothing queued, which keeps the extra
            // callbacks running for that long.
            if (jobs.Count == 0 && merged.Count == 0 && age > 1.2f) Destroy(gameObject);
        }

        private void Blast(Vector3 at, bool aerial, float mul)
        {
            // Without an owner the job is still consumed, but nothing is emitted or dealt.
            if (!owner) return;
            float radius = Tuning.KatsuRadius.Value;
            Fx.Emit(ClayFx.Blast, at, radius, owner.corePosition, aerial ? 1f : 0f, null);
            foreach (HurtBox box in Combat.Around(owner, at, radius, true))
            {
                Vector3 point = Combat.Point(box, at);
                int previous;
                // The count is read before Next increments it, so previous == 0 marks this run's
                // first hit on that target.
                hits.TryGetValue(box.healthComponent, out previous);
                float proc;
                float scale = Next(box.healthComponent, out proc);
                Vector3 push = point - at;
                push.y = 0f;
                // The push is horizontal and points away from the blast. A target within about 0.1
                // units horizontally of the centre is pushed straight up instead.
                push = push.sqrMagnitude < 0.01f ? Vector3.up : push.normalized;
                // Adding half an up vector before normalizing gives an upward arc, which is then
                // scaled by the configured force and the same falloff as the damage.
                Vector3 force = (push + Vector3.up * 0.5f).normalized * Tuning.KatsuForce.Value * scale;
                Combat.Source = "Katsu";
                if (previous == 0)
                {
                    Combat.Deal(owner, box, point, Tuning.KatsuDamage.Value * mul * scale, proc, crit, force,
                        DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
                }
                else
                {
                    Merge merge;
                    if (!merged.TryGetValue(box.healthComponent, out merge))
                        merged[box.healthComponent] = merge = new Merge();
                    // Coefficients and forces add up, proc keeps its maximum, and the box and
                    // point come from the latest hit.
                    merge.box = box;
                    merge.coef += Tuning.KatsuDamage.Value * mul * scale;
                    merge.proc = Mathf.Max(merge.proc, proc);
                    merge.point = point;
                    merge.force += force;
                }
            }
        }

        private sealed class Job
        {
            public ClayCharge charge;
            public Vector3 at;
            public float time;
            public bool aerial;
            public ClayKind kind;
        }

        private sealed class Merge
        {
            public HurtBox box;
            public float coef;
            public float proc;
            public Vector3 point;
            public Vector3 force;
        }
    }

    // Armed-charge count shown beside the Katsu skill icon's stock text.
    public sealed class KatsuCounter : MonoBehaviour
    {
        private static float nextScan;
        /// <summary>
        /// The throttle time and the live list are static, shared by all counters.
        /// </summary>
        private static readonly List<KatsuCounter> live = new List<KatsuCounter>();

        public SkillIcon icon;
        private HGTextMeshProUGUI text;

        /// <summary>
        /// Must be called repeatedly; at most every 0.5 s of unscaled time it scans every HUD,
        /// including inactive children, and attaches one counter to each Katsu icon that lacks one.
        /// </summary>
        public static void Tick()
        {
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 0.5f;
            foreach (HUD hud in HUD.readOnlyInstanceList)
            {
                if (!hud) continue;
                foreach (SkillIcon skillIcon in hud.GetComponentsInChildren<SkillIcon>(true))
                {
                    if (skillIcon && skillIcon.targetSkill && skillIcon.targetSkill.skillDef == SkillSetup.Katsu
                        && !skillIcon.GetComponent<KatsuCounter>())
                        skillIcon.gameObject.AddComponent<KatsuCounter>().icon = skillIcon;
                }
            }
        }

        private void Start()
        {
            if (!icon || !icon.stockText) return;
            // Cloning the stock text as a sibling keeps its font and layout, and the label is then
            // moved left and up.
            GameObject copy = Instantiate(icon.stockText.gameObject, icon.stockText.transform.parent, false);
            copy.name = "DeidaraArmedCount";
            text = copy.GetComponent<HGTextMeshProUGUI>();
            RectTransform rect = copy.GetComponent<RectTransform>();
            if (rect) rect.anchoredPosition += new Vector2(-54f, 8f);
            if (text)
            {
                text.color = new Color(1f, 0.78f, 0.35f);
                text.fontSize = icon.stockText.fontSize * 1.75f;
                text.fontStyle = FontStyles.Bold;
                text.alignment = TextAlignmentOptions.Right;
            }
            // Only counters that built a label join the live list.
            live.Add(this);
        }

        private void OnDestroy()
        {
            live.Remove(this);
        }

        private void LateUpdate()
        {
            if (!icon || !text) return;
            GenericSkill skill = icon.targetSkill;
            CharacterBody body = skill ? skill.characterBody : null;
            // The icon's skill can change, so the label hides whenever the skill is no longer
            // Katsu.
            bool show = skill && skill.skillDef == SkillSetup.Katsu;
            text.gameObject.SetActive(show);
            if (!show) return;
            int armed = ClayOwner.ArmedCount(body);
            text.text = armed > 0 ? armed.ToString() : "0";
            // Gold shows when charges are armed and grey when there are none.
            text.color = armed > 0 ? new Color(1f, 0.78f, 0.35f) : new Color(0.6f, 0.6f, 0.6f);
        }
    }
}
