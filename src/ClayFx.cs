/*
 * Builds and caches the clay and explosion visuals and sounds that the rest of the mod draws on.
 * Prepare registers the effect prefabs and hooks Prewarm to each stage start. Materials, textures,
 * pooled particle systems and meshes sit in static fields and are created on first access behind
 * `!field` checks, so reading a getter both builds and returns the object. Prewarm reads them all
 * once at a far-off point so that creation cost lands before play. The sound helpers throttle
 * cracks and booms by time and move each sound's source toward the camera.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace DeidaraMod
{
    /// Shared clay and explosion effects: effect prefabs, pooled particle systems, procedural
    /// textures, debris and near-camera sounds.
    public static class ClayFx
    {
        /// <summary>
        /// Effect prefabs, null until Prepare has run.
        /// </summary>
        public static GameObject Blast, Chain, Punch, Crumble, Poof,
            ShotBlast, C3Impact, Crush, Rupture, C0;
        /// <summary>
        /// Backing fields for the lazily built materials below, shared by every caller once made.
        /// </summary>
        private static Material tell, trail, scorchM;
        /// <summary>
        /// Set before Prewarm does any work and never cleared here, so Prewarm runs at most once
        /// per process, even if it throws part way.
        /// </summary>
        private static bool warmed;

        /// <summary>
        /// Soft additive material on render queue 3100 with an orange tint; the `!tell` test uses
        /// Unity's object truth check, so a destroyed material is rebuilt on next read.
        /// </summary>
        public static Material TellMat {
            get {
                if (!tell) {
                    tell = Fx.Soft3D(Fx.Additive(Fx.Soft), 0.8f, 3100);
                    tell.SetColor("_TintColor", new Color(1f, 0.62f, 0.25f, 0.8f));
                }
                return tell;
            }
        }
        /// <summary>
        /// Alpha-blended soft material with a pale tint, built once and then reused.
        /// </summary>
        public static Material TrailMat {
            get {
                if (!trail) {
                    trail = Fx.AlphaTex(Fx.Soft);
                    trail.SetColor("_TintColor", new Color(0.95f, 0.93f, 0.88f, 0.6f));
                }
                return trail;
            }
        }
        /// <summary>
        /// Dark, mostly transparent material over the Scorch texture, drawn on queue 2990, below
        /// the particle systems' queues.
        /// </summary>
        public static Material ScorchMat {
            get {
                if (!scorchM) {
                    scorchM = Fx.Soft3D(Fx.AlphaTex(Scorch), 0.6f, 2990);
                    scorchM.SetColor("_TintColor", new Color(0.1f, 0.08f, 0.07f, 0.32f));
                }
                return scorchM;
            }
        }

        /// <summary>
        /// Must run before any of these prefabs is spawned. Each call adds one more stage-start
        /// handler, and Prewarm's flag turns the extra ones into no-ops.
        /// </summary>
        public static void Prepare()
        {
            Blast = Fx.MakeEffect("DeidaraKatsuBlast", g => g.AddComponent<BlastFx>());
            // Shares BlastFx with Blast but sets its `kind` field to 2.
            ShotBlast = Fx.MakeEffect("DeidaraShotBlast", g => g.AddComponent<BlastFx>().kind = 2);
            Chain = Fx.MakeEffect("DeidaraKatsuChain", g => g.AddComponent<ChainFx>());
            Punch = Fx.MakeEffect("DeidaraPunch", g => g.AddComponent<PunchFx>());
            Crumble = Fx.MakeEffect("DeidaraClayCrumble", g => g.AddComponent<CrumbleFx>());
            Poof = Fx.MakeEffect("DeidaraClayPoof", g => g.AddComponent<PoofFx>());
            C3Impact = Fx.MakeEffect("DeidaraC3Impact", g => g.AddComponent<C3Fx>());
            Crush = Fx.MakeEffect("DeidaraC4Crush", g => g.AddComponent<CrushFx>());
            Rupture = Fx.MakeEffect("DeidaraC4Rupture", g => g.AddComponent<RuptureFx>());
            C0 = Fx.MakeEffect("DeidaraC0", g => g.AddComponent<C0Fx>());
            Stage.onStageStartGlobal += _ => Prewarm();
        }

        /// Builds the lazy particle systems, materials, textures, meshes and creature rigs once,
        /// offscreen, so the first real blast doesn't hitch.
        public static void Prewarm()
        {
            // Returns on every later stage start once the first warm-up has begun.
            if (warmed) { return; }
            warmed = true;
            var sw = Stopwatch.StartNew();
            try {
                // Far below any play area, so the warm-up particles and objects are out of view.
                var p = new Vector3(0f, -5000f, 0f);   // offscreen
                // Reading each property through the array calls its getter, which creates the
                // pooled system on first use.
                foreach (var ps in new[] { Fire, Ball, Smoke, Embers, Dust, DustDark, Chalk, Column,
                    Dirt, Cap, Core, ChalkMark }) {
                    // One emission through the shared helper exercises its path for this system.
                    Fx.One(ps, p, Vector3.zero, 0.01f, 0.02f, 0f);   // builds the system
                    // Skips any system whose getter returned nothing.
                    if (ps) {
                        // 2500 tiny particles living 0.05 s grow the system's particle storage now
                        // rather than during the first real burst.
                        ps.Emit(new ParticleSystem.EmitParams { position = p, startLifetime = 0.05f,
                            startSize = 0.01f, velocity = Vector3.zero }, 2500);
                    }
                }
                // the blast systems carry the near-fade; add it up front
                foreach (var ps in new[] { Ball, Smoke, Dust, DustDark, Column, Cap }) {
                    // The check keeps a second NearFade from being added if the component is
                    // already there.
                    if (ps && !ps.GetComponent<NearFade>()) { ps.gameObject.AddComponent<NearFade>(); }
                }
                // The values are discarded; the reads only force the lazy builds.
                var mat = TellMat; mat = TrailMat; mat = ScorchMat;
                var tex = Puff; tex = Scorch;
                // Spawns one real fragment, which also builds the shared chunk mesh and material.
                Fragments(p, 1, 0f, 0.1f);
                ShockRing.Spawn(p, 0.1f, false, 0.01f);
                ShockShell.Prewarm();
                Disintegrate.Prewarm();
                // Builds the smooth sphere mesh through Blob, then drops the lump itself.
                var blob = Blob(null, 0.1f);
                blob.transform.position = p;
                UnityEngine.Object.Destroy(blob);
                // Builds each creature rig once and destroys it straight away.
                foreach (var id in new[] { "Spider", "Spider2", "Bird", "Snake", "C3", "Dragon" }) {
                    var m = Rigs.Creature(id);
                    if (m) { UnityEngine.Object.Destroy(m); }
                }
            } catch (Exception e) {
                Plugin.Log.LogWarning("DEIDARA_PREWARM " + e.Message);
            }
            // Logged whether or not the warm-up threw.
            Plugin.Log.LogInfo("DEIDARA_PREWARM ms=" + sw.ElapsedMilliseconds);
        }

        private static Texture2D puff, scorch;
        /// <summary>
        /// 128×128 puff texture with mipmaps: smooth value noise over a 7×7 lattice seeded with 11,
        /// so the pattern is the same every run, shaped into a round, soft-edged cloud.
        /// </summary>
        public static Texture2D Puff {
            get {
                if (!puff) {
                    puff = new Texture2D(128, 128, TextureFormat.RGBA32, true);
                    var px = new Color[128 * 128];
                    var rnd = new System.Random(11);
                    var lattice = new float[7, 7];
                    for (var y = 0; y < 7; y++) {
                        for (var x = 0; x < 7; x++) {
                            lattice[y, x] = (float)rnd.NextDouble();
                        }
                    }
                    for (var y = 0; y < 128; y++) {
                        for (var x = 0; x < 128; x++) {
                            // Maps pixels 0..127 onto lattice space 0..6; for example x = 127
                            // gives fx = 6.
                            var fx = x / 127.0f * 6.0f;
                            var fy = y / 127.0f * 6.0f;
                            // Clamped to 5 so `ix + 1` stays inside the 7-wide lattice; at fx = 6,
                            // ix = 5 and tx = 1, which lands exactly on lattice column 6.
                            var ix = Mathf.Min(5, (int)fx);
                            var iy = Mathf.Min(5, (int)fy);
                            var tx = Mathf.SmoothStep(0f, 1f, fx - ix);
                            var ty = Mathf.SmoothStep(0f, 1f, fy - iy);
                            var n = Mathf.Lerp(
                                Mathf.Lerp(lattice[ix, iy], lattice[ix + 1, iy], tx),
                                Mathf.Lerp(lattice[ix, iy + 1], lattice[ix + 1, iy + 1], tx), ty);
                            // Distance from the centre, normalised: 0 at the middle, 1 at the edge
                            // midpoints, about 1.41 in the corners.
                            var r = Vector2.Distance(new Vector2(x, y), new Vector2(63.5f, 63.5f)) / 63.5f;
                            // Noise moves the fade edge in or out by up to 0.11. At the centre the
                            // argument is at most 0.11, below 0.35, so a = 1; at r = 1 with n =
                            // 0.5, a = 0.
                            var a = Mathf.Clamp01(1f - Mathf.SmoothStep(0.35f, 1f, r + (n - 0.5f) * 0.22f));
                            // Brightness runs from 0.86 to 1, lightest near the centre where the
                            // noise is low.
                            var shade = 0.86f + 0.14f * (1f - n) * (1f - r);
                            px[y * 128 + x] = new Color(shade, shade, shade, a);
                        }
                    }
                    puff.SetPixels(px);
                    // Apply(true) rebuilds the mipmaps; Clamp stops bilinear sampling at the
                    // border from pulling in pixels from the opposite edge.
                    puff.Apply(true);
                    puff.wrapMode = TextureWrapMode.Clamp;
                }
                return puff;
            }
        }

        /// A scorch disc: soft ragged rim, solid centre.
        public static Texture2D Scorch {
            // 64×64 white disc whose alpha carries the shape, built on first read.
            get {
                if (!scorch) {
                    scorch = new Texture2D(64, 64, TextureFormat.RGBA32, true);
                    var px = new Color[64 * 64];
                    for (var y = 0; y < 64; y++) {
                        for (var x = 0; x < 64; x++) {
                            var r = Vector2.Distance(new Vector2(x, y), new Vector2(31.5f, 31.5f)) / 31.5f;
                            var ang = Mathf.Atan2(y - 31.5f, x - 31.5f);
                            // The rim radius varies with angle through 7-lobe and 13-lobe ripples,
                            // so it ranges from 0.56 to 1.0 of the half-width.
                            var rim = 0.78f + 0.14f * Mathf.Sin(ang * 7f + 1.3f) + 0.08f * Mathf.Sin(ang * 13f);
                            // Fades across 0.6 of radius inside the rim; at the centre, with the
                            // smallest rim of 0.56, a is 0.93.
                            var a = Mathf.Clamp01((rim - r) / 0.6f);
                            // Smoothstep then squaring. For example, rim 0.78 and r 0.48 give a =
                            // 0.5, then 0.5 after smoothstep, then a stored alpha of 0.25.
                            a = a * a * (3f - 2f * a);
                            px[y * 64 + x] = new Color(1f, 1f, 1f, a * a);
                        }
                    }
                    scorch.SetPixels(px);
                    scorch.Apply(true);
                    // Clamp keeps the rim from bleeding across the texture's edges.
                    scorch.wrapMode = TextureWrapMode.Clamp;
                }
                return scorch;
            }
        }

        /// <summary>
        /// Lazy builder behind every pooled getter. If `ps` already holds a live system it is
        /// returned untouched; otherwise a pool is made from a Puff-based material, additive when
        /// `add` is true, with the given soft fade and render queue, and stored back through `ref`.
        /// </summary>
        private static ParticleSystem P(ref ParticleSystem ps, string name, bool add, float invFade, int queue,
            float gravity, float drag, AnimationCurve size, Gradient col, float maxScreen = 0.4f)
        {
            if (ps) { return ps; }
            ps = Fx.Pool(name, Fx.Soft3D(add ? Fx.Additive(Puff) : Fx.AlphaTex(Puff), invFade, queue, true), 4000,
                gravity, drag, size, col);
            // cap the screen size so a near-field burst doesn't cover the whole screen
            ps.GetComponent<ParticleSystemRenderer>().maxParticleSize = maxScreen;
            return ps;
        }

        /// <summary>
        /// Backing fields for the pooled getters; the rest are declared further down.
        /// </summary>
        private static ParticleSystem fire, smoke, embers, dust;

        /// <summary>
        /// Additive fire on queue 3003, white-hot fading to dark red, rising slightly through
        /// negative gravity. Across these getters the queues order drawing: Core 3005, Embers 3004,
        /// Fire 3003, ChalkMark 3002, Ball 3001, then smoke-like systems at 3000 and below.
        /// </summary>
        public static ParticleSystem Fire =>
            P(ref fire, "DeidaraFire", true, 1.2f, 3003, -0.05f, 3.5f,
                AnimationCurve.EaseInOut(0f, 0.55f, 1f, 1.6f),
                Fx.Grad(0f, new Color(1f, 0.97f, 0.85f, 1f), 0.12f, new Color(1f, 0.78f, 0.35f, 0.95f),
                    0.45f, new Color(0.95f, 0.38f, 0.08f, 0.6f), 1f, new Color(0.35f, 0.08f, 0.02f, 0f)), 0.3f);
        /// <summary>
        /// Alpha-blended fireball that cools from yellow through orange into grey smoke as it ages.
        /// </summary>
        public static ParticleSystem Ball =>
            P(ref ball, "DeidaraFireball", false, 1f, 3001, -0.08f, 4f, AnimationCurve.EaseInOut(0f, 0.5f, 1f, 1.45f),
                Fx.Grad(0f, new Color(1f, 0.95f, 0.7f, 1f), 0.12f, new Color(1f, 0.68f, 0.24f, 1f),
                    0.3f, new Color(0.9f, 0.34f, 0.08f, 0.92f), 0.5f, new Color(0.3f, 0.15f, 0.09f, 0.82f),
                    0.78f, new Color(0.22f, 0.19f, 0.17f, 0.6f), 1f, new Color(0.25f, 0.23f, 0.22f, 0f)), 0.4f);
        /// <summary>
        /// Smoke fades in over the first 6% of its life, darkest early and paler as it fades out.
        /// </summary>
        public static ParticleSystem Smoke =>
            P(ref smoke, "DeidaraSmoke", false, 0.8f, 3000, -0.04f, 1.6f, AnimationCurve.EaseInOut(0f, 0.5f, 1f, 1.5f),
                Fx.Grad(0f, new Color(0.25f, 0.21f, 0.18f, 0f), 0.06f, new Color(0.2f, 0.17f, 0.15f, 0.88f),
                    0.45f, new Color(0.33f, 0.31f, 0.29f, 0.7f), 1f, new Color(0.48f, 0.46f, 0.44f, 0f)), 0.4f);
        /// <summary>
        /// Slow column smoke with low drag (0.45) and the largest growth, to 1.8×.
        /// </summary>
        public static ParticleSystem Column =>
            P(ref column, "DeidaraColumn", false, 0.6f, 3000, -0.02f, 0.45f, AnimationCurve.EaseInOut(0f, 0.45f, 1f, 1.8f),
                Fx.Grad(0f, new Color(0.95f, 0.5f, 0.18f, 0f), 0.05f, new Color(0.62f, 0.32f, 0.17f, 0.9f),
                    0.2f, new Color(0.27f, 0.23f, 0.2f, 0.88f), 0.7f, new Color(0.36f, 0.34f, 0.32f, 0.65f),
                    1f, new Color(0.46f, 0.44f, 0.43f, 0f)), 0.4f);
        /// <summary>
        /// Drawn on queue 2999, just under the column, and allowed up to 90% of the screen.
        /// </summary>
        public static ParticleSystem Cap =>
            P(ref cap, "DeidaraCap", false, 0.4f, 2999, -0.01f, 0.9f, AnimationCurve.EaseInOut(0f, 0.55f, 1f, 1.5f),
                Fx.Grad(0f, new Color(0.9f, 0.5f, 0.22f, 0f), 0.1f, new Color(0.42f, 0.3f, 0.24f, 0.9f),
                    0.45f, new Color(0.32f, 0.3f, 0.29f, 0.85f), 1f, new Color(0.45f, 0.44f, 0.43f, 0f)), 0.9f);
        /// Ground-stirred dust.
        public static ParticleSystem Dust =>
            P(ref dust, "DeidaraDust", false, 0.5f, 2998, 0.02f, 2.2f, AnimationCurve.EaseInOut(0f, 0.45f, 1f, 1.4f),
                Fx.Grad(0f, new Color(0.62f, 0.56f, 0.48f, 0f), 0.08f, new Color(0.6f, 0.55f, 0.47f, 0.82f),
                    0.6f, new Color(0.62f, 0.58f, 0.52f, 0.5f), 1f, new Color(0.66f, 0.62f, 0.58f, 0f)), 0.9f);
        /// Darker brown-grey dust for bomb detonations.
        public static ParticleSystem DustDark =>
            P(ref dustDark, "DeidaraDustDark", false, 0.5f, 2998, 0.01f, 1.6f, AnimationCurve.EaseInOut(0f, 0.5f, 1f, 1.5f),
                Fx.Grad(0f, new Color(0.36f, 0.3f, 0.25f, 0f), 0.07f, new Color(0.34f, 0.29f, 0.24f, 0.93f),
                    0.55f, new Color(0.4f, 0.36f, 0.32f, 0.7f), 1f, new Color(0.46f, 0.43f, 0.4f, 0f)), 0.9f);
        /// <summary>
        /// Pale chalk that is never more than 60% opaque.
        /// </summary>
        public static ParticleSystem Chalk =>
            P(ref chalk, "DeidaraChalk", false, 1f, 3000, -0.02f, 2.5f, AnimationCurve.EaseInOut(0f, 0.5f, 1f, 1.4f),
                Fx.Grad(0f, new Color(0.96f, 0.95f, 0.9f, 0f), 0.15f, new Color(0.95f, 0.94f, 0.9f, 0.6f),
                    1f, new Color(0.95f, 0.94f, 0.9f, 0f)), 0.4f);
        /// <summary>
        /// The only system with strong positive gravity (1.3), so dirt falls; it shrinks to 0.7×
        /// and is capped at 6% of the screen.
        /// </summary>
        public static ParticleSystem Dirt =>
            P(ref dirt, "DeidaraDirt", false, 0.3f, 3000, 1.3f, 0.2f, AnimationCurve.Linear(0f, 1f, 1f, 0.7f),
                Fx.Grad(0f, new Color(0.3f, 0.26f, 0.22f, 0.95f), 0.8f, new Color(0.32f, 0.28f, 0.24f, 0.9f),
                    1f, new Color(0.32f, 0.28f, 0.24f, 0f)), 0.06f);
        /// <summary>
        /// Bright additive core on the highest queue (3005), so it draws over the other systems.
        /// </summary>
        public static ParticleSystem Core =>
            P(ref core, "DeidaraCore", true, 1.2f, 3005, 0f, 2f, AnimationCurve.EaseInOut(0f, 0.7f, 1f, 1.25f),
                Fx.Grad(0f, new Color(1f, 1f, 0.97f, 1f), 0.45f, new Color(1f, 0.95f, 0.78f, 0.9f),
                    1f, new Color(1f, 0.8f, 0.45f, 0f)), 0.22f);
        /// <summary>
        /// Additive sparks that fall under gravity 0.9, shrink to 0.3×, and are capped at 1.5% of
        /// the screen.
        /// </summary>
        public static ParticleSystem Embers =>
            P(ref embers, "DeidaraEmbers", true, 0.4f, 3004, 0.9f, 1.2f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f),
                Fx.Grad(0f, new Color(1f, 0.95f, 0.7f, 1f), 0.5f, new Color(1f, 0.6f, 0.2f, 0.9f),
                    1f, new Color(0.8f, 0.25f, 0.05f, 0f)), 0.015f);

        /// Crack sounds: at most four within 0.12 s of unscaled time, cycling four variants.
        private static readonly Queue<float> cracks = new Queue<float>();
        /// <summary>
        /// Sliding-window limit on crack sounds using unscaled time. For example, calls at 0, 0.03,
        /// 0.06 and 0.09 s fill the window, so a call at 0.10 s is dropped; at 0.13 s the 0 s entry
        /// is older than 0.12 s and is removed, so that call plays.
        /// </summary>
        public static void Crack(GameObject at, float vol)
        {
            var now = Time.unscaledTime;
            while (cracks.Count > 0 && now - cracks.Peek() > 0.12f) { cracks.Dequeue(); }
            // A dropped call is not queued, so it does not extend the window.
            if (cracks.Count >= 4) { return; }
            cracks.Enqueue(now);
            // The slot is used even when `at` is missing; the variant index only advances when a
            // sound is played.
            if (at) { NearSound(at.transform.position, 5f, 2f, "Snap" + (crackVar++ % 4)); }
        }
        private static int crackVar;
        public static int LiveLights;
        /// <summary>
        /// Counts booms that actually played; only Boom increments it.
        /// </summary>
        public static int Booms;
        private static float lastBoom = -9f;
        public static float BoomGap = 0.055f;

        /// A boom sound, skipped when the last one played less than BoomGap ago.
        public static void Boom(Vector3 at)
        {
            // Scaled game time, unlike Crack. With BoomGap 0.055, a boom at 1.00 s plays, one at
            // 1.03 s is skipped, and one at 1.06 s plays. The initial -9 lets the first boom
            // through.
            var now = Time.time;
            // If the clock reads earlier than the last boom, the gap test is bypassed so a boom
            // still plays.
            if (now - lastBoom < BoomGap && now >= lastBoom) { return; }
            lastBoom = now;
            Booms++;
            NearSound(at, 6f, 1f, "Boom");
        }

        /// Blasts in the last 100ms.
        private static readonly Queue<float> recent = new Queue<float>();
        /// <summary>
        /// Returns how many blasts, this one included, fall within the last 0.1 s of game time, so
        /// the result is always at least 1. For example, blasts at 0, 0.05 and 0.12 s make the
        /// third call drop the 0 s entry and return 2.
        /// </summary>
        public static int NoteBlast()
        {
            var now = Time.time;
            recent.Enqueue(now);
            while (recent.Count > 0 && now - recent.Peek() > 0.1f) { recent.Dequeue(); }
            return recent.Count;
        }

        /// Stable per-position noise seed.
        public static float Seed(Vector3 p)
        {
            // Each axis is scaled, truncated to an int and multiplied by a large constant,
            // wrapping on overflow in C#'s default unchecked context. The three are XORed, and the
            // low 16 bits are divided by 65535, giving a value in 0..1. Points in the same
            // truncation cell, about 1/73 unit along x, share a seed.
            return ((((int)(p.x * 73.1f) * 92837111) ^ ((int)(p.y * 41.7f) * 689287499) ^
                     ((int)(p.z * 19.3f) * 283923481)) & 0xFFFF) / 65535f;
        }

        /// A blast's audio reads as if it came from at most ~maxDist away toward its real position.
        public static GameObject NearSound(Vector3 at, float maxDist, float life, params string[] keys)
        {
            // The holder carries the sounds and is destroyed after `life` seconds.
            var holder = new GameObject("DeidaraNearSound");
            var cam = Fx.Cam();
            var pos = at;
            if (cam) {
                var cp = cam.transform.position;
                var d = at - cp;
                var mag = d.magnitude;
                // Pulls the source along the camera-to-blast line. For example, a blast 30 units
                // away with maxDist 6 plays from 6 units toward it. The mag > maxDist test also
                // rules out dividing by zero. Without a camera the real position is used.
                if (mag > maxDist) { pos = cp + d / mag * maxDist; }
            }
            holder.transform.position = pos;
            foreach (var k in keys) {
                // Every key plays on the same holder, so they share the adjusted position.
                Snd.Sfx(k, holder);
            }
            UnityEngine.Object.Destroy(holder, life);
            return holder;
        }

        /// A shadowless point light, off until the caller raises it. `pixel` forces per-pixel
        /// rendering, otherwise it is a vertex light.
        public static Light FlashLight(GameObject host, float range, Color c, bool pixel = false)
        {
            // Adds a new Light to `host` on every call; the host owns it from then on.
            var l = host.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = range;
            l.intensity = 0f;
            l.color = c;
            l.shadows = LightShadows.None;
            l.renderMode = pixel ? LightRenderMode.ForcePixel : LightRenderMode.ForceVertex;
            return l;
        }

        /// Ignition pops at both hands, plus a few clay fragments between them. `fwd` is flattened
        /// to the horizontal.
        public static void HandPop(Vector3 l, Vector3 r, Vector3 fwd)
        {
            // After flattening, a direction that is near vertical (squared length ≤ 1e-4) falls
            // back to world forward, so the offsets below always have a direction.
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 1e-4f ? fwd.normalized : Vector3.forward;
            // Per hand: two core flashes, two fire puffs, five embers thrown mostly forward at 3
            // to 6 units/s, and one rising smoke puff.
            foreach (var h in new[] { l, r }) {
                var p = h + fwd * 0.12f;
                Fx.One(Core, p, Vector3.zero, 0.5f, 0.2f, 0f);
                Fx.One(Core, p + fwd * 0.1f, fwd * 0.4f, 0.36f, 0.24f, 0f);
                Fx.One(Fire, p + fwd * 0.08f, fwd * 1.1f, 0.48f, 0.26f, 0f);
                Fx.One(Fire, p, UnityEngine.Random.insideUnitSphere * 0.5f + fwd * 0.5f, 0.36f, 0.3f, 0f);
                for (var i = 0; i < 5; i++) {
                    Fx.One(Embers, p, fwd * UnityEngine.Random.Range(3f, 6f) + UnityEngine.Random.insideUnitSphere * 2.2f,
                        UnityEngine.Random.Range(0.05f, 0.075f), UnityEngine.Random.Range(0.18f, 0.3f), 0f);
                }
                Fx.One(Smoke, p + fwd * 0.15f, fwd * 0.7f + Vector3.up * 0.35f, 0.42f, 0.45f, 30f);
            }
            // Three small shards from the point between the hands, slightly forward.
            Fragments((l + r) * 0.5f + fwd * 0.25f, 3, 4f, 0.38f);
        }

        /// <summary>
        /// Chunk mesh and clay material, shared by Fragments and Blob and built on first use by
        /// either one.
        /// </summary>
        private static Mesh chunk;
        private static Material clayChunk;
        /// <summary>
        /// Sphere mesh taken from a Unity primitive, kept after the primitive is destroyed.
        /// </summary>
        private static Mesh smooth;
        /// Scattered clay shards that fly off, tumble and shrink away.
        public static void Fragments(Vector3 at, int n, float speed, float size)
        {
            if (!chunk) {
                chunk = BuildChunk();
                clayChunk = Rigs.Clay;
            }
            for (var i = 0; i < n; i++) {
                // Each shard is its own object on the debris layer, with a box collider, a
                // 0.2-mass rigidbody and a ShrinkAway lasting 0.8 to 1.3 s.
                var fb = new GameObject("DeidaraFragment") { layer = LayerIndex.debris.intVal };
                var o = UnityEngine.Random.onUnitSphere;
                // Forces the offset upward: y becomes between 0.25 and 1.05, so a sphere sample
                // with y = -0.6 becomes 0.73 and shards never start or fly downward.
                o.y = Mathf.Abs(o.y) * 0.8f + 0.25f;
                fb.transform.position = at + o * 0.3f;
                fb.transform.rotation = UnityEngine.Random.rotation;
                // Scale is 0.5 to 1.1 times `size`, on top of the chunk mesh's own radius of 0.13
                // to 0.2.
                fb.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.5f, 1.1f) * size;
                fb.AddComponent<MeshFilter>().sharedMesh = chunk;
                var mr = fb.AddComponent<MeshRenderer>();
                mr.sharedMaterial = clayChunk;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                fb.AddComponent<BoxCollider>();
                var frb = fb.AddComponent<Rigidbody>();
                frb.mass = 0.2f;
                // Renormalised because y was changed; the speed is 50 to 100% of `speed`.
                frb.velocity = o.normalized * speed * UnityEngine.Random.Range(0.5f, 1f);
                frb.angularVelocity = UnityEngine.Random.insideUnitSphere * 14f;
                fb.AddComponent<ShrinkAway>().life = UnityEngine.Random.Range(0.8f, 1.3f);
            }
        }

        /// A smooth clay lump: a sphere mesh with the clay material, optionally parented.
        public static GameObject Blob(Transform parent, float size)
        {
            // Also builds the chunk, because that step is what fetches the clay material used
            // here.
            if (!chunk) {
                chunk = BuildChunk();
                clayChunk = Rigs.Clay;
            }
            if (!smooth) {
                var s = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                smooth = s.GetComponent<MeshFilter>().sharedMesh;
                // Only the temporary primitive object is destroyed; the sphere mesh it used stays
                // in `smooth`.
                UnityEngine.Object.Destroy(s);
            }
            var go = new GameObject("DeidaraClayLump");
            // With `false` the lump keeps local values under the parent; with no parent it sits at
            // the world origin.
            if (parent) { go.transform.SetParent(parent, false); }
            // Unity's primitive sphere has a diameter of 1, so the lump's diameter is 0.32 × size.
            go.transform.localScale = Vector3.one * size * 0.32f;
            go.AddComponent<MeshFilter>().sharedMesh = smooth;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = clayChunk;
            // Unlike the shards, lumps cast shadows.
            mr.shadowCastingMode = ShadowCastingMode.On;
            return go;
        }

        private static Mesh BuildChunk()
        {
            // an icosahedron with jittered radii, flat-shaded faces and random UVs
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var rnd = new System.Random(5);
            var uvs = new List<Vector2>();
            // Golden ratio: these twelve points are the corners of a regular icosahedron.
            var t = (1f + Mathf.Sqrt(5f)) / 2f;
            var basev = new[] {
                new Vector3(-1, t, 0), new Vector3(1, t, 0), new Vector3(-1, -t, 0), new Vector3(1, -t, 0),
                new Vector3(0, -1, t), new Vector3(0, 1, t), new Vector3(0, -1, -t), new Vector3(0, 1, -t),
                new Vector3(t, 0, -1), new Vector3(t, 0, 1), new Vector3(-t, 0, -1), new Vector3(-t, 0, 1)
            };
            // Twenty triangles, as 60 indices into basev.
            var faces = new[] {
                0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8, 3, 9, 4, 3,
                4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1
            };
            var vs = new Vector3[12];
            for (var i = 0; i < 12; i++) {
                // Each corner is pushed to a radius of 0.13 to 0.20; seed 5 makes every built
                // chunk identical.
                vs[i] = basev[i].normalized * (0.13f + (float)rnd.NextDouble() * 0.07f);
            }
            for (var i = 0; i < faces.Length; i += 3) {
                // Every face gets its own three vertices, 60 in all, so RecalculateNormals gives
                // one normal per face and the chunk looks faceted.
                var b = verts.Count;
                for (var k = 0; k < 3; k++) {
                    verts.Add(vs[faces[i + k]]);
                    uvs.Add(new Vector2((float)rnd.NextDouble(), (float)rnd.NextDouble()));
                }
                tris.Add(b);
                tris.Add(b + 1);
                tris.Add(b + 2);
            }
            var m = new Mesh();
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// A looping puff cloud under `parent`, denser for larger radii, that stops emitting after
        /// `seconds`.
        public static ParticleSystem Cloud(Transform parent, float radius, float seconds)
        {
            // The cloud object is a child of `parent` and lifts with it, placed a quarter of the
            // radius above it.
            var go = new GameObject("DeidaraC4Cloud");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.up * (radius * 0.25f);
            var ps = go.AddComponent<ParticleSystem>();
            // A freshly added system can start playing, and Unity does not allow duration and
            // similar settings to change while it plays, so the system is stopped and cleared
            // first.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = true;
            m.duration = 1f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(2.6f, 3.6f);
            m.startSize = new ParticleSystem.MinMaxCurve(radius * 0.3f, radius * 0.5f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 1.2f);
            // Overwritten below once the density is known.
            m.maxParticles = 220;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            m.gravityModifier = -0.01f;
            m.startColor = Fx.Enc(new Color(0.93f, 0.92f, 0.88f, 0.16f));
            // particle count and rate scale with the radius (1x..2x)
            var density = Mathf.Clamp(radius / 13f, 1f, 2f);
            m.maxParticles = (int)(220f * density);
            var emission = ps.emission;
            emission.rateOverTime = 26f * density;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Hemisphere;
            sh.radius = radius * 0.8f;
            // Turns the hemisphere from its default axis so it opens upward from the parent.
            sh.rotation = new Vector3(-90f, 0, 0);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // Alpha fades in by a quarter of each particle's life, holds near 0.8, and fades out
            // by the end.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.25f),
                    new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0, 1) });
            col.color = g;
            var so = ps.sizeOverLifetime;
            so.enabled = true;
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.7f, 1f, 1.25f));
            var pr = go.GetComponent<ParticleSystemRenderer>();
            // A new material is made for each cloud.
            pr.sharedMaterial = Fx.Soft3D(Fx.AlphaTex(Puff), 0.4f, -1, true);
            pr.shadowCastingMode = ShadowCastingMode.Off;
            // An initial burst so the cloud appears at once, before the rate fills it in.
            ps.Emit((int)(60f * density));
            ps.Play();
            // StopAfter gets an absolute game-time deadline, not a duration.
            go.AddComponent<StopAfter>().at = Time.time + seconds;
            return ps;
        }

        public static float C0RingTime = 2f;
        public static float C0Gather = 0.45f;
        public static ParticleSystem ChalkMark => P(ref chalkMark, "DeidaraChalkMark", false, 2.5f,
            3002, 0f, 1.8f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.3f),
            Fx.Grad(0f, new Color(0.97f, 0.96f, 0.92f, 0f), 0.12f, new Color(0.97f, 0.96f, 0.92f, 0.85f),
                0.6f, new Color(0.95f, 0.94f, 0.9f, 0.5f), 1f, new Color(0.95f, 0.94f, 0.9f, 0f)), 0.5f);
        /// <summary>
        /// Backing fields for the remaining pooled getters above.
        /// </summary>
        private static ParticleSystem chalkMark;
        private static ParticleSystem chalk;
        private static ParticleSystem column;
        private static ParticleSystem ball;
        private static ParticleSystem dirt;
        private static ParticleSystem cap;
        private static ParticleSystem dustDark;
        private static ParticleSystem core;
        /// A ring of chalk marks around the body's feet, drifting outward.
        public static void ChalkRing(CharacterBody b)
        {
            // Radius floored at 0.7, with the ring at least 1.6 units out. For example, a body of
            // radius 1 gives a ring radius of 2.2, and each mark gets size max(0.9, 0.7) = 0.9.
            var r = Mathf.Max(0.7f, b.radius);
            var cen = b.footPosition + Vector3.up * 0.3f;
            var ringR = Mathf.Max(1.6f, r * 2.2f);
            for (var i = 0; i < 16; i++) {
                // Sixteen evenly spaced slots, each nudged forward by up to 40% of a slot so the
                // ring looks uneven.
                var ang = (i + UnityEngine.Random.value * 0.4f) / 16f * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                // Each mark drifts outward along its own direction at 1.1 × the ring radius per
                // second, with a slight lift.
                Fx.One(ChalkMark, cen + dir * ringR, dir * ringR * 1.1f + Vector3.up * 0.2f,
                    Mathf.Max(0.9f, r * 0.7f), 1.1f, 10f);
            }
        }

        /// A burst of chalk dust around the body plus a couple of rising chalk marks.
        public static void ChalkPulse(CharacterBody b)
        {
            var c = b.corePosition;
            var r = Mathf.Max(0.7f, b.radius);
            // Five chalk puffs start near the body's surface and drift outward and up, sized 1 to
            // 1.5 times the radius.
            for (var i = 0; i < 5; i++) {
                var dir = UnityEngine.Random.onUnitSphere;
                Fx.One(Chalk, c + dir * r * 0.8f, dir * r * 0.4f + Vector3.up * 0.6f,
                    r * UnityEngine.Random.Range(1f, 1.5f), UnityEngine.Random.Range(0.8f, 1.1f), 30f);
            }
            // Two chalk marks start inside and above the body and rise at 1.2 to 2 units/s with
            // little sideways drift.
            for (var i = 0; i < 2; i++) {
                var o = UnityEngine.Random.insideUnitSphere;
                Fx.One(ChalkMark, c + o * r + Vector3.up * r * 0.5f,
                    new Vector3(o.x, 0, o.z) * 0.4f + Vector3.up * UnityEngine.Random.Range(1.2f, 2f),
                    UnityEngine.Random.Range(0.25f, 0.4f), UnityEngine.Random.Range(1.4f, 2f), 60f);
            }
        }
    }
}
