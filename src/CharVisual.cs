using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeidaraMod
{
    // The character's visual on its model: the pack's rig under Presentation/Rig, one outfit per skin,
    // base clips that follow the body's motion, gestures over them, and the dragon ride.
    public sealed class CharVisual : MonoBehaviour
    {
        const string Prefix = "ddr00t0 ";
        // Skin ids in loadout order: Akatsuki, Casual, No Cloak, Edo Tensei.
        public static readonly int[] SkinOrder = { 0, 1, 2, 3 };
        static readonly string[] SkinTokens = { "AKATSUKI", "CASUAL", "NOCLOAK", "TRAVEL" };
        public static SkinDef[] SharedSkins;
        // Deidara's body index, known once the catalogs exist; the lobby display reads his skin with it.
        static BodyIndex bodyIndex = BodyIndex.None;

        public Transform Presentation, Rig, HandR;
        public Animation Anim;
        public Transform[] bones;
        // Outfit mesh per skin id; only the worn one is active.
        public GameObject[] outfits;
        public bool display;
        // Set by Ragdoll: the rig is left to physics.
        public bool Dying;
        public CharacterBody body;
        public readonly RideRig Ride = new RideRig();

        sealed class Playing
        {
            public Gesture g;
            public AnimationState upper, legs;
            public float start, end, fade;
        }
        readonly List<Playing> gestures = new List<Playing>();
        string baseClip;
        int worn = -1;

        // The casual outfit is his younger self, who has his own lobby line.
        public static bool IsKid(int skinId) => skinId == 1;

        public static CharVisual Find(CharacterBody b)
        {
            var model = b && b.modelLocator ? b.modelLocator.modelTransform : null;
            return model ? model.GetComponent<CharVisual>() : null;
        }

        public static void Build(GameObject model, bool display)
        {
            var v = model.AddComponent<CharVisual>();
            v.display = display;
            v.Presentation = new GameObject("Presentation").transform;
            v.Presentation.SetParent(model.transform, false);
            v.Rig = Rigs.Make("Deidara", v.Presentation, null, null, out v.bones).transform;
            v.Rig.name = "Rig";
            v.Anim = v.Rig.GetComponent<Animation>();
            v.HandR = v.Bone("r hand");
            var hair = new List<Transform>();
            foreach (var b in v.bones) if (b.name.Contains("hair")) hair.Add(b);
            var all = v.Rig.GetComponentsInChildren<Transform>(true);
            v.outfits = new GameObject[SkinOrder.Length];
            for (int i = 0; i < SkinOrder.Length; i++)
            {
                v.outfits[i] = v.Rig.Find("outfit" + SkinOrder[i]).gameObject;
                // Casual, No Cloak and Edo Tensei wear the waist hair; the chain lives on their outfit.
                if (SkinOrder[i] > 0) HairChain.Attach(v.outfits[i], SkinOrder[i], hair.ToArray(), v.Rig, all);
            }
            v.Wear(0);
            // The game offers the skins of the model's skin controller; both models get the one set.
            var controller = model.GetComponent<ModelSkinController>();
            if (!controller) controller = model.AddComponent<ModelSkinController>();
            if (SharedSkins != null) { controller.skins = SharedSkins; return; }
            SharedSkins = controller.skins = new SkinDef[SkinOrder.Length];
            for (int i = 0; i < SkinOrder.Length; i++)
            {
                var s = ScriptableObject.CreateInstance<SkinDef>();
                s.name = "DeidaraSkin" + SkinTokens[i];
                s.nameToken = "DEIDARA_SKIN_" + SkinTokens[i];
                s.icon = Media.Icon("skin_" + SkinTokens[i].ToLowerInvariant());
                s.rootObject = model;
                SharedSkins[i] = s;
            }
        }

        public static void InstallRules()
        {
            bodyIndex = BodyCatalog.FindBodyIndex(Plugin.Body);
        }

        public Transform Bone(string name)
        {
            foreach (var t in bones) if (t.name == Prefix + name) return t;
            return null;
        }

        // Shows the outfit of the skin at loadout position skin (an unknown one wears the first).
        void Wear(int skin)
        {
            if (skin == worn) return;
            worn = skin;
            int id = skin >= 0 && skin < SkinOrder.Length ? SkinOrder[skin] : SkinOrder[0];
            for (int i = 0; i < outfits.Length; i++) outfits[i].SetActive(SkinOrder[i] == id);
        }

        void Awake() { body = GetComponentInParent<CharacterBody>(); }

        void Start()
        {
            if (body) Wear((int)body.skinIndex);
            if (!display) return;
            // The lobby holds the character-select pose.
            Anim["charsel11"].wrapMode = WrapMode.ClampForever;
            Anim.Play("charsel11");
        }

        void Update()
        {
            if (Dying) return;
            if (display)
            {
                var user = LocalUserManager.GetFirstLocalUser();
                if (user != null && user.userProfile != null && bodyIndex != BodyIndex.None)
                    Wear((int)user.userProfile.loadout.bodyLoadoutManager.GetSkinIndex(bodyIndex));
            }
            bool still = true;
            if (body)
            {
                var m = DeidaraRemoteMotion.For(body);
                Vector3 vel = m.Velocity;
                float h = new Vector2(vel.x, vel.z).magnitude;
                still = m.Grounded && h < 0.5f;
                string want = DragonRide.Mounted(body) ? Ride.Clip(vel)
                    : m.Grounded ? (h < 0.5f ? "nut0" : m.Sprinting ? "run1" : "run0")
                    : vel.y > 0f ? (m.Jumps > 1 ? "jmp1" : "jmp0") : "fal0";
                if (want != baseClip)
                {
                    baseClip = want;
                    Anim.CrossFade(want, 0.15f);
                }
            }
            float now = Time.time;
            for (int i = gestures.Count - 1; i >= 0; i--)
            {
                var p = gestures[i];
                var g = p.g;
                float a = now - p.start;
                if (now >= p.end)
                {
                    Pose(p.upper, 0f, 0f);
                    Pose(p.legs, 0f, 0f);
                    gestures.RemoveAt(i);
                    continue;
                }
                float w = Mathf.Min(g.fadeIn > 0f ? a / g.fadeIn : 1f, p.fade > 0f ? (p.end - now) / p.fade : 1f);
                w = Mathf.Clamp01(w);
                float t = Frame(g, a) / 30f;
                bool legs = g.fullBodyWhenStill && still || a >= g.legsFrom && a < g.legsUntil;
                Pose(p.upper, t, w);
                Pose(p.legs, t, legs ? w : 0f);
            }
        }

        // Runs after the animation pass has sampled this frame's pose.
        void LateUpdate()
        {
            if (Dying) return;
            Ride.Capture(this);
            Ride.Tick(this);
        }

        static void Pose(AnimationState s, float time, float weight)
        {
            s.enabled = weight > 0f;
            s.weight = weight;
            s.time = time;
            s.speed = 0f;
        }

        // Clip frame at age a: start to end over playSeconds with hitF at hitFrac of it, then on to tailF
        // over tailSeconds, then held.
        static float Frame(Gesture g, float a)
        {
            if (a >= g.playSeconds)
                return g.tailSeconds > 0f ? Mathf.Lerp(g.endF, g.tailF, (a - g.playSeconds) / g.tailSeconds) : g.endF;
            float u = a / g.playSeconds;
            if (g.hitFrac > 0f && g.hitFrac < 1f)
                return u < g.hitFrac ? Mathf.Lerp(g.startF, g.hitF, u / g.hitFrac)
                                     : Mathf.Lerp(g.hitF, g.endF, (u - g.hitFrac) / (1f - g.hitFrac));
            return Mathf.Lerp(g.startF, g.endF, u);
        }

        // Plays g over the base clips on layer 1: the upper body always, the legs when g says so. Gestures
        // already playing hand over within blendIn.
        public void PlayGesture(Gesture g, float blendIn)
        {
            if (Anim[g.clip] == null) return;
            float now = Time.time;
            gestures.RemoveAll(p => p.g.clip == g.clip);
            foreach (var p in gestures)
                if (p.end > now + blendIn) { p.end = now + blendIn; p.fade = blendIn; }
            string legs = g.clip + " legs";
            if (Anim[legs] == null)
            {
                // One state per half of the body, split at the spine.
                Anim.AddClip(Anim.GetClip(g.clip), legs);
                Anim[g.clip].layer = Anim[legs].layer = 1;
                Anim[g.clip].AddMixingTransform(Bone("spine"));
                Anim[legs].AddMixingTransform(Bone("trall"), false);
                Anim[legs].AddMixingTransform(Bone("pelvis"), false);
                Anim[legs].AddMixingTransform(Bone("l thigh"));
                Anim[legs].AddMixingTransform(Bone("r thigh"));
            }
            gestures.Add(new Playing { g = g, upper = Anim[g.clip], legs = Anim[legs], start = now, end = now + g.duration, fade = g.fadeOut });
        }

        public void EndGesture(Gesture g, float fadeOut)
        {
            float now = Time.time;
            foreach (var p in gestures)
                if (p.g == g && p.end > now + fadeOut) { p.end = now + fadeOut; p.fade = fadeOut; }
        }
    }
}
