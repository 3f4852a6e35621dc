/*
 * Spawns short-lived clay explosion effects. Each class derives from FxBase and reads data.origin,
 * data.scale and sometimes data.genericFloat or data.rootObject. Begin sets life and fires any
 * one-shot bursts through Fx.One, ClayFx, ShockRing and the camera-shake emitter. The three longer
 * effects (ChainFx, C3Fx, CrushFx) then use LateUpdate with Age and per-instance timestamps to
 * stage later waves. CrushFx also temporarily rescales the hit character's model and must put that
 * scale back on every exit path.
 */
using UnityEngine;
using RoR2;

namespace DeidaraMod
{
    /// <summary>
    /// Plays a delayed chain-detonation hit whose strength grows with the chain count n. The burst
    /// fires once, when Age reaches data.scale; the smoke cloud and its follow-up roll only happen
    /// for n &gt;= 12.
    /// </summary>
    public sealed class ChainFx : FxBase
    {
        /// <summary>
        /// hit switches LateUpdate from waiting to rolling; nextRoll throttles Roll to one wave per
        /// 0.05 s; spread is the fractional payload unpacked in Begin.
        /// </summary>
        bool hit; int n; float spread, nextRoll;
        Light flash; float hitAt;

        protected override void Begin()
        {
            life = 5;
            // genericFloat carries two values: the integer part is n and the fraction times 100 is
            // spread. For example, 12.30 gives n = 12 and spread ≈ 30.
            n = Mathf.FloorToInt(data.genericFloat);
            spread = (data.genericFloat - n) * 100f;
        }

        void LateUpdate()
        {
            if (hit) { Roll(); return; }
            // data.scale acts as a delay before impact, and negative values clamp to 0. Until the
            // delay passes, nothing is spawned.
            if (Age < Mathf.Max(0f, data.scale)) return;
            hit = true;
            hitAt = Age;
            // Sound tiers: 30 or more adds the finale clip, 8–29 use the big chain clip, and 2–7
            // the small one. Below 2 there is no sound, but the shake below still plays.
            if (n >= 30) ClayFx.NearSound(data.origin, 7, 5f, "Thump", "ChainBig", "Finale");
            else if (n >= 8) ClayFx.NearSound(data.origin, 7, 4f, "Thump", "ChainBig");
            else if (n >= 2) ClayFx.NearSound(data.origin, 7, 4f, "Thump", "Chain");
            // Shake strength saturates at n = 20. For example, n = 10 gives n/20 = 0.5, so
            // amplitude is 1.3 and duration 0.55 s, within a 90 m radius.
            ShakeEmitter.CreateSimpleShakeEmitter(data.origin, new Wave { amplitude = Mathf.Lerp(0.8f, 1.8f, Mathf.Clamp01(n / 20f)), frequency = 14 }, Mathf.Lerp(0.3f, 0.8f, Mathf.Clamp01(n / 20f)), 90f, true);
            if (n >= 12) Cloud();
        }

        /// <summary>
        /// Radius comes from spread, clamped to 8–26, then scaled by 0.7 at n = 12 up to 1 at n =
        /// 30. For example, spread 30 and n = 12 give 13.5 × 0.7 = 9.45.
        /// </summary>
        float CloudRadius => Mathf.Clamp(spread * 0.45f, 8f, 26f) * Mathf.Lerp(0.7f, 1f, Mathf.Clamp01((n - 12) / 18f));

        void Cloud()
        {
            // The cloud centre is the ground found below the origin, lifted by 1.5 so puffs do not
            // spawn inside the floor. n >= 30 selects the larger variant throughout.
            var c = Combat.Ground(data.origin + Vector3.up * 2f, 30f) + Vector3.up * 1.5f; float r = CloudRadius; bool big = n >= 30;
            Fx.One(ClayFx.Core, c + Vector3.up * r * .3f, Vector3.zero, r * (big ? .8f : .6f), big ? .14f : .12f, 0f);
            if (big) flash = ClayFx.FlashLight(gameObject, r * 3f, new Color(1f, .8f, .5f), true);
            ShockRing.Spawn(c, r * (big ? 2.6f : 1.8f), false, big ? .4f : .3f, new Color(1f, .92f, .75f, big ? 1f : .8f), 2f);
            for (int i = 0; i < (big ? 46 : 22); i++)
            {
                // Folding y to positive and adding 0.1 keeps every ball heading upward or
                // sideways, never down into the ground.
                var d = Random.onUnitSphere; d.y = Mathf.Abs(d.y) * 1.1f + .1f; d.Normalize();
                Fx.One(ClayFx.Ball, c + d * r * .2f, d * r * Random.Range(.5f, 1f) + Vector3.up * r * .2f,
                    r * Random.Range(.34f, .48f), Random.Range(1.6f, 2.4f), 20f);
            }
            for (int i = 0; i < (big ? 30 : 14); i++)
            {
                var d = Random.onUnitSphere; d.y = Mathf.Abs(d.y) + .25f;
                Fx.One(ClayFx.Embers, c + d, d.normalized * r * Random.Range(.7f, 1.5f), Random.Range(.2f, .35f), Random.Range(.8f, 1.5f));
            }
            // Starting nextRoll at the impact time lets the first Roll wave run on the next frame.
            nextRoll = Age;
        }

        void Roll()
        {
            // Matches the n >= 12 gate on Cloud, so smaller chains roll nothing after impact.
            if (n < 12) return;
            float t = Age - hitAt;
            // Flash intensity ramps linearly to 7 over 0.05 s, then fades to 0 by 0.65 s after
            // impact.
            if (flash) flash.intensity = t < .05f ? 7f * t / .05f : 7f * Mathf.Clamp01(1f - (t - .05f) / .6f);
            // Column waves stop 1.6 s after impact. Until then they repeat every 0.05 s, with two
            // columns per wave, or four at n >= 30.
            if (t > 1.6f || Age < nextRoll) return;
            nextRoll = Age + .05f;
            float r = CloudRadius; var c = data.origin;
            for (int i = 0; i < (n >= 30 ? 4 : 2); i++)
            {
                var a = Random.insideUnitCircle * r * .5f;
                // Columns start higher as t grows (0.3r plus 0.5r per second), so the cloud
                // appears to climb.
                Fx.One(ClayFx.Column, c + new Vector3(a.x, r * (.3f + t * .5f), a.y),
                    Vector3.up * r * Random.Range(.15f, .3f), r * Random.Range(.4f, .6f), Random.Range(3.2f, 4.2f), 10f);
            }
            // Ground dust is limited to the first 0.8 s. Each point is re-grounded from 6 above so
            // the dust sits on uneven terrain.
            if (t < .8f)
            {
                for (int k = 0; k < 3; k++)
                {
                    var a = Random.insideUnitCircle.normalized;
                    var p = Combat.Ground(c + new Vector3(a.x, 0, a.y) * r * Random.Range(.6f, 1.3f) + Vector3.up * 6f, 30f);
                    Fx.One(ClayFx.DustDark, p + Vector3.up, new Vector3(a.x, 0, a.y) * r * .3f + Vector3.up * .5f,
                        r * Random.Range(.25f, .4f), Random.Range(2.4f, 3.2f), 10f);
                }
            }
        }
    }

    public sealed class PunchFx : FxBase
    {
        protected override void Begin()
        {
            life = .6f;
            // Scale is floored at 0.6, so tiny or zero scales still produce a visible punch.
            float s = Mathf.Max(0.6f, data.scale);
            var at = data.origin;
            Fx.One(ClayFx.Fire, at, Vector3.zero, .9f * s, .12f, 0f);
            Fx.One(ClayFx.Fire, at, Random.insideUnitSphere, .6f * s, .18f, 0f);
            for (int i = 0; i < 4; i++)
            {
                var d = Random.onUnitSphere;
                Fx.One(ClayFx.Chalk, at + d * .2f, d * 1.5f, .5f * s, Random.Range(.35f, .5f), 30f);
            }
            for (int i = 0; i < 6; i++)
            {
                var d = Random.onUnitSphere;
                Fx.One(ClayFx.Embers, at, d * Random.Range(3f, 6f), .08f, Random.Range(.2f, .35f), 0f);
            }
        }
    }

    public sealed class CrumbleFx : FxBase
    {
        protected override void Begin()
        {
            life = 1.2f;
            for (int i = 0; i < 5; i++)
            {
                var d = Random.onUnitSphere;
                Fx.One(ClayFx.Chalk, data.origin + d * .2f, d * 1.2f + Vector3.up, Random.Range(.35f, .6f), Random.Range(.6f, 1f), 20f);
            }
            ClayFx.Fragments(data.origin, 2, 3f, .45f);
        }
    }

    public sealed class PoofFx : FxBase
    {
        protected override void Begin()
        {
            life = 2f;
            // Size is floored at 1. Flattening y by 0.6 and keeping it positive spreads the chalk
            // outward and slightly up.
            float s = Mathf.Max(1f, data.scale);
            for (int i = 0; i < 18; i++)
            {
                var d = Random.onUnitSphere; d.y = Mathf.Abs(d.y) * .6f;
                Fx.One(ClayFx.Chalk, data.origin + d * s * .3f, d * s * 1.6f + Vector3.up * .8f, s * Random.Range(.45f, .75f), Random.Range(1f, 1.6f), 25f);
            }
            Snd.Sfx("Poof", gameObject);
        }
    }

    public sealed class C3Fx : FxBase
    {
        /// <summary>
        /// Static and public, so changing these retimes every C3Fx at once. FrontTime sets the
        /// expanding ground front and StemTime the eruption phase of the column.
        /// </summary>
        public static float FrontTime = .4f, StemTime = 2.8f;
        Light light; float R; Vector3 at;
        /// <summary>
        /// These hold Time.time deadlines, not Age values, and each throttles its own emission loop
        /// independently.
        /// </summary>
        float nextFront, nextStem, nextSurge;
        bool cooled;

        protected override void Begin()
        {
            life = 10f;
            // R is floored at 10 and drives nearly every size, speed and distance below, as well
            // as the 5R shake radius.
            R = Mathf.Max(10f, data.scale); at = data.origin;
            light = ClayFx.FlashLight(gameObject, R * 3f, new Color(1f, .78f, .45f), true);
            var fire = ClayFx.Fire;
            var shock = ClayFx.Ball;
            for (int i = 0; i < 6; i++) Fx.One(ClayFx.Core, at + Vector3.up * R * .14f + Random.insideUnitSphere * R * .08f,
                Random.insideUnitSphere * R * .1f, R * Random.Range(.55f, .75f), Random.Range(.16f, .26f), 0f);
            for (int i = 0; i < 7; i++) Fx.One(fire, at + Vector3.up * R * .18f + Random.insideUnitSphere * R * .12f,
                Random.insideUnitSphere * R * .2f, R * Random.Range(.7f, .9f), Random.Range(.3f, .45f), 20f);
            for (int i = 0; i < 60; i++)
            {
                var d = Random.onUnitSphere; d.y = Mathf.Abs(d.y) * 1.1f + .1f; d.Normalize();
                Fx.One(shock, at + d * R * .1f + Vector3.up * 2f,
                    d * R * Random.Range(.6f, 1.2f) + Vector3.up * R * .15f,
                    R * Random.Range(.36f, .5f), Random.Range(1.7f, 2.5f), 20f);
            }
            for (int i = 0; i < 70; i++)
            {
                var d = Random.onUnitSphere; d.y = Mathf.Abs(d.y) + .25f;
                Fx.One(ClayFx.Dirt, at + d * 2f, d.normalized * R * Random.Range(.6f, 1.3f),
                    Random.Range(.5f, 1.1f), Random.Range(1.4f, 2.4f));
            }
            for (int i = 0; i < 60; i++)
            {
                var d = Random.onUnitSphere; d.y = Mathf.Abs(d.y) + .2f;
                Fx.One(ClayFx.Embers, at + d, d.normalized * R * Random.Range(.6f, 1.4f),
                    Random.Range(.2f, .35f), Random.Range(.8f, 1.6f));
            }
            ClayFx.NearSound(at, 7, 9f, "C3Impact", "ChainBig", "Thump");
            ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = 2.6f, frequency = 16 }, 1.1f, R * 5f, true);
        }

        void LateUpdate()
        {
            float t = Age;
            var ball = ClayFx.Ball;
            var smoke = ClayFx.Smoke; var dark = ClayFx.DustDark;
            // Light ramps to 8 over 0.05 s and fades out by 0.75 s.
            if (light) light.intensity = t < .05f ? 8f * t / .05f : 8f * Mathf.Clamp01(1f - (t - .05f) / .7f);
            // Runs once, just after 0.35 s, turning the bright fireball into a lingering smoke
            // shell.
            if (!cooled && t > .35f)
            {
                cooled = true;
                for (int i = 0; i < 36; i++)
                {
                    var d = Random.onUnitSphere; d.y = Mathf.Abs(d.y) * .8f + .2f;
                    Fx.One(smoke, at + d * R * .35f + Vector3.up * R * .1f,
                        d * R * .25f + Vector3.up * R * .12f, R * Random.Range(.4f, .55f), Random.Range(3.2f, 4.4f), 10f);
                }
            }
            // The front emits every 0.016 s until FrontTime + 0.05. age01 clamps to 1 for that
            // last margin.
            if (t < FrontTime + .05f && Time.time >= nextFront)
            {
                nextFront = Time.time + .016f;
                var age01 = Mathf.Clamp01(t / FrontTime);
                // An ease-out radius: fast at first, slowing as it nears R. At age01 = 0.5, rr =
                // 0.75R.
                var rr = R * (1f - (1f - age01) * (1f - age01));
                for (int i = 0; i < 30; i++)
                {
                    // Multiplying two randoms biases elevation toward 0, so most of the front hugs
                    // the horizon, up to 0.9 rad.
                    float th = Random.value * Mathf.PI * 2f, el = Random.value * Random.value * .9f;
                    var d = new Vector3(Mathf.Cos(th) * Mathf.Cos(el), Mathf.Sin(el), Mathf.Sin(th) * Mathf.Cos(el));
                    var p = at + d * rr + Vector3.up * 1.5f;
                    // Bright balls form the first 35% of the front and dark dust the rest. Fire is
                    // added on every fifth particle during the first half.
                    Fx.One(age01 < .35f ? ball : dark, p, d * R * .5f + Vector3.up * 2f,
                        R * Random.Range(.2f, .3f) * (.75f + .5f * age01), Random.Range(1f, 1.5f) + age01 * 1.2f, 15f);
                    if (age01 < .5f && i % 5 == 0)
                        Fx.One(ClayFx.Fire, p, d * R * .3f, R * .22f, .25f, 20f);
                }
            }
            // The surge starts at 60% of FrontTime (0.24 s by default) and stops at 1.8 s.
            if (t > FrontTime * .6f && t < 1.8f && Time.time >= nextSurge)
            {
                nextSurge = Time.time + .025f;
                // The surge ring keeps widening by 30% of R per second past its start.
                var rr = R * (1f + .3f * (t - FrontTime * .6f));
                for (int i = 0; i < 28; i++)
                {
                    float th = Random.value * Mathf.PI * 2f;
                    var d = new Vector3(Mathf.Cos(th), 0, Mathf.Sin(th));
                    var p = at + d * rr * Random.Range(.8f, 1f);
                    // Drops each point onto world geometry from 15 above, within 40 m. If nothing
                    // is hit, the point keeps the origin's height.
                    if (Physics.Raycast(p + Vector3.up * 15f, Vector3.down, out var rh, 40f, LayerIndex.world.mask,
                        QueryTriggerInteraction.Ignore)) p = rh.point;
                    Fx.One(i % 3 == 0 ? smoke : dark, p + Vector3.up * Random.Range(.8f, 2.6f), d * R * .4f + Vector3.up * .8f,
                        R * Random.Range(.2f, .32f), Random.Range(3f, 4.2f), 10f);
                }
            }
            // The stem keeps erupting until StemTime, then thins to a slower trickle until
            // StemTime + 1.7 (4.5 s by default).
            float finale = StemTime + 1.7f;
            if (t < finale && Time.time >= nextStem)
            {
                bool erupt = t < StemTime;
                nextStem = Time.time + (erupt ? .025f : .07f);
                float q = Mathf.Clamp01(t / StemTime);
                // Column height follows a square-root curve up to 2.2R at q = 1. For example, q =
                // 0.25 gives 0.35 + 0.925 = 1.275R.
                float y = R * (.35f + 1.85f * Mathf.Sqrt(q));
                for (int i = 0; i < (erupt ? 4 : 2); i++)
                {
                    // The square root of a uniform value biases samples toward the top of the
                    // column. sz widens puffs from 0.13R at the base to 0.2R at the top.
                    var r = y * Mathf.Sqrt(Random.value);
                    var sz = R * (.13f + .07f * (r / y));
                    var p2 = Random.insideUnitCircle * sz;
                    Fx.One(ClayFx.Column, at + new Vector3(p2.x, R * .12f + r, p2.y),
                        Vector3.up * R * Random.Range(.1f, .18f) + new Vector3(p2.x, 0, p2.y) * .1f,
                        R * Random.Range(.3f, .42f), Random.Range(4.6f, 6f), 8f);
                }
                // Cap puffs appear only after 0.5 s and sit at the current column top y.
                if (t > .5f)
                    for (int i = 0; i < (erupt ? 3 : 1); i++)
                    {
                        var r2 = Random.insideUnitCircle;
                        Fx.One(ClayFx.Cap, at + Vector3.up * (y + R * .12f) + new Vector3(r2.x, 0, r2.y) * R * .5f,
                            new Vector3(r2.x, .05f, r2.y) * R * .22f + Vector3.up * R * .06f,
                            R * Random.Range(.5f, .75f), Random.Range(4.5f, 6f), 6f);
                    }
            }
        }
    }

    /// <summary>
    /// Pulls chalk in toward a target, squashes its model, then bursts outward at PullTime. It
    /// sizes everything from the model's renderer bounds and the camera distance.
    /// </summary>
    public sealed class CrushFx : FxBase
    {
        public static float PullTime = .16f;
        float r, minR;
        bool burst, restored;
        float nextPull;
        Light light;
        Transform model;
        Vector3 modelScale;
        Vector3 c;
        Bounds bb;
        bool hasB;
        static int live;
        bool hasL;
        /// <summary>
        /// Static switch. When false the model scale is never changed, though Restore still runs on
        /// destroy.
        /// </summary>
        public static bool SquashOn = true;

        protected override void Begin()
        {
            life = 1.2f;
            c = data.origin;
            r = Mathf.Max(1f, data.scale);
            var root = data.rootObject;
            var body = root ? root.GetComponent<CharacterBody>() : null;
            if (body && body.modelLocator && body.modelLocator.modelTransform)
            {
                model = body.modelLocator.modelTransform;
                // The original scale is saved so Restore can put it back, even if the effect is
                // destroyed mid-squash. A crush still squashing the same model holds that scale.
                modelScale = model.localScale;
                foreach (var o in FindObjectsOfType<CrushFx>()) if (o != this && o.model == model && !o.restored) modelScale = o.modelScale;
                // Merges the bounds of all child renderers. hasB stays false if the model has no
                // renderers, and the origin and data-based r are then kept.
                foreach (var rend in model.GetComponentsInChildren<Renderer>())
                {
                    if (!hasB) { bb = rend.bounds; hasB = true; }
                    else bb.Encapsulate(rend.bounds);
                }
            }
            if (hasB)
            {
                c = bb.center;
                // Radius is the largest bounds extent, but never below 60% of the data-based r.
                r = Mathf.Max(r * .6f, Mathf.Max(bb.extents.x, Mathf.Max(bb.extents.y, bb.extents.z)));
            }
            var cam = Fx.Cam();
            float d = cam ? Vector3.Distance(cam.transform.position, c) : 10f;
            // minR is 12% of the camera distance, keeping far-away crushes readable. For example,
            // at 50 m minR is 6. With no camera the distance defaults to 10, so minR is 1.2.
            minR = d * .12f;
            Fx.One(ClayFx.ChalkMark, c, Vector3.zero, Mathf.Max(r * 1.8f, d * .05f), PullTime + .06f);
            Fx.One(ClayFx.ChalkMark, c, Vector3.zero, r * 2.2f, PullTime + .08f);
            Snd.Sfx("Crush", gameObject);
        }

        /// <summary>
        /// The restored flag makes this write happen at most once, so a later pass cannot overwrite
        /// scale changes made after the squash ended.
        /// </summary>
        void Restore()
        {
            if (!restored && model) model.localScale = modelScale;
            restored = true;
        }

        /// <summary>
        /// Destruction before the squash finishes would otherwise leave the model shrunk.
        /// </summary>
        void OnDestroy()
        {
            Restore();
            if (hasL) { hasL = false; live = Mathf.Max(0, live - 1); }
        }

        void LateUpdate()
        {
            float t = Age;
            if (light)
            {
                light.intensity = t < PullTime ? 1.5f * t / PullTime : 4f * Mathf.Clamp01(1f - (t - PullTime) / .25f);
                if (t > PullTime + .3f)
                {
                    Destroy(light); light = null;
                    if (hasL) { hasL = false; live = Mathf.Max(0, live - 1); }
                }
            }
            if (SquashOn && model && !restored)
            {
                if (t < PullTime)
                {
                    // Squashes to 65% with a p² ease-in, rebounds to 106% over 0.08 s, then
                    // restores exact scale.
                    float p = t / PullTime;
                    model.localScale = modelScale * Mathf.Lerp(1f, .65f, p * p);
                }
                else if (t < PullTime + .08f)
                {
                    model.localScale = modelScale * Mathf.Lerp(.65f, 1.06f, (t - PullTime) / .08f);
                }
                else Restore();
            }
            if (t < PullTime && Time.time >= nextPull)
            {
                nextPull = Time.time + .015f;
                // The pull shell shrinks from its start radius to 15% of it. Particles spawn on it
                // every 0.015 s and fly inward at seven times its radius.
                float p = t / PullTime, rr = Mathf.Max(r * 2.2f, minR * .6f) * Mathf.Lerp(1f, .15f, p);
                for (int i = 0; i < 12; i++)
                {
                    var d = Random.onUnitSphere;
                    Fx.One(ClayFx.ChalkMark, c + d * rr, -d * rr * 7f, Mathf.Max(r * .35f, minR * .08f), .12f, 20f);
                }
            }
            // The burst fires once, on the first frame at or after PullTime.
            if (!burst && t >= PullTime)
            {
                burst = true;
                float er = Mathf.Max(r * 4.5f, minR);
                Fx.One(ClayFx.Core, c, Vector3.zero, Mathf.Max(r * 1.5f, minR * .25f), .08f);
                ShockRing.Spawn(c, Mathf.Max(r * 3f, minR), true, .3f, new Color(1f, 1f, 1f, 1f), 1f);
                // The ground ring sits at the bottom of the model bounds when known, else one
                // radius below the centre.
                ShockRing.Spawn(hasB ? new Vector3(c.x, bb.min.y, c.z) : c + Vector3.down * r, er * .9f, false,
                    .35f, new Color(.95f, .95f, .9f, .9f), 1f);
                for (int i = 0; i < 30; i++)
                {
                    var d = Random.onUnitSphere;
                    Fx.One(ClayFx.ChalkMark, c + d * r * .3f, d * er * Random.Range(2.2f, 3.4f), Mathf.Max(r * .3f, minR * .07f), Random.Range(.28f, .42f), 40f);
                }
                ClayFx.Fragments(c, 4, 9f, Mathf.Max(.7f, minR * .05f));
                // Random.Range with ints excludes the upper bound, so this picks one of Snap0 to
                // Snap3.
                ClayFx.NearSound(c, 6f, 1f, "Snap" + Random.Range(0, 4));
                ShakeEmitter.CreateSimpleShakeEmitter(c, new Wave { amplitude = .6f, frequency = 32 }, .14f, 30f, true);
            }
        }
    }

    public sealed class RuptureFx : FxBase
    {
        protected override void Begin()
        {
            life = 3f;
            // Radius is floored at 4. Halving vertical spread (×0.6) makes the chalk fan out
            // mostly sideways.
            float r = Mathf.Max(4f, data.scale);
            for (int i = 0; i < 60; i++)
            {
                var d = Random.onUnitSphere; d.y *= .6f;
                Fx.One(ClayFx.Chalk, data.origin + d * 2.5f, d * r * Random.Range(.4f, .9f), r * Random.Range(.2f, .35f), Random.Range(1.6f, 2.4f), 15f);
            }
            ClayFx.Fragments(data.origin, 10, 8f, 1.4f);
            Snd.Sfx("Rupture", gameObject);
        }
    }
}
