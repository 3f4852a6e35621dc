/*
 * Simulates a thrown clay charge on the server and draws it on every peer. Spawn, SpawnSnake or
 * SpawnAttached create a charge in the Moving state, or attach it at once. FixedUpdate then
 * advances it through StepBird, StepSnakeFall or StepSpider, each of which ends in AttachTo (stuck
 * to a body) or Place (resting in the world); Fizzle or Detonated destroy it. Every state change
 * calls Dirty, and OnSerialize then sends one fixed block of fields that OnDeserialize reads back
 * in the same order. LateUpdate builds the visual lazily and poses it from the synced state,
 * extrapolating moving charges on clients. The static All list is shared by every instance, so
 * each charge can count the others when it picks a target and when spiders keep apart.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeidaraMod
{
    /// <summary>
    /// A thrown clay charge. Movement, seeking and attachment are simulated on the
    /// server only and synced to clients; each client builds a purely cosmetic visual.
    /// </summary>
    public sealed class ClayCharge : NetworkBehaviour
    {
        /// <summary>
        /// Every enabled charge on this peer, kept by OnEnable and OnDisable. Seeking, spider
        /// spreading and separation all count other charges through this list, so a disabled charge
        /// drops out of those counts.
        /// </summary>
        public static readonly List<ClayCharge> All = new();

        /// <summary>
        /// Synced owner object. FixedUpdate fizzles the charge on the first tick that this no
        /// longer resolves to a live object.
        /// </summary>
        public GameObject ownerObj;
        public ClayKind kind;
        /// <summary>
        /// Selects the server branch in FixedUpdate and the visual branch in LateUpdate. Once it is
        /// Gone, FixedUpdate returns at once.
        /// </summary>
        public ClayState state;
        // index of the attached hurtbox in its group; -1 when not attached
        public short hurtIndex = -1;
        /// <summary>
        /// On clients this is rebuilt by Box() from victimObj and hurtIndex. OnDeserialize clears
        /// it on every state change so it cannot point at an earlier victim.
        /// </summary>
        private HurtBox attachBox;               // resolved locally, NOT synced
        public GameObject victimObj;
        /// <summary>
        /// Because the point is stored in hurtbox-local space, the charge follows the hurtbox as it
        /// animates. FixedUpdate and WorldPos convert it back to world space each time.
        /// </summary>
        public Vector3 local;                    // hit-box space
        public Vector3 pos;
        public Vector3 vel;
        /// <summary>
        /// Lifetime counts from this value. Place only sets it when it is not yet positive, so a
        /// charge that falls back from a dead victim keeps its original expiry. AttachTo always
        /// resets it.
        /// </summary>
        public float armedAt;
        private HurtBox target;
        private Vector3 lastValid;
        private Vector3 travelDir;
        private Vector3 aimPoint;
        /// <summary>
        /// Reset when a trap spider springs or a spider drops off a dead victim, so the unarmed
        /// settle timeout in FixedUpdate starts again.
        /// </summary>
        private float born;
        /// <summary>
        /// Horizontal distance covered while not falling. It is compared with the seek ranges to
        /// decide when a crawler or bird gives up and calls Place.
        /// </summary>
        private float travelled;
        /// <summary>
        /// Smoothed ground normal, used only to tilt the spider visual.
        /// </summary>
        private Vector3 gNrm = Vector3.up;
        private bool gNrmInit;
        private float nextSeek;
        private float nextTrapCheck;
        private bool hasAim;
        /// <summary>
        /// Set by the server while attached: true when the victim flies or no ground lies within
        /// about 3.8 m below. It is synced to clients.
        /// </summary>
        public bool Aerial;
        public float SpawnTime;
        private bool attInit;
        /// <summary>
        /// The attach blend starts from the transform position and rotation captured on the first
        /// attached LateUpdate; attT0 is when that blend began.
        /// </summary>
        private Vector3 attFrom;
        private float attT0;
        private Quaternion attRot;
        private Vector3 baseScale;
        /// <summary>
        /// Current spider scale multiplier; 0 means not yet initialised and is treated as 1.
        /// </summary>
        private float attScale;

        private Transform visual;
        private Animation anim;
        /// <summary>
        /// Base time for client extrapolation. On clients it is the Time.time of the last
        /// OnDeserialize; on the server it is the fixedTime of the last forced resync.
        /// </summary>
        private float syncT;
        private Vector3 shownPos;
        private bool shownInit;
        private Light tell;
        /// <summary>
        /// Random value in 0..6.28 picked in OnEnable, so the wobble, blink and gait of different
        /// charges fall out of step.
        /// </summary>
        private float phase;
        /// <summary>
        /// fallV is the spider's vertical speed (positive while a toss rises, capped at -50).
        /// fallFor counts seconds spent falling. lane is a random side offset in -1..1, with 0
        /// meaning not yet chosen.
        /// </summary>
        private float fallV, fallFor, lane;
        private Vector3 tossV;           // launch-arc velocity of a toss
        /// <summary>
        /// Set when a falling snake first hits the world. From then on FixedUpdate runs it through
        /// StepSpider as a crawler. It is not synced.
        /// </summary>
        private bool landed;
        private float nextTrail;

        // Snake body: a chain of sphere segments sharing one mesh.
        private static Mesh sphere;
        /// <summary>
        /// segs and segR are parallel arrays: segment 0 is the head and the last segment is the
        /// tail tip.
        /// </summary>
        private Transform[] segs;
        private float[] segR;
        private float snakePhase;
        private float gaitPh;
        private float gaitWeight;
        // Procedural leg gait for the spider rig.
        public static float GaitAmp = 34f;
        /// <summary>
        /// Peak leg lift in degrees, reached at the top of each step.
        /// </summary>
        public static float GaitLift = 40f;
        /// <summary>
        /// Metres travelled per gait cycle; StepGait uses speed / GaitStride as its cycle rate in
        /// Hz.
        /// </summary>
        public static float GaitStride = 0.9f;
        /// <summary>
        /// Cap on that cycle rate.
        /// </summary>
        public static float GaitMaxHz = 5f;
        private Transform[] legU;
        private float[] legSign;
        private Quaternion[] legBase;
        private Vector3[] legUp, legLift;
        private float[] legPhase;
        // Arc geometry for the toss
        public static float TossBase = 3.5f, TossPerRootM = 1.1f, TossMax = 12f, TossLead = 0.8f;
        /// <summary>
        /// SpiderGap is the separation radius between moving spiders. AirGap is the height above
        /// ground still treated as standing. AirToss is the upward speed that starts a toss.
        /// </summary>
        public static float SpiderGap = 1.1f, AirGap = 1f, AirToss = 3f;
        private Transform tellQ;
        private Renderer tellR;
        private MaterialPropertyBlock mpb;

        /// <summary>
        /// Looked up with GetComponent on every access, so callers that use it often store it
        /// first, as FixedUpdate does.
        /// </summary>
        public CharacterBody Owner => ownerObj ? ownerObj.GetComponent<CharacterBody>() : null;
        /// <summary>
        /// Placed charges count as armed as well as attached ones, so both are subject to the
        /// lifetime limit.
        /// </summary>
        public bool Armed => state == ClayState.Attached || state == ClayState.Placed;

        /// <summary>Server-side spawn. `aim` is where the crosshair was looking.</summary>
        public static ClayCharge Spawn(CharacterBody owner, ClayKind kind, Vector3 at, Vector3 dir,
                                       Vector3 aim, bool hasAim)
        {
            // Returns null on clients, without an owner or before the prefab exists, so every
            // caller must null-check the result.
            if (!NetworkServer.active || !owner || !Clay.Prefab) return null;
            // A near-zero direction falls back to forward, because LookRotation needs a non-zero
            // vector.
            var go = Object.Instantiate(Clay.Prefab, at, Quaternion.LookRotation(dir.sqrMagnitude > 1e-4f ? dir : Vector3.forward));
            var c = go.GetComponent<ClayCharge>();
            c.ownerObj = owner.gameObject;
            c.kind = kind;
            c.state = ClayState.Moving;
            c.pos = at;
            // Every kind other than Bird starts at spider speed; SpawnSnake overwrites this
            // velocity afterwards.
            c.vel = dir * (kind == ClayKind.Bird ? Tuning.C1BirdSpeed.Value : Tuning.C1SpiderSpeed.Value);
            c.travelDir = dir;
            c.aimPoint = aim;
            c.hasAim = hasAim;
            c.born = Time.fixedTime;
            // lastValid is the point a charge drops back to if it later loses its victim.
            c.lastValid = at;
            // A spider released in the air is tossed: it pops up and flies an arc.
            if (kind == ClayKind.Spider && !Grounded(at, AirGap + 0.2f))
            {
                // A positive fallV makes StepSpider first rise at AirToss m/s, then fall under its
                // 30 m/s² gravity.
                c.fallV = AirToss;
                c.tossV = TossVelocity(at, dir);
            }
            // Fields set before this line go out in the initial spawn message. Later changes need
            // Dirty.
            NetworkServer.Spawn(go);
            ClayOwner.Enforce(owner);
            return c;
        }

        /// <summary>Horizontal reach of a toss released h metres above the ground,
        /// capped at TossMax.</summary>
        public static float TossDistance(float h) => Mathf.Min(TossMax, TossBase + TossPerRootM * Mathf.Sqrt(Mathf.Max(0f, h)));

        /// <summary>
        /// Returns only the horizontal launch velocity. The vertical part comes from fallV, set to
        /// AirToss in Spawn.
        /// </summary>
        private static Vector3 TossVelocity(Vector3 at, Vector3 dir)
        {
            Vector3 flat = new Vector3(dir.x, 0, dir.z);
            // A straight up or down aim has no horizontal part, so no toss velocity is used and
            // the spider only drifts.
            if (flat.sqrMagnitude < 1e-4f) return Vector3.zero;
            flat.Normalize();
            // Drop height comes from the world below; where nothing is below assume 30m.

            float h;
            // h is the height above the ground below minus AirGap, floored at 0. If no world lies
            // within 1000 m, it is taken as 30.
            h = Physics.Raycast(at + Vector3.up * 0.2f, Vector3.down, out var rh, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? Mathf.Max(0, at.y - rh.point.y - AirGap) : 30f;
            // Time of flight of a gravity arc that launches upward and lands h
            // below release, with the fall speed capped at 50.
            float vt = AirToss;
            // The name holds a distance, not a time. With a 3.5 m/s launch and gravity 30, the
            // fall speed reaches 50 after a drop of (2500 - 12.25) / 60 ≈ 41.5 m.
            float tDown = (2500f - vt * vt) / 60f;    // drop at which the fall speed reaches the cap
            // Below that drop, t solves h = -vt*t + 15*t². Example: h = 10 gives (3.5 +
            // sqrt(612.25)) / 30 ≈ 0.94 s. Deeper drops add the rest of the drop at the 50 m/s cap
            // to the (3.5 + 50) / 30 ≈ 1.78 s it takes to reach that cap.
            float t = h <= tDown
                ? (vt + Mathf.Sqrt(vt * vt + 60f * h)) / 30f
                : (vt + 50f) / 30f + (h - tDown) / 50f;
            // Example: h = 10 gives a reach of 3.5 + 1.1 * 3.16 ≈ 6.98 m, and 6.18 m after
            // TossLead. Divided by 0.94 s, that is about 6.6 m/s. The 0.2 s floor keeps the
            // divisor positive.
            float d = Mathf.Max(0f, TossDistance(h) - TossLead);
            return flat * (d / Mathf.Max(0.2f, t));
        }

        /// <summary>Snake is released along the aim, falls, and attaches to whatever
        /// body it lands on, or crawls on from where it lands.</summary>
        public static ClayCharge SpawnSnake(CharacterBody owner, Vector3 at, Vector3 v0)
        {
            // The spawn point also serves as the unused aim point. A near-zero v0 orients the
            // snake straight down.
            var c = Spawn(owner, ClayKind.Snake, at, v0.sqrMagnitude > 0.001f ? v0.normalized : Vector3.down, at, false);
            if (!c) return null;
            c.vel = v0;
            var flat = new Vector3(v0.x, 0, v0.z);
            // This horizontal heading is what the snake crawls along after landing. A
            // near-vertical throw falls back to the owner's facing.
            c.travelDir = flat.sqrMagnitude > 0.01f ? flat.normalized : owner.transform.forward;
            // vel was changed after NetworkServer.Spawn in Spawn, so it must be marked dirty to
            // reach clients.
            c.Dirty();
            return c;
        }

        /// <summary>
        /// A single dirty bit is used; whenever it is set, OnSerialize writes the whole field
        /// block.
        /// </summary>
        private void Dirty() => SetDirtyBit(1u);

        /// <summary>A throw touched a body or the world directly: attached at once.</summary>
        public static ClayCharge SpawnAttached(CharacterBody owner, ClayKind kind, HurtBox h, Vector3 worldPoint)
        {
            // If h is null, the charge is left Moving from worldPoint and simulates like a fresh
            // throw.
            var c = Spawn(owner, kind, worldPoint, Vector3.up, worldPoint, false);
            if (c && h) c.AttachTo(h, worldPoint);
            return c;
        }

        private void AttachTo(HurtBox h, Vector3 p)
        {
            // A hurtbox without a body cannot be followed, so the charge is placed at the point
            // instead.
            var v = h.healthComponent ? h.healthComponent.body : null;
            if (!v) { Place(p); return; }
            // Spread spiders around the body instead of stacking them on one spot.
            // ClosestPoint needs a primitive or convex collider; on any other the hit point stays.
            if (kind == ClayKind.Spider && h.collider && !(h.collider is MeshCollider mc && !mc.convex))
            {
                // Counts other spiders already attached to the same victim. Their number decides
                // where this one settles.
                int stack = 0;
                foreach (var o in All)
                    if (o != this && o.kind == kind && o.state == ClayState.Attached && o.victimObj == v.gameObject) stack++;
                var b = h.collider.bounds;
                var rel = p - b.center; rel.y = 0;
                // Each earlier spider turns the hit azimuth by 2.39996 rad (about 137.5°), so
                // spiders spread around the body. Example: the first keeps the hit direction, the
                // second sits 137.5° round and the third 275° round.
                float a = (rel.sqrMagnitude > 1e-4f ? Mathf.Atan2(rel.z, rel.x) : 0f) + stack * 2.39996f;
                // The height cycles by stack: 0.15, 0.55, then -0.2 times the half-height, and
                // repeats from the fourth spider.
                float hy = (stack % 3 == 0 ? 0.15f : stack % 3 == 1 ? 0.55f : -0.2f) * b.extents.y;
                // aim well outside the bounds and take the closest point on the collider
                Vector3 outside = b.center + new Vector3(Mathf.Cos(a) * b.extents.x, hy, Mathf.Sin(a) * b.extents.z) * 2.5f;
                p = h.collider.ClosestPoint(outside);
            }
            // Clears the toss so it does not carry over if the charge later drops back to Moving.
            tossV = Vector3.zero;
            attachBox = h;
            victimObj = v.gameObject;
            // The index is synced so clients can find the same hurtbox in the victim's
            // HurtBoxGroup.
            hurtIndex = h.indexInGroup;
            local = h.transform.InverseTransformPoint(p);
            pos = lastValid = p;
            state = ClayState.Attached;
            // Each attach restarts the lifetime, including a re-attach after a trap spider
            // springs.
            armedAt = Time.fixedTime;
            Dirty();
            if (kind == ClayKind.Snake)
            {
                var o = Owner;
                // The snake bites once, at the moment it attaches; later ticks only follow the
                // hurtbox.
                if (o) { Combat.Source = "Snake.bite"; Combat.Deal(o, h, p, Tuning.ShotDamage.Value, 0.5f, o.RollCrit(), Vector3.zero); }
            }
            if (Tuning.Verbose.Value) Plugin.Log.LogInfo($"DEIDARA_CLAY attach {kind} -> {v.name}");
        }

        private void Place(Vector3 p)
        {
            tossV = Vector3.zero;
            pos = p; vel = Vector3.zero;
            victimObj = null; hurtIndex = -1; attachBox = null;
            state = ClayState.Placed;
            // An earlier arm time is kept, so re-placing never extends the lifetime.
            if (armedAt <= 0f) armedAt = Time.fixedTime;
            Dirty();
        }

        public void Fizzle()
        {
            // The Gone check makes repeated calls harmless: only the first destroys the object and
            // emits the effect.
            if (!NetworkServer.active || state == ClayState.Gone) return;
            state = ClayState.Gone;
            // state is already Gone here, so WorldPos returns pos. For an attached charge that is
            // the hurtbox point tracked on the last tick.
            Fx.Emit(ClayFx.Crumble, WorldPos(), 1f, Vector3.zero, (byte)kind);
            NetworkServer.Destroy(gameObject);
        }

        /// <summary>Removes the charge after a detonation, without the crumble effect.</summary>
        public void Detonated()
        {
            if (!NetworkServer.active) return;
            // Marking it Gone makes any FixedUpdate that runs before the destroy takes effect
            // return at once.
            state = ClayState.Gone;
            NetworkServer.Destroy(gameObject);
        }

        /// <summary>World position of the charge. Attached charges live in the
        /// victim's hitbox-local space, so anything that needs a world point must
        /// go through here rather than reading `pos`.</summary>
        public Vector3 WorldPos()
        {
            // On a client whose hurtbox cannot be resolved yet, this falls back to the last synced
            // pos.
            if (state == ClayState.Attached && Box()) return Box().transform.TransformPoint(local);
            return pos;
        }

        public CharacterBody Victim => victimObj ? victimObj.GetComponent<CharacterBody>() : null;

        /// <summary>
        /// Resolves the hurtbox lazily from the victim's HurtBoxGroup by index and caches it.
        /// Returns null while any link in that chain is missing or the index is out of range.
        /// </summary>
        private HurtBox Box()
        {
            if (attachBox) return attachBox;
            var v = Victim;
            if (!v || hurtIndex < 0 || !v.modelLocator || !v.modelLocator.modelTransform) return null;
            var group = v.modelLocator.modelTransform.GetComponent<HurtBoxGroup>();
            if (group && hurtIndex < group.hurtBoxes.Length) attachBox = group.hurtBoxes[hurtIndex];
            return attachBox;
        }

        /// <summary>
        /// Registration happens here, so All lists only enabled charges.
        /// </summary>
        private void OnEnable() { All.Add(this); SpawnTime = Time.time; phase = Random.value * 6.28f; }
        private void OnDisable() => All.Remove(this);

        private void FixedUpdate()
        {
            // Clients never simulate. They only receive state and render it in LateUpdate.
            if (!NetworkServer.active || state == ClayState.Gone) return;
            var owner = Owner;
            if (!owner) { Fizzle(); return; }

            float now = Time.fixedTime;
            // Armed charges expire a fixed time after arming; charges still moving
            // settle where they are after a while.
            if (Armed && now - armedAt > Tuning.C1Lifetime.Value) { Fizzle(); return; }
            // An unarmed charge settles where it is after 8 s (10 s for a snake). One that is
            // falling (fallV ≤ -0.5) keeps falling until 30 s. Place arms it, so the lifetime
            // check above applies from then on.
            if (!Armed && now - born > (kind == ClayKind.Snake ? 10f : 8f)) { if (fallV > -0.5f || now - born > 30f) Place(pos); }

            switch (state)
            {
                case ClayState.Moving:
                    // A landed snake and any other crawling kind go through StepSpider. Inside it,
                    // only ClayKind.Snake gets snake behaviour.
                    if (kind == ClayKind.Bird) StepBird(owner, Time.fixedDeltaTime);
                    else if (kind == ClayKind.Snake && !landed) StepSnakeFall(owner, Time.fixedDeltaTime);
                    else StepSpider(owner, Time.fixedDeltaTime);
                    break;
                case ClayState.Attached:
                    var box = Box();
                    var vb = Victim;
                    // If the victim or hurtbox is lost or dead, the charge is placed at its last
                    // point. A spider with no ground within 0.6 m below goes back to Moving, with
                    // a fresh timeout, so it falls and seeks again.
                    if (!box || !vb || !vb.healthComponent || !vb.healthComponent.alive) { Place(lastValid); if (kind == ClayKind.Spider && !Grounded(lastValid, 0.8f)) { state = ClayState.Moving; target = null; travelled = 0f; born = now; fallV = 0; Dirty(); } break; }
                    // Tracking the point every tick keeps the fallback position current as the
                    // victim moves.
                    lastValid = box.transform.TransformPoint(local);
                    pos = lastValid;
                    Aerial = vb.isFlying || !Grounded(lastValid, 4f);
                    break;
                case ClayState.Placed:
                    // A placed spider springs at anything that comes close, sampled every 0.3s.
                    if (kind == ClayKind.Spider && now >= nextTrapCheck)
                    {
                        nextTrapCheck = now + 0.3f;
                        // Samples a 3.5 m radius centred 0.5 m up and springs at the first result.
                        // armedAt is left as it was; a new attach resets it.
                        var near = Combat.Around(owner, pos + Vector3.up * 0.5f, 3.5f, true);
                        if (near.Count > 0) { target = near[0]; state = ClayState.Moving; born = now; travelled = 0f; Dirty(); }
                    }
                    break;
            }

            // Moving charges resync at most every 0.1 s so clients can extrapolate. Other states
            // only sync when Dirty is called on a change.
            if (state == ClayState.Moving && now - syncT > 0.1f) { syncT = now; Dirty(); }
        }

        /// <summary>
        /// The ray starts 0.2 m above p, so Grounded(p, d) finds ground within d - 0.2 m below p.
        /// </summary>
        private static bool Grounded(Vector3 p, float d) =>
            Physics.Raycast(p + Vector3.up * 0.2f, Vector3.down, d, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

        private void StepSpider(CharacterBody owner, float dt)
        {
            float now = Time.fixedTime;
            bool snake = kind == ClayKind.Snake;
            // A lost target is replaced at most every 0.25 s. A crawling snake only seeks bodies
            // that walk.
            if (!target || !target.healthComponent || !target.healthComponent.alive)
                if (now >= nextSeek) { nextSeek = now + 0.25f; target = snake ? SeekGround(owner, pos) : Seek(owner); }

            // The flat heading is kept as the direction when there is no target.
            var dir = travelDir; dir.y = 0;
            if (snake)
            {
                // a crawling snake bites whatever its head touches
                foreach (var h in Combat.Around(owner, pos + Vector3.up * 0.4f, 0.9f))
                { AttachTo(h, Combat.Point(h, pos)); return; }
            }
            if (target)
            {
                Vector3 tp = Combat.Point(target, pos);
                var delta = tp - pos;
                float horiz = new Vector2(delta.x, delta.z).magnitude;
                var tBody = target.healthComponent ? target.healthComponent.body : null;
                float targetR = tBody ? Mathf.Clamp(tBody.radius, 0.3f, 3f) : 0.5f;
                // A charge attaches within 1.1 m (snake) or 0.8 m in 3D. A spider that is not
                // falling also attaches when it is within body radius + 0.6 m horizontally and the
                // target point lies from 1 m below to 3 m above. Example: radius 1, 1.5 m away and
                // 2 m below the target point attaches.
                if (delta.magnitude < (snake ? 1.1f : 0.8f) || (!snake && fallV > -0.5f && horiz < targetR + 0.6f && delta.y > -1f && delta.y < 3f)) { AttachTo(target, tp); return; }
                delta.y = 0;
                if (!snake && delta.sqrMagnitude > 0.01f)
                {
                    // Offset the approach to one side, shrinking as it closes in,
                    // so several spiders spread around the target.
                    if (lane == 0f) lane = Random.Range(-1f, 1f);
                    var left = Vector3.Cross(Vector3.up, delta.normalized);
                    // The side offset is clamp(0.3 * horiz - 0.25 * radius, 0, 2.4) times lane.
                    // Example: 10 m out from a radius-1 body gives the full 2.4 m, while 2 m out
                    // gives 0.35 m.
                    delta += left * lane * Mathf.Clamp(horiz * 0.3f - targetR * 0.25f, 0f, 2.4f);
                }
                if (delta.sqrMagnitude > 0.01f) dir = delta.normalized;
            }
            // Nothing to home on: keep crawling along the heading, and settle once
            // the seek range is used up.
            else if (fallV > -0.5f && travelled > (snake ? 3f : Tuning.C1SpiderSeek.Value * 0.75f)) { Place(pos); return; }
            // A crawling snake settles after 1.6 times its seek range even while it still has a
            // target.
            if (snake && travelled > Tuning.SnakeSeek.Value * 1.6f) { Place(pos); return; }

            // Spiders of the same owner repel one another so they don't pile up.
            if (!snake)
            {
                Vector3 sep = Vector3.zero;
                foreach (var o in All)
                {
                    if (o == this) continue;
                    // Only moving spiders of the same owner push each other; attached and placed
                    // ones are ignored.
                    if (o.kind != ClayKind.Spider || o.state != ClayState.Moving || o.ownerObj != ownerObj) continue;
                    var off = pos - o.pos;
                    off.y = 0;
                    float m = off.magnitude;
                    // The push falls linearly from 1 at contact to 0 at SpiderGap. Example: a
                    // neighbour 0.55 m away adds 0.5. Spiders at the same spot get a random push
                    // so they can separate.
                    if (m < SpiderGap && m > 1e-3f) sep += (off / m) * (1f - m / SpiderGap);
                    else if (m <= 1e-3f) sep += Random.insideUnitSphere;
                }
                sep.y = 0;
                // The push is added to the unit heading with weight 2.2, so one neighbour at half
                // the gap adds 1.1 sideways and can outweigh the heading.
                if (sep.sqrMagnitude > 1e-4f) { dir.y = 0; dir = dir.normalized + sep * 2.2f; }
            }
            if (dir.sqrMagnitude < 1e-4f) dir = Vector3.forward;
            dir.Normalize();

            float speed = kind == ClayKind.Snake ? Tuning.SnakeSpeed.Value : Tuning.C1SpiderSpeed.Value;
            var next = pos + dir * speed * dt;

            // Follow the ground under the next step; with nothing close below, fall.
            bool fall = false;
            // The ray starts 1.5 m above the next step and is 6 m long, so it finds ground from
            // 1.5 m above down to 4.5 m below that step.
            bool ground = Physics.Raycast(next + Vector3.up * 1.5f, Vector3.down, out var gh, 6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            bool pursuing = false;
            if (!snake && target)
            {
                var tp = Combat.Point(target, pos);
                var tb = target.healthComponent ? target.healthComponent.body : null;
                float tr = tb ? Mathf.Clamp(tb.radius, 0.3f, 3f) : 0.5f;
                // Pursuit applies within target radius + 2.5 m horizontally, when the target point
                // is no more than 1 m below and the spider is not falling faster than 6 m/s.
                pursuing = new Vector2(tp.x - pos.x, tp.z - pos.z).magnitude < tr + 2.5f && tp.y > pos.y - 1f && fallV > -6f;
            }
            if (pursuing)
            {
                // close to the target: never fall, just hug the ground if it is near
                fallV = 0f;
                fallFor = 0f;
                // The heading is horizontal, so without close ground the spider keeps its height
                // instead of dropping.
                if (ground && pos.y - gh.point.y <= AirGap)
                    next.y = Mathf.Lerp(pos.y, gh.point.y + 0.05f, 0.6f);
            }
            else if (ground && (pos.y - gh.point.y <= AirGap || (fallV < -6f && pos.y - gh.point.y <= 0.6f)))
            {
                next.y = Mathf.Lerp(pos.y, gh.point.y + 0.05f, fallV < -6f ? 1f : 0.6f);
                if (tossV != Vector3.zero && Tuning.Verbose.Value)
                    Plugin.Log.LogInfo("DEIDARA_CLAY toss landed at " + pos.ToString("F2") + " t=" + (Time.fixedTime - born).ToString("F2"));
                fallV = 0f;
                fallFor = 0f;
                tossV = Vector3.zero;
            }
            else
            {
                fall = true;
                // Gravity is 30 m/s² with a -50 m/s cap, the same figures TossVelocity assumes
                // when it predicts the arc.
                fallV = Mathf.Max(fallV - 30f * dt, -50f);
                fallFor += dt;
                // After 1.5 s of falling, a 1000 m ray from the spider checks whether there is any
                // world below at all.
                if (fallFor > 1.5f && !Physics.Raycast(pos, Vector3.down, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                { Fizzle(); return; }          // genuinely nothing below
                // A tossed spider keeps its arc velocity; otherwise it drifts along its heading.
                Vector3 vt = tossV.sqrMagnitude > 1e-4f
                    ? tossV + (target ? dir * Tuning.C1SpiderAirDrift.Value : Vector3.zero)
                    : dir * Tuning.C1SpiderAirDrift.Value;
                // The toss velocity alone is used only while it is non-zero; a spider with a
                // target adds its air drift toward it.
                next = pos + vt * dt + Vector3.up * (fallV * dt);
                // The sweep starts 0.3 m up. If it hits world, the fall stops on the surface and
                // the toss is cleared.
                if (Physics.Linecast(pos + Vector3.up * 0.3f, next, out var hit, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                { next = hit.point + Vector3.up * 0.05f; fallV = 0; fall = false; tossV = Vector3.zero; }
            }
            if (target && !fall)
            {
                // climb toward a target that is above and close by
                var tpc = Combat.Point(target, pos);
                // The climb applies when the target is more than 1.2 m above and within 2.5 m
                // horizontally. The spider then moves straight at it at 1.2 times its speed,
                // ignoring the ground.
                if (tpc.y > pos.y + 1.2f && new Vector2(tpc.x - pos.x, tpc.z - pos.z).magnitude < 2.5f)
                    next = Vector3.MoveTowards(pos, tpc, speed * 1.2f * dt);
            }
            // Velocity comes from the actual displacement, so clients extrapolate the motion that
            // really happened.
            vel = (next - pos) / dt;
            if (!fall) travelled += (next - pos).magnitude;   // falls don't count as seek progress
            pos = next;
            transform.position = pos;
        }

        /// <summary>Snake in the air: falls under gravity, steers toward a body near
        /// its predicted landing, and bites or lands on contact.</summary>
        private void StepSnakeFall(CharacterBody owner, float dt)
        {
            float now = Time.fixedTime;
            if (!target || !target.healthComponent || !target.healthComponent.alive)
                if (now >= nextSeek) { nextSeek = now + 0.2f; target = SeekFall(owner, PredictLanding()); }

            // The snake uses gravity 26 with a -45 m/s cap, unlike the spider's 30 and -50.
            vel.y = Mathf.Max(vel.y - 26f * dt, -45f);
            if (target)
            {
                var cp = Combat.Point(target, pos);
                var delt = cp - pos;
                // fallTime estimates the time to fall to the target's height, clamped to 0.15..3 s.
                // Example: 9 m above at −12 m/s gives 0.75 s, so a 6 m horizontal gap asks for 8
                // m/s.
                float fallTime = Mathf.Clamp((pos.y - cp.y) / Mathf.Max(6f, -vel.y), 0.15f, 3f);
                var hv = new Vector3(delt.x, 0, delt.z) / fallTime;
                // Horizontal speed is capped at 30 m/s and changes by at most 34 m/s², so steering
                // bends the path gradually.
                if (hv.magnitude > 30f) hv *= 30f / hv.magnitude;
                var hv2 = Vector3.MoveTowards(new Vector3(vel.x, 0, vel.z), hv, 34f * dt);
                vel.x = hv2.x; vel.z = hv2.z;
            }

            var move = vel * dt;
            float mlen = move.magnitude;
            var mdir = mlen > 1e-4f ? move / mlen : Vector3.down;
            // A body sweep with radius 0.5 reaching 0.3 m past this tick's move. Trigger hurtboxes
            // count, and only the first hit is tested with Combat.Target.
            if (Physics.SphereCast(pos, 0.5f, mdir, out var shc, mlen + 0.3f,
                                   LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var h = shc.collider.GetComponent<HurtBox>();
                if (Combat.Target(h, owner)) { AttachTo(h, shc.point); return; }
            }
            // The world sweep runs after the body sweep, so a body standing on the landing spot is
            // bitten rather than landed on.
            if (Physics.SphereCast(pos, 0.25f, mdir, out var shw, mlen + 0.2f,
                                   LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // Landed: snap to the surface and crawl on along the horizontal heading.
                pos = shw.point + Vector3.up * 0.05f;
                landed = true;
                var flat = new Vector3(vel.x, 0, vel.z);
                travelDir = flat.sqrMagnitude > 1e-2f ? flat.normalized : travelDir;
                // Keeps 30% of the horizontal speed. travelled is reset so the crawl seek range
                // counts from the landing point.
                vel = flat * 0.3f;
                travelled = 0f;
                transform.position = pos;
                Dirty();
                Fx.Emit(ClayFx.Crumble, pos, 1f, Vector3.zero, (byte)kind);
                return;
            }
            pos += move;
            transform.position = pos;
        }

        /// <summary>Simulates the fall ahead to estimate where it will land.</summary>
        private Vector3 PredictLanding()
        {
            var s = pos; var v = vel;
            // Steps 40 × 0.05 s = 2 s ahead under the same gravity 26, without the speed cap. If
            // nothing is hit, the ground below the end point is returned.
            for (int i = 0; i < 40; i++)
            {
                v.y -= 26f * 0.05f;
                var n = s + v * 0.05f;
                if (Physics.Linecast(s, n, out var h, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    return h.point;
                s = n;
            }
            return Combat.Ground(s, 80f);
        }

        /// <summary>Best landing match: not far above the snake, close to its path to
        /// the landing point, least crowded by other charges.</summary>
        private HurtBox SeekFall(CharacterBody owner, Vector3 landing)
        {
            HurtBox best = null;
            float bestScore = float.MaxValue;
            // Candidates lie within the seek range of the segment from the snake to its landing
            // point.
            var c = pos; var seg = landing - c;
            float len = seg.magnitude;
            var mid = c + seg * 0.5f;
            var dir = len > 0.01f ? seg / len : Vector3.down;
            // distance to the path [c..landing], not to its midpoint
            foreach (var h in Combat.Around(owner, mid, len * 0.5f + Tuning.SnakeSeek.Value))
            {
                var p = Combat.Point(h, c);
                // Bodies more than 2 m above the snake are skipped, since it can only fall.
                if (p.y > c.y + 2f) continue;
                float along = Mathf.Clamp(Vector3.Dot(p - c, dir), 0f, len);
                // Example: landing 10 m straight ahead and a body 4 m along, 2 m off the path,
                // give along = 4 and miss = 2. Points beyond either end measure to that end.
                float miss = (c + dir * along - p).magnitude;
                if (miss > Tuning.SnakeSeek.Value) continue;
                int crowd = 0;
                foreach (var o in All)
                {
                    if (o == this || !o.target) continue;
                    if (o.target.healthComponent == h.healthComponent && o.state == ClayState.Moving) crowd++;
                }
                var body = h.healthComponent ? h.healthComponent.body : null;
                float bodyRadius = body ? Mathf.Clamp(body.radius, 0.5f, 6f) : 1f;
                // a crowd raises the cost of piling on, less so on large bodies
                float score = miss + crowd * 6f / bodyRadius;
                if (score < bestScore) { bestScore = score; best = h; }
            }
            return best;
        }

        /// <summary>Crawler seek: only non-flying bodies within range, by distance
        /// along the ground. Others already on it add to the cost.</summary>
        private HurtBox SeekGround(CharacterBody owner, Vector3 around)
        {
            HurtBox best = null;
            float bestScore = float.MaxValue;
            foreach (var h in Combat.Around(owner, around + Vector3.up, Tuning.SnakeSeek.Value))
            {
                var body = h.healthComponent ? h.healthComponent.body : null;
                if (!body || body.isFlying) continue;
                // Distance is measured horizontally only. Each other moving charge aimed at the
                // body adds 7.
                var d = Combat.Point(h, around) - around; d.y = 0;
                float ground = d.magnitude;
                int crowd = 0;
                foreach (var o in All) if (o != this && o.target && o.target.healthComponent == h.healthComponent && o.state == ClayState.Moving) crowd++;
                float score = ground + crowd * 7f;
                if (score < bestScore) { bestScore = score; best = h; }
            }
            return best;
        }

        private void StepBird(CharacterBody owner, float dt)
        {
            float now = Time.fixedTime;
            if (!target || !target.healthComponent || !target.healthComponent.alive)
                if (now >= nextSeek) { nextSeek = now + 0.2f; target = SeekBird(owner); }

            // Chase point: a live body wins; otherwise where the shot was aimed,
            // or straight ahead without an aim point.
            var tp = target ? Combat.Point(target, pos)
                            : hasAim ? aimPoint : pos + travelDir * 30f;
            var delta = tp - pos;

            float speed = Tuning.C1BirdSpeed.Value;
            var headDir = vel.sqrMagnitude > 0.01f ? vel.normalized : travelDir;
            // The heading turns at up to 9 rad/s with a target and 5 without. A maxMagnitudeDelta
            // of 0 keeps it a unit vector.
            headDir = Vector3.RotateTowards(headDir, delta.normalized, (target ? 9f : 5f) * dt, 0f);
            var move = headDir * speed * dt;

            // sweep the head path for bodies
            if (Physics.SphereCast(pos, 0.45f, headDir, out var c, move.magnitude + 0.3f,
                                   LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var h = c.collider.GetComponent<HurtBox>();
                if (Combat.Target(h, owner)) { AttachTo(h, c.point); return; }
            }
            if (target && delta.magnitude < 1.0f) { AttachTo(target, tp); return; }
            // world sweep: stick to the surface it hits
            if (Physics.SphereCast(pos, 0.2f, headDir, out var wc, move.magnitude + 0.2f,
                                   LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            { Place(wc.point + wc.normal * 0.12f); return; }
            // no body and the aim point is reached: settle there
            if (!target && hasAim && delta.magnitude < speed * dt * 1.5f) { Place(tp); return; }

            vel = headDir * speed;
            pos += move;
            transform.position = pos;
            travelled += move.magnitude;
            // A bird that has flown 160 m without hitting anything settles in mid-air.
            if (travelled > 160f) Place(pos);
        }

        private HurtBox Seek(CharacterBody owner)
        {
            HurtBox best = null;
            float bestScore = float.MaxValue;
            foreach (var h in Combat.Around(owner, pos + Vector3.up, Tuning.C1SpiderSeek.Value))
            {
                var p = Combat.Point(h, pos);
                var d = p - pos; d.y = 0;
                float m = d.magnitude;
                // Bodies more than 6 m above or below are ignored.
                if (Mathf.Abs(p.y - pos.y) > 6f) continue;
                // ang is the cosine between the flat direction to the body and the flat heading.
                // Bodies within 0.5 m count as straight ahead.
                float ang = m > 0.5f ? Vector3.Dot(d / m, new Vector3(travelDir.x, 0, travelDir.z).normalized) : 1f;
                if (ang < -0.2f && m > 5f) continue;          // don't U-turn back over the launcher
                int crowd = 0;
                foreach (var o in All)
                    if (o != this && o.target && o.target.healthComponent == h.healthComponent && o.state == ClayState.Moving) crowd++;
                // spread, don't pile: crowded targets lose score
                float score = m * (1.6f - ang * 0.6f) + crowd * 9f;
                if (score < bestScore) { bestScore = score; best = h; }
            }
            return best;
        }

        /// <summary>Birds home on the body closest to the line from here to the aim
        /// point, or fly the aim line without one.</summary>
        private HurtBox SeekBird(CharacterBody owner)
        {
            // Without an aim there is nothing to compare against, so the bird keeps flying
            // straight.
            if (!hasAim) return null;
            HurtBox best = null;
            float bestScore = float.MaxValue;
            var c = pos; var end = aimPoint; var seg = end - c;
            float len = seg.magnitude;
            if (len < 0.5f) return null;
            var dir = seg / len;
            // The search circle covers the aim segment plus 7 m. Bodies more than 7 m off the
            // segment are dropped below.
            foreach (var h in Combat.Around(owner, (c + end) * 0.5f, len * 0.5f + 7f))
            {
                var p = Combat.Point(h, aimPoint);
                float along = Mathf.Clamp(Vector3.Dot(p - c, dir), 0f, len);
                float miss = (c + dir * along - p).magnitude;
                if (miss > 7f) continue;
                int crowd = 0;
                foreach (var o in All)
                    if (o != this && o.target && o.target.healthComponent == h.healthComponent && o.state == ClayState.Moving) crowd++;
                // aim-line miss dominates; residual distance still prefers the nearer of two
                // bodies on the same line; overlap spills onto the runner-up instead of stacking
                float score = miss + (len - along) * 0.05f + crowd * 4f;
                if (score < bestScore) { bestScore = score; best = h; }
            }
            return best;
        }

        public override bool OnSerialize(NetworkWriter w, bool initial)
        {
            // A leading 0 tells the reader nothing follows, and false reports no change. Initial
            // sends always write the full block.
            if (!initial && syncVarDirtyBits == 0) { w.WritePackedUInt32(0); return false; }
            w.WritePackedUInt32(1);
            // The write order here must match the read order in OnDeserialize field for field.
            w.Write(ownerObj); w.Write((byte)kind); w.Write((byte)state);
            w.Write(victimObj); w.Write(hurtIndex);
            w.Write(local); w.Write(pos); w.Write(vel);
            w.Write(Aerial);
            return true;
        }

        public override void OnDeserialize(NetworkReader r, bool initial)
        {
            // A 0 header leaves every field as it is.
            if (r.ReadPackedUInt32() == 0) return;
            ownerObj = r.ReadGameObject(); kind = (ClayKind)r.ReadByte();
            var st = (ClayState)r.ReadByte();
            victimObj = r.ReadGameObject(); hurtIndex = r.ReadInt16();
            local = r.ReadVector3(); pos = r.ReadVector3(); vel = r.ReadVector3();
            Aerial = r.ReadBoolean();
            // On a state change the cached hurtbox is dropped, because it may belong to an earlier
            // victim. Entering an armed state stamps armedAt with local time.
            if (st != state) { attachBox = null; if (st == ClayState.Attached || st == ClayState.Placed) armedAt = Time.fixedTime; }
            state = st;
            // Time.time of arrival is the base LateUpdate extrapolates from.
            syncT = Time.time;
        }

        /// <summary>
        /// If the rig cannot be built yet, LateUpdate retries every frame until it succeeds.
        /// </summary>
        private void Start() { if (!visual) BuildVisual(); }

        /// <summary>Builds the cosmetic visual: a creature rig for spider, bird and
        /// beetle, a segment chain for the snake, plus the blinking tell quad.</summary>
        private void BuildVisual()
        {
            // Beetle uses the "Spider2" rig. The scale is chosen per kind alongside the rig.
            string source = kind == ClayKind.Bird ? "Bird" : kind == ClayKind.Beetle ? "Spider2" : kind == ClayKind.Snake ? "Snake" : "Spider";
            float scale = kind == ClayKind.Bird ? 2.3f : kind == ClayKind.Beetle ? 2.6f : kind == ClayKind.Snake ? 1.5f : 3.2f;
            if (kind == ClayKind.Snake)
            {
                var root = new GameObject("DeidaraClaySnake");
                root.transform.SetParent(transform, false);
                visual = root.transform;
                BuildSnake(root);
                // The snake gets the same tell quad as the other kinds but no rig or Animation.
                var snakeQuad = Fx.Quad(transform, ClayFx.TellMat, "DeidaraClayTell");
                snakeQuad.transform.localScale = Vector3.one * 0.45f;
                tellQ = snakeQuad.transform; tellR = snakeQuad.GetComponent<Renderer>();
                return;
            }
            var rig = Rigs.Creature(source, transform, scale);
            // Without a rig there is no visual, so LateUpdate returns early and retries next
            // frame.
            if (!rig) return;
            anim = rig.GetComponent<Animation>();
            visual = rig.transform;
            baseScale = visual.localScale;
            if (kind == ClayKind.Spider)
            {
                BuildGait(rig);   // stops the baked clip + finds the leg bones
            }
            else if (anim && anim.GetClipCount() > 0)
            {
                // Only the first clip is played, looping; the loop breaks after it.
                foreach (AnimationState s in anim) { s.wrapMode = WrapMode.Loop; s.speed = kind == ClayKind.Bird ? 1.6f : 2.2f; anim.Play(s.name); break; }
            }
            var quad = Fx.Quad(transform, ClayFx.TellMat, "DeidaraClayTell");
            quad.transform.localScale = Vector3.one * 0.45f;
            tellQ = quad.transform; tellR = quad.GetComponent<Renderer>();
        }

        private static Mesh Sphere()
        {
            // Unity's built-in unit sphere mesh, shared by every snake segment.
            if (!sphere)
            {
                // The primitive object exists only to obtain its mesh. The mesh is kept in the
                // static field and the object is destroyed.
                var o = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                sphere = o.GetComponent<MeshFilter>().sharedMesh;
                Object.Destroy(o);
            }
            return sphere;
        }

        private void BuildSnake(GameObject root)
        {
            const int n = 20;
            segs = new Transform[n];
            segR = new float[n];
            for (int i = 0; i < n; i++)
            {
                var g = new GameObject("DeidaraSnakeSeg");
                g.transform.SetParent(root.transform, false);
                var mf = g.AddComponent<MeshFilter>(); mf.sharedMesh = Sphere();
                var mr = g.AddComponent<MeshRenderer>();
                mr.sharedMaterial = i == 0 ? Rigs.ClayWarm : Rigs.Clay;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                segs[i] = g.transform;
                // the head is largest, the body tapers toward the tail
                segR[i] = i == 0 ? 0.27f : Mathf.Lerp(0.22f, 0.06f, Mathf.Pow((i - 1f) / 18f, 1.3f));
            }
            snakePhase = Random.value * 6.28f;
        }

        /// <summary>Lays out the snake segments: coiled around the attached hull,
        /// curled up when placed, or trailing the head with a sideways wriggle.</summary>
        private void PlaceSnake(Vector3 head, Quaternion rot)
        {
            if (segs == null) return;
            var cam = Fx.Cam();
            // grow slightly with camera distance so it stays readable
            float zoom = cam ? Mathf.Clamp(Vector3.Distance(cam.transform.position, head) / 16f, 1f, 1.7f) : 1f;
            int n = segs.Length;
            float t = Time.time;
            // Velocity sets the facing only while moving faster than 0.5 m/s; otherwise the
            // transform's forward is used.
            Vector3 f = vel.sqrMagnitude > 0.25f && state == ClayState.Moving
                ? vel.normalized : rot * Vector3.forward;
            // When f is nearly vertical, transform.right is crossed with f instead of up, because
            // the cross product with up would be near zero.
            var side = Vector3.Cross(Mathf.Abs(Vector3.Dot(f, Vector3.up)) > 0.9f ? transform.right : Vector3.up, f).normalized;
            var hb = state == ClayState.Attached ? Box() : null;
            Bounds bb = default;
            bool on = hb && hb.collider;
            if (on) bb = hb.collider.bounds;
            for (int i = 0; i < n; i++)
            {
                Vector3 p;
                float r = segR[i] * zoom;
                if (on)
                {
                    // coil around the hull with the axis along Y
                    var c = bb.center; float hx = Mathf.Max(bb.extents.x, bb.extents.z);
                    float r2 = hx * 0.75f + r * 0.6f;
                    // The 20 segments wind about 13.19 rad, roughly 2.1 turns, around the hull.
                    // The coil turns at 0.5 rad/s.
                    float a = i * (13.1943f / n) + t * 0.5f + snakePhase;
                    // The coil starts at 0.45 of the half-height and descends 1.05 half-heights
                    // over the chain.
                    float y = bb.extents.y * 0.45f - i * (bb.extents.y * 1.05f / n);
                    p = c + new Vector3(Mathf.Cos(a) * r2, y, Mathf.Sin(a) * r2);
                }
                else if (state == ClayState.Placed)
                {
                    // curled up in a spiral around the head
                    float a = i * 0.42f + snakePhase + Mathf.Sin(t * 1.3f + i * 0.4f) * 0.08f;
                    // The spiral radius grows from 0.2 by 0.045 per segment, scaled by zoom.
                    float rr = (0.2f + i * 0.045f) * zoom;
                    p = head + new Vector3(Mathf.Cos(a) * rr, r * 0.8f, Mathf.Sin(a) * rr);
                }
                else
                {
                    // segments trail behind the head, waving sideways
                    float spr = 0.2f * zoom;
                    float amp = 0.38f * zoom * (0.2f + (float)i / n);
                    // Segments sit 0.2 × zoom apart behind the head. The wave amplitude grows from
                    // 0.2 to about 1 times 0.38 × zoom toward the tail.
                    p = head - f * (i * spr) + side * Mathf.Sin(t * 8f - i * 0.45f + snakePhase) * amp;
                }
                segs[i].position = p;
                // the head segment is elongated
                segs[i].localScale = (i == 0 ? new Vector3(1f, 0.8f, 1.35f) : Vector3.one) * r * 2f;
                if (i > 0)
                {
                    var dseg = segs[i - 1].position - p;
                    // Each body segment faces the segment in front of it.
                    if (dseg.sqrMagnitude > 1e-5f) segs[i].rotation = Quaternion.LookRotation(dseg);
                }
            }
            if (n > 1)
            {
                // When coiled, the head faces away from the hull centre; otherwise it faces away
                // from the second segment.
                var hv = (on ? (segs[0].position - bb.center) : (segs[0].position - segs[1].position));
                if (hv.sqrMagnitude > 1e-5f) segs[0].rotation = Quaternion.LookRotation(hv);
            }
        }

        private void BuildGait(GameObject rig)
        {
            gaitPh = phase;
            // The baked clip is stopped and disabled so it cannot overwrite the procedural leg
            // rotations.
            if (anim) { anim.Stop(); anim.enabled = false; }
            var legs = new List<Transform>();
            // Each name is matched by suffix, and only its first match is taken. Names with no
            // match are skipped, so legU can hold fewer than eight bones.
            var names = new[] { "l_upperarm01", "r_upperarm02", "l_upperarm03", "r_upperarm04", "r_upperarm01", "l_upperarm02", "r_upperarm03", "l_upperarm04" };
            var all = rig.GetComponentsInChildren<Transform>(true);
            foreach (var want in names)
                foreach (var t in all)
                    if (t.name.EndsWith(want)) { legs.Add(t); break; }
            legU = legs.ToArray();
            int n = legU.Length;
            legBase = new Quaternion[n];
            legUp = new Vector3[n];
            legLift = new Vector3[n];
            legSign = new float[n];
            legPhase = new float[n];
            for (int i = 0; i < n; i++)
            {
                var b = legU[i];
                var p = b.parent;
                legBase[i] = b.localRotation;
                // The tip is the first child bone, or a point 5 cm along the bone's up axis for a
                // bone with no children.
                Vector3 tip = b.childCount > 0 ? b.GetChild(0).position : b.position + b.up * 0.05f;
                // All axes are expressed in the parent's space because StepGait writes
                // localRotation.
                Vector3 outward = p.InverseTransformDirection(tip - b.position);
                Vector3 up = p.InverseTransformDirection(rig.transform.up).normalized;
                Vector3 fwd = p.InverseTransformDirection(rig.transform.forward);
                // Outward is flattened against the rig's up axis. If that leaves nothing, the
                // rig's right axis is used.
                outward = Vector3.ProjectOnPlane(outward, up);
                if (outward.sqrMagnitude < 1e-8f) outward = p.InverseTransformDirection(rig.transform.right);
                legUp[i] = up;
                legLift[i] = Vector3.Cross(up, outward.normalized).normalized;
                // fore/aft swing sign per side, so opposite legs step opposite each other
                legSign[i] = Mathf.Sign(Vector3.Dot(Vector3.Cross(up, outward), fwd));
                // Bones in the first four found positions step together; the rest step half a
                // cycle later.
                legPhase[i] = i < 4 ? 0f : Mathf.PI;
            }
        }

        private void StepGait(float speed, bool attached)
        {
            if (legU == null) return;
            float dt = Time.deltaTime;
            // Example: 3 m/s gives 3.33 Hz, and 6 m/s would give 6.67 Hz, which is capped at 5.
            // Attached spiders idle at 1.6 Hz. The phase always advances at 1.2 Hz or faster.
            float rate = attached ? 1.6f : Mathf.Min(GaitMaxHz, speed / GaitStride);
            float wantA = attached ? 0.5f : (speed > 0.3f ? 1f : 0f);
            // The weight eases at 5 per second toward 1 when moving faster than 0.3 m/s, 0.5 when
            // attached, and 0 otherwise.
            gaitWeight = Mathf.MoveTowards(gaitWeight, wantA, dt * 5f);
            gaitPh += dt * Mathf.PI * 2f * Mathf.Max(rate, 1.2f);
            for (int i = 0; i < legU.Length; i++)
            {
                var b = legU[i];
                if (!b) continue;
                float p = gaitPh + legPhase[i];
                float swing = legSign[i] * GaitAmp * gaitWeight * Mathf.Sin(p);
                float lift = GaitLift * gaitWeight * Mathf.Max(0f, Mathf.Cos(p));
                // Example at full weight: at phase 0 the swing is 0 and the lift is 40°. At π/2
                // the swing is the full 34° and the lift is 0, and lift stays 0 through the back
                // half of the cycle.
                b.localRotation = Quaternion.AngleAxis(swing, legUp[i]) * Quaternion.AngleAxis(-lift, legLift[i]) * legBase[i];
            }
        }

        // An attached spider roams its host: the slide direction rotates slowly over
        // the hull toward occasional new goal headings, re-sampled every frame.
        private Vector3 crawlDir, crawlGoal;
        private float crawlNext;
        private bool crawlInit;

        private Vector3 CrawlPoint(HurtBox hb, Vector3 attachWorld)
        {
            var col = hb.collider;
            // ClosestPoint needs a primitive or convex collider.
            if (!col || (col is MeshCollider mc && !mc.convex)) return attachWorld;
            var b = col.bounds;
            var center = b.center;
            // R lies well outside the bounds, so ClosestPoint lands on the surface facing the
            // crawl direction.
            float R = b.extents.magnitude * 2.5f + 1f;
            if (!crawlInit)
            {
                crawlInit = true;
                // The first direction comes from the attach point, so the crawl starts where the
                // spider landed.
                crawlDir = hb.transform.InverseTransformDirection((attachWorld - center).normalized);
                crawlGoal = crawlDir;
                crawlNext = Time.time + Random.Range(0.8f, 1.6f);
            }
            if (Time.time >= crawlNext)
            {
                crawlNext = Time.time + Random.Range(1.4f, 2.8f);
                // Clamping y to 0.1..0.7 before normalising keeps new goals on the upper side of
                // the hull.
                var rnd = Random.onUnitSphere; rnd.y = Mathf.Clamp(rnd.y, 0.1f, 0.7f);
                crawlGoal = hb.transform.InverseTransformDirection(rnd.normalized);
            }
            float hullSize = Mathf.Max(0.3f, b.extents.magnitude);
            // Turns at 0.45 / hullSize rad/s. Example: a hull extent of 1.5 m gives 0.3 rad/s, so
            // the spider crosses large bodies more slowly.
            crawlDir = Vector3.RotateTowards(crawlDir, crawlGoal, Time.deltaTime * 0.45f / hullSize, 0f);
            var wdir = hb.transform.TransformDirection(crawlDir).normalized;
            return col.ClosestPoint(center + wdir * R);
        }

        private void LateUpdate()
        {
            if (!visual) BuildVisual();
            if (!visual) return;
            Vector3 wp; Quaternion wrot = transform.rotation;
            if (state == ClayState.Attached)
            {
                var hb = Box();
                if (hb && kind != ClayKind.Snake)
                {
                    var surfacePoint = hb.transform.TransformPoint(local);
                    // The outward direction is taken from the hurtbox origin toward the stored
                    // local point.
                    Vector3 outward = local.sqrMagnitude > 1e-6f ? local.normalized : Vector3.up;
                    Vector3 stand = hb.transform.TransformDirection(outward).normalized;
                    // never upside down
                    stand.y = Mathf.Max(stand.y, 0.35f);
                    stand = stand.normalized;
                    if (kind == ClayKind.Spider)
                    {
                        // After the first frame, a spider's position is set by the crawl and no
                        // longer by the stored attach point.
                        surfacePoint = CrawlPoint(hb, surfacePoint);
                        var fromCenter = surfacePoint -
                            (hb.collider ? hb.collider.bounds.center : hb.transform.position);
                        if (fromCenter.sqrMagnitude > 1e-6f)
                        {
                            fromCenter.Normalize();
                            fromCenter.y = Mathf.Max(fromCenter.y, 0.35f);
                            stand = fromCenter.normalized;
                        }
                    }
                    var fwd = Vector3.ProjectOnPlane(hb.transform.up, stand);
                    if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.ProjectOnPlane(hb.transform.forward, stand);
                    fwd.Normalize();
                    var side = Vector3.Cross(stand, fwd);
                    float wob = Time.time + phase;
                    // small idle wobble on the surface
                    surfacePoint += (fwd * Mathf.Sin(wob * 1.1f) + side * Mathf.Sin(wob * 0.8f + 1.3f)) * 0.035f;
                    Quaternion sr = Quaternion.LookRotation(Quaternion.AngleAxis(Mathf.Sin(wob * 0.9f) * 25f, stand) * fwd, stand);
                    // Captures the pre-attach pose once, so the visual can glide from it.
                    if (!attInit) { attInit = true; attFrom = transform.position; attT0 = Time.time; attRot = transform.rotation; }
                    // Smoothstep over 0.3 s. Example: at 0.15 s, k = 0.5.
                    float k = Mathf.Clamp01((Time.time - attT0) / 0.3f); k = k * k * (3f - 2f * k);
                    wp = Vector3.Lerp(attFrom, surfacePoint, k);
                    // Exponential smoothing at rate 12 per second, independent of frame rate.
                    attRot = Quaternion.Slerp(attRot, sr, 1f - Mathf.Exp(-Time.deltaTime * 12f));
                    wrot = attRot;
                }
                else if (hb)
                {
                    wp = hb.transform.TransformPoint(local);
                    Vector3 sout = wp - hb.transform.position;
                    if (sout.sqrMagnitude < 1e-4f) sout = Vector3.up;
                    // For the snake root, the outward direction becomes up. The flattened world up
                    // is used as forward, or world forward when they are parallel.
                    wrot = Quaternion.LookRotation(Vector3.ProjectOnPlane(Vector3.up, sout.normalized).sqrMagnitude > 1e-3f
                        ? Vector3.ProjectOnPlane(Vector3.up, sout.normalized) : Vector3.forward, sout.normalized);
                }
                else wp = pos;
            }
            else if (state == ClayState.Moving)
            {
                attInit = false;
                // Extrapolation runs at most 0.2 s past the last sync.
                var ip = pos + vel * Mathf.Min(0.2f, Time.time - syncT);
                if (!NetworkServer.active)
                {
                    // clients extrapolate from the last sync and smooth toward it
                    if (!shownInit) { shownPos = ip; shownInit = true; }
                    // Smoothing at rate 18 per second hides the jumps between 0.1 s syncs.
                    shownPos = Vector3.Lerp(shownPos, ip, 1f - Mathf.Exp(-Time.deltaTime * 18f));
                    wp = shownPos;
                }
                else wp = pos;
                // the bird keeps its pitch; a falling snake points along its fall
                var hvel = vel;
                // Velocity is flattened for every kind except the bird and a snake falling faster
                // than 1 m/s.
                if (kind != ClayKind.Bird && !(kind == ClayKind.Snake && vel.y < -1f)) hvel.y = 0;
                if (hvel.sqrMagnitude > 0.01f)
                    wrot = Quaternion.LookRotation(hvel.normalized, Mathf.Abs(hvel.normalized.y) > 0.95f ? Vector3.forward : Vector3.up);
                if (kind == ClayKind.Spider)
                {
                    // align to the ground normal below
                    if (Physics.Raycast(wp + Vector3.up * 0.6f, Vector3.down, out var gh, 1.4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    {
                        if (!gNrmInit) { gNrm = gh.normal; gNrmInit = true; }
                        gNrm = Vector3.Slerp(gNrm, gh.normal, 1f - Mathf.Exp(-Time.deltaTime * 14f));
                    }
                    var f = Vector3.ProjectOnPlane(hvel.sqrMagnitude > 0.01f ? hvel : transform.forward, gNrm);
                    if (f.sqrMagnitude > 1e-4f) wrot = Quaternion.LookRotation(f.normalized, gNrm);
                }
            }
            else
            {
                attInit = false;
                wp = pos;
                // A placed bird keeps only its yaw.
                if (kind == ClayKind.Bird) wrot = Quaternion.Euler(0, wrot.eulerAngles.y, 0);
            }
            transform.SetPositionAndRotation(wp, wrot);
            if (kind == ClayKind.Spider && visual && baseScale != Vector3.zero)
            {
                // shrink a little while attached
                float s = state == ClayState.Attached ? 0.6f : 1f;
                // attScale moves at 2.5 per second, so shrinking from 1 to 0.6 takes 0.16 s.
                attScale = Mathf.MoveTowards(attScale <= 0f ? 1f : attScale, s, Time.deltaTime * 2.5f);
                visual.localScale = baseScale * attScale;
            }
            if (kind == ClayKind.Snake)
            {
                PlaceSnake(wp, wrot);
                // Emits a trail mark every 0.05 s while falling faster than 2 m/s.
                if (state == ClayState.Moving && vel.y < -2f && Time.time >= nextTrail)
                {
                    nextTrail = Time.time + 0.05f;
                    // trail while falling
                    Fx.One(ClayFx.ChalkMark, wp, Vector3.up * 0.5f, 0.55f, 0.45f, 20f);
                }
            }
            else if (kind == ClayKind.Spider && legU != null)
            {
                // When placed, the gait keeps stepping until the weight has eased to 0.
                if (state != ClayState.Placed || gaitWeight > 0f)   // let the strides wind down once landed
                    StepGait(state == ClayState.Moving ? new Vector2(vel.x, vel.z).magnitude : 0f,
                             state == ClayState.Attached);
            }
            else if (anim)
            {
                bool wantAnim = state == ClayState.Moving;
                bool wantPose = state == ClayState.Placed && kind != ClayKind.Bird && kind != ClayKind.Snake;
                // Only reached for rigs without a procedural gait. A placed one freezes its pose
                // by disabling the Animation.
                if (anim.enabled == wantPose) anim.enabled = !wantPose;
                foreach (AnimationState s in anim)
                    s.speed = wantAnim ? (kind == ClayKind.Bird ? 1.6f : kind == ClayKind.Snake ? 1.8f : 2.4f)
                              : (kind == ClayKind.Bird ? 0.35f : kind == ClayKind.Snake ? 0.45f : state == ClayState.Attached ? 0.6f : 0f);
            }
            if (tellQ)
            {
                // Billboarded tell quad, pulled slightly toward the camera; it blinks while armed.
                var cam = Fx.Cam();
                if (cam) tellQ.rotation = cam.transform.rotation;
                tellQ.position = wp + (cam ? ((cam.transform.position - wp).normalized * 0.25f) : Vector3.zero);
                // While armed, the brightness runs from 0.35 to 1 as a cubed sine at 4.2 rad/s; it
                // is 0 when unarmed.
                float fl = Armed ? 0.35f + 0.65f * Mathf.Pow(0.5f + 0.5f * Mathf.Sin(Time.time * 4.2f + phase), 3f) : 0f;
                mpb ??= new MaterialPropertyBlock();
                // A property block tints this renderer alone without changing the shared tell
                // material.
                mpb.SetColor("_TintColor", new Color(1f, 0.62f, 0.25f, 0.85f * fl));
                tellR.SetPropertyBlock(mpb);
                // The quad grows from 0.32 to 0.54 with the blink.
                tellQ.localScale = Vector3.one * (0.32f + 0.22f * fl);
            }
        }
    }
}
