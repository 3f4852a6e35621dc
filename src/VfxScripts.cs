/*
 * Builds short-lived visual effects, a lagging hair bone chain and a charge-progress HUD overlay.
 * The four effect classes do their setup once in Begin, which sets life and spawns particle bursts
 * and quads from data. Three of them then animate a camera-facing or ground-laid quad in
 * LateUpdate from Age, tinting it through a MaterialPropertyBlock. HairChain.Attach samples the
 * rest pose and builds a collider set, and HairChain's LateUpdate then rewinds, smooths, collides
 * and bends the bones each frame. HoldHud.Install creates one persistent overlay whose LateUpdate
 * reads the local body's "Weapon" state machine and drives a reticle ring plus an extra ring and
 * sprite placed on the secondary skill icon.
 */
using System;
using R2API;
using RoR2;
using UnityEngine;

namespace DeidaraMod
{
    /// <summary>
    /// Spark burst: 14 stretched glow particles plus a flash quad that shrinks and fades out over
    /// the first 0.16 of Age.
    /// </summary>
    public sealed class SparkFx : FxBase
    {
        GameObject flash;
        Renderer fr;
        MaterialPropertyBlock mpb;

        protected override void Begin()
        {
            life = 0.4f;
            float k = data.scale;
            Color c = new Color(1f, 0.82f, 0.45f);

            var sp = Fx.Particles(transform, Fx.Glow, c, 0.22f * k, 0.28f, 14f * k, 60);
            var main = sp.main;
            main.gravityModifier = 0.6f;
            var lv = sp.limitVelocityOverLifetime;
            // Velocity above 3*k is damped by a quarter of the excess each step, so the sparks
            // slow down quickly but still travel further at larger scales.
            lv.enabled = true; lv.dampen = 0.25f; lv.limit = 3f * k;
            var pr = sp.GetComponent<ParticleSystemRenderer>();
            // Stretch mode draws each particle lengthened along its velocity, which turns the glow
            // dots into streaks.
            pr.renderMode = ParticleSystemRenderMode.Stretch;
            pr.velocityScale = 0.03f; pr.lengthScale = 1.2f;
            sp.Emit(14);

            flash = Fx.Quad(transform, Fx.Glow, "Flash");
            fr = flash.GetComponent<Renderer>();
            // A property block lets this renderer get its own tint without writing to the Fx.Glow
            // material that other effects also use.
            mpb = new MaterialPropertyBlock();
            mpb.SetColor("_TintColor", new Color(1f, 0.9f, 0.6f, 1f));
            fr.SetPropertyBlock(mpb);
        }

        void LateUpdate()
        {
            // flash only exists once Begin has run, and Unity's bool test is also false once the
            // object is destroyed.
            if (!flash) return;
            var cam = Fx.Cam();
            if (cam) flash.transform.rotation = cam.transform.rotation;
            // t falls linearly from 1 at Age 0 to 0 at Age 0.16 and stays 0 afterwards; Age 0.04
            // gives t 0.75.
            float t = Mathf.Clamp01(1f - Age / 0.16f);
            // Size goes from 0.8*scale at t 1 down to 0.44*scale at t 0; t 0.25 gives sqrt 0.5, so
            // a factor of 0.775.
            flash.transform.localScale = Vector3.one * (0.8f * data.scale)
                                       * (0.55f + 0.45f * Mathf.Sqrt(t));
            // Alpha is t squared, so the flash dims faster than it shrinks: t 0.5 gives alpha
            // 0.25.
            mpb.SetColor("_TintColor", new Color(1f, 0.9f, 0.6f, t * t));
            fr.SetPropertyBlock(mpb);
            flash.SetActive(t > 0f);
        }
    }

    /// <summary>
    /// A single camera-facing quad tinted by data.color that grows while it fades over 0.25 of Age.
    /// </summary>
    public sealed class FlashFx : FxBase
    {
        GameObject q;
        Renderer qr;
        MaterialPropertyBlock mpb;
        Color c;

        protected override void Begin()
        {
            life = 0.3f;
            c = data.color;
            // An alpha of zero or less means no usable colour was given, so white is used;
            // otherwise only the rgb channels are kept, because alpha is driven by t.
            if (c.a <= 0f) c = Color.white;

            q = Fx.Quad(transform, Fx.Glow, "Flash");
            qr = q.GetComponent<Renderer>();
            mpb = new MaterialPropertyBlock();
        }

        void LateUpdate()
        {
            if (!q) return;
            var cam = Fx.Cam();
            if (cam) q.transform.rotation = cam.transform.rotation;
            float t = Mathf.Clamp01(1f - Age / 0.25f);
            // Scale goes from 1.0*scale at Age 0 to 1.4*scale at Age 0.25, and then stays there
            // with alpha 0 until the effect ends.
            q.transform.localScale = Vector3.one * data.scale * (1.4f - 0.4f * t);
            mpb.SetColor("_TintColor", new Color(c.r, c.g, c.b, t));
            qr.SetPropertyBlock(mpb);
        }
    }

    /// <summary>
    /// Ground shockwave: an expanding, fading ring decal plus a donut of dust, debris, a glow puff
    /// and a camera shake.
    /// </summary>
    public sealed class ShockwaveFx : FxBase
    {
        // One shared ring material for all shockwaves.
        static Material sharedRingMat;
        GameObject ringObj;
        Renderer ringR;
        MaterialPropertyBlock mpb;

        protected override void Begin()
        {
            life = 1.1f;
            float k = data.scale;

            // The material is created on the first shockwave and reused afterwards; the
            // per-shockwave tint goes through mpb, so sharing it does not mix colours.
            if (!sharedRingMat) sharedRingMat = Fx.Additive(Fx.Ring);
            ringObj = Fx.Quad(transform, sharedRingMat, "Shockwave");
            ringR = ringObj.GetComponent<Renderer>();
            mpb = new MaterialPropertyBlock();

            // These are world-space settings: the 90 degree x rotation lays the quad flat, and it
            // sits 0.15 above the origin.
            ringObj.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            ringObj.transform.position = data.origin + Vector3.up * 0.15f;

            var dust = Fx.Particles(transform, Fx.SmokeMat, new Color(0.72f, 0.64f, 0.54f, 0.6f),
                                    2.6f, 0.95f, 6f, 30);
            var sh = dust.shape;
            // The donut is rotated -90 on x so that it lies horizontal, and dust spawns on a ring
            // of radius 0.45*k around the impact.
            sh.shapeType = ParticleSystemShapeType.Donut;
            sh.radius = k * 0.45f;
            sh.rotation = new Vector3(-90f, 0f, 0f);
            dust.transform.rotation = Quaternion.identity;
            dust.transform.position = data.origin + Vector3.up * 0.6f;
            var dm = dust.main;
            dm.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            // The small negative gravity makes the dust rise slowly instead of falling.
            dm.gravityModifier = -0.05f;
            var dso = dust.sizeOverLifetime;
            dso.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.EaseInOut(0f, 0.5f, 1f, 1.5f));
            // The dust count is 2.2*k clamped to 10..24: k 2 gives 10, k 5 gives 11, and k 20
            // gives 24.
            dust.Emit(Mathf.RoundToInt(Mathf.Clamp(k * 2.2f, 10f, 24f)));

            // The debris count is 1.4*k clamped to 6..14, so k 5 gives 7 pieces.
            Fx.Debris(data.origin, k * 0.35f,
                      Mathf.RoundToInt(Mathf.Clamp(k * 1.4f, 6, 14)), 7f, 1f, 1f);
            Fx.Particles(transform, Fx.Glow, new Color(1f, 0.85f, 0.55f),
                         k * 1.1f, 0.18f, 0f, 2).Emit(1);
            ShakeEmitter.CreateSimpleShakeEmitter(data.origin,
                new Wave { amplitude = 1.1f, frequency = 26f }, 0.32f, 45f, true);
        }

        void LateUpdate()
        {
            if (!ringObj) return;
            // The ring animation uses only the first 0.55 of the 1.1 life; after that the ring
            // sits at full size with alpha 0.
            float t = Mathf.Clamp01(Age / 0.55f);
            // The square root makes the ring grow fast early on: Age 0.1375 gives t 0.25, sqrt
            // 0.5, and a scale of 1.0*scale, on the way from 0.5 to 1.5.
            ringObj.transform.localScale = Vector3.one *
                Mathf.Lerp(0.5f, 1.5f, Mathf.Sqrt(t)) * data.scale;
            // Alpha starts at 0.75 and reaches 0 when t reaches 1.
            mpb.SetColor("_TintColor",
                new Color(1f, 0.88f, 0.62f, (1f - t) * 0.75f));
            ringR.SetPropertyBlock(mpb);
        }
    }

    /// <summary>
    /// Smoke puff: a burst of rotating, growing smoke sprites plus one brief glow core.
    /// </summary>
    public sealed class SmokeFx : FxBase
    {
        protected override void Begin()
        {
            life = 0.9f;
            // The scale is floored at 0.5, so a zero or tiny data.scale still gives a visible
            // puff.
            float k = Mathf.Max(0.5f, data.scale);
            var ps = Fx.Particles(transform, Fx.SmokeMat,
                new Color(0.97f, 0.97f, 0.95f, 0.92f), 1.05f * k, 0.7f, 2.6f * k, 40);
            var sh = ps.shape;
            sh.radius = 0.35f * k;
            var main = ps.main;
            main.gravityModifier = -0.1f; // smoke drifts slightly upward
            // A random start rotation in 0..6.28 radians (a full turn) keeps the puffs from
            // looking alike.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            var so = ps.sizeOverLifetime;
            so.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.EaseInOut(0f, 0.55f, 1f, 1.35f));
            // The count is 16 times k clamped to 0.7..1.5: k 0.5 gives 11, k 1 gives 16, and k 3
            // gives 24.
            ps.Emit(Mathf.RoundToInt(16f * Mathf.Clamp(k, 0.7f, 1.5f)));

            // bright core puff right at the bang
            var core = Fx.Particles(transform, Fx.Glow, new Color(1f, 1f, 1f, 0.45f),
                                    1.4f * k, 0.16f, 0f, 2);
            core.Emit(1);
        }
    }

    // Long waist hair: a bone chain that lags behind the body and is pushed
    // out of a set of body and arm colliders.
    [DefaultExecutionOrder(1100)]
    public sealed class HairChain : MonoBehaviour
    {
        // Per-skin switches; static so option changes take effect live.
        public static bool OnCasual = false;
        public static bool OnNoCloak = false;
        public static bool OnEdo = true;
        /// <summary>
        /// Skins 1, 2 and 3 map to their static switches; any other skin value is always off.
        /// </summary>
        public bool On => skin == 3 ? OnEdo : skin == 2 ? OnNoCloak : skin == 1 ? OnCasual : false;
        // Profiling: number of simulated frames and total time spent in them.
        public static int CountActive;
        public static double Ms;

        public int skin;
        public Transform root;
        public Transform[] bones;            // hair bones of the chain
        public Quaternion[] restRot;
        public Transform[] child;            // null = free tail tip
        public Vector3[] tipLocal;           // free tips, bone-local at rest
        public float[] len;                  // rest length to child, <= 0 = skip
        // Contact set: body spheres along the back plus the upper arms.
        public Transform[] colBone;
        public Vector3[] colLocal;
        public Vector3[] colBack;            // body-back on each col bone
        public float[] colRadius;
        /// <summary>
        /// Follow is the decay rate of the lag, HairRadius is added to each collider radius,
        /// MaxBendDeg caps the bend away from rest, and ResetDist is the lag beyond which the
        /// target snaps.
        /// </summary>
        public static float Follow = 12f, HairRadius = 0.035f, MaxBendDeg = 80f, ResetDist = 2.5f;
        /// <summary>
        /// p holds each bone's smoothed target in root-local space, so moving the root carries the
        /// targets along and only lag relative to the root is smoothed. init false makes the next
        /// frame snap to the targets, and posed marks a bend that Rest must undo.
        /// </summary>
        Vector3[] p;
        bool init, posed;

        // Root-space heights of the back colliders, the bone each one rides on,
        // and their radii.
        static readonly float[] Heights = { 1.42f, 1.32f, 1.2f, 1.08f, 0.96f };
        /// <summary>
        /// Index s lines up across Heights, HBones, Radii and the Surface arrays; three of the five
        /// spheres ride on spine1.
        /// </summary>
        static readonly string[] HBones = { "neck", "spine1", "spine1", "spine1", "spine" };
        static readonly float[] Radii   = { .11f, .14f, .13f, .13f, .13f };
        // Root-space z of the back surface at each height, per skin.
        static float[] Surface(int skin) => skin == 3
            ? new[]  { -.155f, -.194f, -.145f, -.132f, -.124f }
            : skin == 1
                ? new[]  { -.078f, -.104f, -.097f, -.094f, -.085f }
            : skin == 2
                ? new[]  { -.055f, -.078f, -.084f, -.078f, -.07f }
                : null;

        /// <summary>
        /// Rest rotations, segment lengths and tip offsets are sampled from the current transforms,
        /// so the extra bones must be in their rest pose when this runs.
        /// </summary>
        public static void Attach(GameObject group, int skin, Transform[] extra,
                                  Transform root, Transform[] rig)
        {
            // Matches rig transforms named "ddr00t0 " followed by the bone name; a null result
            // makes the caller skip that collider.
            Transform Find(string bone) {
                foreach (var t in rig) if (t.name == "ddr00t0 " + bone) return t;
                return null;
            }
            var h = group.AddComponent<HairChain>();
            h.skin = skin; h.root = root; h.bones = extra;

            int n = extra.Length;
            h.restRot = new Quaternion[n];
            h.child = new Transform[n];
            h.tipLocal = new Vector3[n];
            h.len = new float[n];

            var inSet = new System.Collections.Generic.HashSet<Transform>(extra);
            for (int i = 0; i < n; i++) {
                var b = extra[i];
                h.restRot[i] = b.localRotation;
                Transform ch = null; int kids = 0;
                // Only children that are themselves in extra are counted.
                for (int j = 0; j < n; j++) if (extra[j].parent == b) { ch = extra[j]; kids++; }
                if (kids == 1) {
                    h.child[i] = ch;
                    h.len[i] = Vector3.Distance(b.position, ch.position);
                } else if (kids == 0) {       // tail tip
                    // A tip continues the line from its chain parent. With a parent outside the
                    // chain it points away from that parent, and with no parent the direction
                    // works out to straight down.
                    Transform pp = b.parent;
                    var dir = (pp && inSet.Contains(pp))
                        ? (b.position - pp.position)
                        : (b.position - (pp ? pp.position : b.position + Vector3.up));
                    // The tip length is 0.8 of the parent segment inside the chain, otherwise
                    // 0.8*0.12 = 0.096; a 0.1 parent segment gives 0.08.
                    float l = (pp && inSet.Contains(pp) ? dir.magnitude : 0.12f) * 0.8f;
                    // Stored in bone-local space so the tip moves with the bone.
                    h.tipLocal[i] = b.InverseTransformPoint(b.position + dir.normalized * l);
                    h.len[i] = l;
                } else h.len[i] = -1f;        // branching joint is not simulated
            }

            var surf = Surface(skin);
            var colB = new System.Collections.Generic.List<Transform>();
            var colL = new System.Collections.Generic.List<Vector3>();
            var colR = new System.Collections.Generic.List<float>();
            var colK = new System.Collections.Generic.List<Vector3>();
            if (surf != null) for (int s = 0; s < Heights.Length; s++) {
                var b = Find(HBones[s]);
                if (!b) continue;
                // The surface z is negative and adding the radius moves the centre forward, so the
                // sphere's back touches the surface: skin 3, s 0 gives z -0.045 at height 1.42.
                Vector3 pt = new Vector3(0f, Heights[s], surf[s] + Radii[s]);
                // The centre and back direction are converted from root space into the bone's
                // local space, so the spheres follow the spine as it animates.
                colB.Add(b); colL.Add(b.InverseTransformPoint(root.TransformPoint(pt)));
                colR.Add(Radii[s]);
                colK.Add(b.InverseTransformDirection(root.TransformDirection(Vector3.back)));
            }
            // the upper arms push the strands aside as well
            foreach (var an in new[] { "l upperarm", "r upperarm" }) {
                var b = Find(an);
                if (!b) continue;
                // Each arm sphere has radius 0.07 and is centred on the arm bone's origin.
                colB.Add(b); colL.Add(Vector3.zero); colR.Add(0.07f);
                colK.Add(b.InverseTransformDirection(root.TransformDirection(Vector3.back)));
            }
            h.colBone = colB.ToArray(); h.colLocal = colL.ToArray();
            h.colRadius = colR.ToArray(); h.colBack = colK.ToArray();
        }

        /// <summary>
        /// Clearing init makes the first simulated frame after enabling snap instead of easing from
        /// stale targets.
        /// </summary>
        void OnEnable() => init = false;
        void OnDisable() { Rest(); init = false; }

        void Rest()
        {
            if (bones == null) return;
            for (int i = 0; i < bones.Length; i++)
                if (bones[i]) bones[i].localRotation = restRot[i];
            posed = false;
        }

        void LateUpdate()
        {
            if (bones == null || !root) return;
            // When switched off, the bend is undone once and the next switch-on snaps.
            if (!On) { if (posed) Rest(); init = false; return; }
            // CountActive and Ms are shared by all instances and keep accumulating; nothing here
            // resets them.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            CountActive++;
            // Rest() puts every bone back to restRot before anything is read. The bend below is
            // multiplied onto the current world rotation, so without this it would stack on top of
            // last frame's bend and the rest directions read in both loops would already be bent.
            Rest();                           // rewind animated twist before we read

            int n = bones.Length;
            // A changed bone count reallocates p and forces a snap.
            if (p == null || p.Length != n) { p = new Vector3[n]; init = false; }
            // Follow 12 at 60 fps gives keep ≈ 0.819, closing about 18% of the gap per frame
            // whatever the frame rate; a long frame is capped at dt 0.1, giving keep ≈ 0.301.
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
            float keep = Mathf.Exp(-Follow * dt);
            // followers first: each reads its child's REST slot this frame, not
            // the one the child was just tugged to.
            for (int i = 0; i < n; i++) {
                if (len[i] <= 0f) continue;
                var b = bones[i];
                var tgt = root.InverseTransformPoint(
                    child[i] ? child[i].position : b.TransformPoint(tipLocal[i]));
                // The target snaps on the first frame or when the lag exceeds ResetDist (2.5),
                // such as after a teleport.
                if (!init || (p[i] - tgt).sqrMagnitude > ResetDist * ResetDist) p[i] = tgt;
                else p[i] = tgt + (p[i] - tgt) * keep;
            }
            init = true;

            for (int i = 0; i < n; i++) {
                if (len[i] <= 0f) continue;
                var b = bones[i];
                var pos = b.position;
                var rest = (child[i] ? child[i].position : b.TransformPoint(tipLocal[i])) - pos;
                var tgt = root.TransformPoint(p[i]);
                // The body is solid: without this the strand stretches to the
                // follow target and passes straight through the body.
                for (int c = 0; c < colBone.Length; c++) {
                    if (!colBone[c]) continue;
                    var o = colBone[c].TransformPoint(colLocal[c]);
                    // The hair's own thickness is added so the strand stays off the surface rather
                    // than touching it with its centre line.
                    float rr = colRadius[c] + HairRadius;
                    var d = tgt - o;
                    if (d.sqrMagnitude < rr * rr) {
                        var bk = colBone[c].TransformDirection(colBack[c]);
                        // A target on the front side (along < 0) is mirrored to the back side
                        // before it is pushed out. With bk (0,0,-1) and d (0,0,0.05), d becomes
                        // (0,0,-0.05), and the target lands at o + bk*rr.
                        float along = Vector3.Dot(d, bk);
                        if (along < 0f) d -= 2f * along * bk;   // slide, don't stop dead
                        // A target exactly at the centre has no direction, so it is pushed
                        // straight out along the back direction.
                        tgt = o + (d.sqrMagnitude > 1e-8f ? d.normalized : bk) * rr;
                    }
                }
                var cur = tgt - pos;
                // A target on the bone origin gives no direction to aim at, so the bone keeps its
                // rest rotation.
                if (cur.sqrMagnitude < 1e-8f) continue;
                float ang = Vector3.Angle(rest, cur);
                // The slerp fraction lands exactly MaxBendDeg from rest: ang 120 gives 80/120 ≈
                // 0.667, which is 80 degrees.
                if (ang > MaxBendDeg) cur = Vector3.Slerp(rest.normalized,
                                                          cur.normalized, MaxBendDeg / ang);
                // Premultiplying the world rotation turns the rest direction onto cur.
                b.rotation = Quaternion.FromToRotation(rest, cur) * b.rotation;
                // rebuild the slot from the actual bent tail so the bone does not
                // spring back through the body
                p[i] = root.InverseTransformPoint(pos + cur.normalized * len[i]);
            }
            posed = true;
            Ms += sw.Elapsed.TotalMilliseconds;
        }
    }

    // Circular fill around the reticle and the secondary skill icon showing how
    // long the throw has been charging, drawn on its own overlay canvas.
    public sealed class HoldHud : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Single instance, set by Install and checked there so only one overlay exists.
        /// </summary>
        static HoldHud inst;
        static UnityEngine.Sprite ringSprite;
        UnityEngine.Canvas canvas;
        UnityEngine.UI.Image cross, crossBack, iconRing, iconSwap;
        RoR2.UI.SkillIcon icon;
        RoR2.UI.HUD hud;
        bool clicked;   // click sound already played for this press
        float showUntil;        // keep the icon flip visible briefly after a throw
        /// <summary>
        /// The birds value from the last throw, reused while the post-throw window is open.
        /// </summary>
        bool lastBirds;

        /// <summary>
        /// The overlay object survives scene loads, so one HUD serves every stage.
        /// </summary>
        public static void Install()
        {
            if (inst) return;
            var go = new UnityEngine.GameObject("DeidaraHoldHud");
            UnityEngine.Object.DontDestroyOnLoad(go);
            inst = go.AddComponent<HoldHud>();
        }

        /// <summary>
        /// Builds a 128 px white ring texture once and caches it. Radius r is 1 at the edge
        /// midpoints, and alpha is full within 0.0375 of r 0.86 (0.625*1.6 = 1), fading to 0 at
        /// 0.10 away.
        /// </summary>
        static UnityEngine.Sprite Ring()
        {
            if (ringSprite) return ringSprite;
            const int N = 128;
            var tex = new UnityEngine.Texture2D(N, N, UnityEngine.TextureFormat.RGBA32, false);
            var px = new UnityEngine.Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++) {
                    // The +0.5 samples pixel centres so that the ring is symmetric.
                    float fx = x - N * 0.5f + 0.5f, fy = y - N * 0.5f + 0.5f;
                    float r = UnityEngine.Mathf.Sqrt(fx * fx + fy * fy) / (N * 0.5f);
                    float a = UnityEngine.Mathf.Clamp01((1f - UnityEngine.Mathf.Abs(r - 0.86f) / 0.10f) * 1.6f);
                    px[y * N + x] = new UnityEngine.Color32(255, 255, 255, (byte)(a * 255f));
                }
            tex.SetPixels32(px); tex.Apply();
            tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            ringSprite = UnityEngine.Sprite.Create(tex,
                new UnityEngine.Rect(0, 0, N, N), new UnityEngine.Vector2(0.5f, 0.5f));
            return ringSprite;
        }

        static UnityEngine.UI.Image MakeImage(UnityEngine.Transform p, string name,
                                              UnityEngine.Sprite s, UnityEngine.Color c)
        {
            // The RectTransform is given at creation for UI layout; raycastTarget false keeps the
            // overlay from catching clicks.
            var go = new UnityEngine.GameObject(name, typeof(UnityEngine.RectTransform));
            go.transform.SetParent(p, false);
            var img = go.AddComponent<UnityEngine.UI.Image>();
            img.sprite = s; img.color = c; img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Built on the first LateUpdate; once the canvas exists this returns immediately.
        /// </summary>
        void EnsureCross()
        {
            if (canvas) return;
            canvas = gameObject.AddComponent<UnityEngine.Canvas>();
            canvas.renderMode = UnityEngine.RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 50;
            gameObject.AddComponent<UnityEngine.UI.CanvasScaler>().uiScaleMode =
                UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            var sc = GetComponent<UnityEngine.UI.CanvasScaler>();
            sc.referenceResolution = new UnityEngine.Vector2(1920f, 1080f);
            // With matchWidthOrHeight 1 sizes follow screen height, so the 46-unit ring is about
            // 61 px at 1440p.
            sc.matchWidthOrHeight = 1f;

            crossBack = MakeImage(transform, "DeidaraHoldRingBack", Ring(),
                                  new UnityEngine.Color(1f, 1f, 1f, 0.18f));
            crossBack.rectTransform.sizeDelta = new UnityEngine.Vector2(46f, 46f);

            cross = MakeImage(transform, "DeidaraHoldRing", Ring(),
                              new UnityEngine.Color(1f, 0.93f, 0.78f, 0.9f));
            cross.rectTransform.sizeDelta = new UnityEngine.Vector2(46f, 46f);
            // A radial fill from the top, clockwise, maps fillAmount 0..1 onto the arc.
            cross.type = UnityEngine.UI.Image.Type.Filled;
            cross.fillMethod = UnityEngine.UI.Image.FillMethod.Radial360;
            cross.fillOrigin = (int)UnityEngine.UI.Image.Origin360.Top;
            cross.fillClockwise = true;
        }

        // The local body is looked up every frame, since it changes between
        // stages.
        void LateUpdate()
        {
            EnsureCross();
            var user = RoR2.LocalUserManager.GetFirstLocalUser();
            var body = user?.cachedBody;
            // mine needs the local body to be this plugin's body with authority; a null
            // Plugin.Body makes it false.
            bool mine = body && Plugin.Body
                && body.bodyIndex == RoR2.BodyCatalog.FindBodyIndex(Plugin.Body)
                && body.hasEffectiveAuthority;

            // Hold progress comes from the weapon state machine.
            float f = 0f;
            bool show = false, birds = false, active = false;
            if (mine) {
                var sm = RoR2.EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
                var st = sm ? sm.state : null;
                if (st is ClayCast c) {
                    show = true;
                    f = c.HoldProgress;
                    // birds only once the hold is fully charged and the button is still held.
                    birds = f >= 1f && c.StillHeld;
                    active = true;
                } else if (st is ClayThrow th) {
                    birds = th.birds;
                    f = 1f;         // a completed throw shows the icon flip, not
                    active = true;  // a half-empty ring blinking off
                    // Keeps the flip visible for 0.35 s after the throw state is left, reusing
                    // lastBirds.
                    showUntil = UnityEngine.Time.time + 0.35f;
                    lastBirds = birds;
                } else if (UnityEngine.Time.time < showUntil) {
                    birds = lastBirds; f = 1f; active = true;
                }
            }
            // play the click once when the hold completes during this press
            if (show && birds && !clicked) {
                clicked = true;
                RoR2.Util.PlaySound("Play_UI_menuClick", body.gameObject);
            }
            // Outside a cast, clicked resets to false unless a charged throw is still on show.
            if (!show) clicked = birds && active;

            // The reticle ring shows only while charging and hides as soon as the hold is full.
            bool filling = show && f < 1f;
            cross.enabled = crossBack.enabled = filling;
            if (filling) cross.fillAmount = f;

            if (mine) {
                // The icon is searched again when it is missing or bound to a different skill than
                // the current secondary.
                if (!icon || icon.targetSkill != body.skillLocator.secondary) FindIcon(body);
            }
            // iconRing stays null until FindIcon has succeeded.
            if (icon && iconRing) {
                iconRing.enabled = iconSwap.enabled = active;
                if (active) {
                    iconRing.fillAmount = f;
                    iconRing.color = birds
                        ? new UnityEngine.Color(1f, 0.93f, 0.78f, 0.95f)
                        : new UnityEngine.Color(1f, 1f, 1f, 0.75f);
                    iconSwap.sprite = Media.Icon(birds ? "m2_bird" : "m2_spider");
                }
            }
        }

        /// <summary>
        /// Searches the HUD that targets this body for a SkillIcon bound to the secondary, inactive
        /// ones included. It reuses overlay images already parented under that icon, otherwise it
        /// creates them.
        /// </summary>
        void FindIcon(RoR2.CharacterBody body)
        {
            icon = null;
            var huds = RoR2.UI.HUD.readOnlyInstanceList;
            for (int i = 0; i < huds.Count && !icon; i++) {
                var h = huds[i];
                if (!h || h.targetBodyObject != body.gameObject) continue;
                foreach (var si in h.GetComponentsInChildren<RoR2.UI.SkillIcon>(true))
                    if (si.targetSkill == body.skillLocator.secondary) {
                        icon = si; hud = h; break;
                    }
            }
            if (!icon || !icon.iconImage) return;
            var rt = icon.iconImage.rectTransform;
            var found = rt.Find("DeidaraHoldSwap");
            if (found) {
                iconSwap = found.GetComponent<UnityEngine.UI.Image>();
                iconRing = rt.Find("DeidaraHoldIconRing").GetComponent<UnityEngine.UI.Image>();
                return;
            }
            iconSwap = MakeImage(rt, "DeidaraHoldSwap", Media.Icon("m2_spider"), UnityEngine.Color.white);
            Stretch(iconSwap.rectTransform, 0f);
            iconRing = MakeImage(rt, "DeidaraHoldIconRing", Ring(), UnityEngine.Color.white);
            // A pad of -6 insets the ring 6 units from each edge of the icon image.
            Stretch(iconRing.rectTransform, -6f);
            iconRing.type = UnityEngine.UI.Image.Type.Filled;
            iconRing.fillMethod = UnityEngine.UI.Image.FillMethod.Radial360;
            iconRing.fillOrigin = (int)UnityEngine.UI.Image.Origin360.Top;
            iconRing.fillClockwise = true;
            // Both start hidden; LateUpdate enables them only while active.
            iconSwap.enabled = iconRing.enabled = false;
        }

        /// <summary>
        /// Anchors fill the parent; a positive pad grows each side by pad and a negative one
        /// shrinks it.
        /// </summary>
        static void Stretch(UnityEngine.RectTransform r, float pad)
        {
            r.anchorMin = UnityEngine.Vector2.zero;
            r.anchorMax = UnityEngine.Vector2.one;
            r.offsetMin = new UnityEngine.Vector2(-pad, -pad);
            r.offsetMax = new UnityEngine.Vector2(pad, pad);
            r.localScale = UnityEngine.Vector3.one;
        }
    }
}
