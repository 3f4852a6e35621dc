/*
 * Registers a playable survivor through BepInEx and R2API. Awake binds config, loads media and
 * sound, and installs hooks. It then calls Build, which clones base-game prefabs into the body,
 * display and master and lets SkillSetup fill the static Skills and Families lists. Only after
 * that does it subscribe a Provider that copies those static lists into a content pack when the
 * game collects content, so everything must be added during Build. DeidaraSelectionVoice polls the
 * lobby for each local player's chosen body, voice language and skin and posts a matching Wwise
 * voice event whenever that choice changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using EntityStates;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace DeidaraMod
{
    /// <summary>
    /// BepInEx loads the listed plugins before this one, and the network attribute requires every
    /// player in a lobby to run this mod with the same version string.
    /// </summary>
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.recalculatestats")]
    [BepInDependency("com.bepis.r2api.sound")]
    [BepInDependency("com.KingEnderBrine.ExtraSkillSlots")]
    [BepInPlugin(Id, "Deidara", Version)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Id is both the plugin GUID and the content pack identifier, returned by
        /// Provider.identifier and written into the pack by reflection.
        /// </summary>
        public const string Id = "garvedex.Deidara";
        public const string Version = "0.8.4";
        /// <summary>
        /// Instance and Log are set first in Awake; other classes in this file log through Log, so
        /// none of them may run before Awake.
        /// </summary>
        public static Plugin Instance;
        public static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Assigned once in Build and read later by the Provider and by the selection voice, which
        /// looks up Body's index.
        /// </summary>
        public static GameObject Body, Display, Master;
        public static SurvivorDef Survivor;
        /// <summary>
        /// Make and Assign append here, and VoiceLoadout.Register appends through its callbacks;
        /// the Provider snapshots each list with ToArray, so entries added after static content has
        /// loaded never reach the pack.
        /// </summary>
        public static readonly List<SkillDef> Skills = new List<SkillDef>();
        public static readonly List<SkillFamily> Families = new List<SkillFamily>();
        public static readonly List<GameObject> NetworkPrefabs = new List<GameObject>();
        public static readonly List<GameObject> Projectiles = new List<GameObject>();
        public static readonly List<BuffDef> Buffs = new List<BuffDef>();

        /// <summary>
        /// Registered as the pack's entityStateTypes; it includes the main and death states set in
        /// Build and every activation state passed to Make.
        /// </summary>
        public static readonly Type[] StateTypes =
        {
            typeof(DeidaraMain), typeof(DeidaraDeath),
            typeof(DetonatingCombo), typeof(ClayCast), typeof(ClayThrow), typeof(KatsuCast),
            typeof(DragonToggle), typeof(DragonRide), typeof(SnakeDrop),
            typeof(C3Drop), typeof(KaruraCast)
        };

        void Awake()
        {
            Instance = this; Log = Logger;
            // Config must be bound before Build, which reads Tuning values into the body stats and
            // skill descriptions.
            Tuning.Bind(Config);
            Media.Load();
            Snd.Init();
            Inputs.Install();
            WallRun.Install();
            HoldHud.Install();
            gameObject.AddComponent<DeidaraSelectionVoice>();
            // Build runs synchronously here, so the prefabs and static lists are complete before
            // the provider subscribed next can be asked for content.
            Build();
            ContentManager.collectContentPackProviders += add => add(new Provider());
            RecalculateStatsAPI.GetStatCoefficients += ComboSlow.Hook;
            GlobalEventManager.onClientDamageNotified += Lines.OnDamageNotified;
            Logger.LogInfo("DEIDARA_BUILD " + Version + " path=" + Info.Location);
            // onLoad runs after catalogs are built; the second handler logs the body index, skill
            // count, survivor index and skin count, so a registration failure shows in that one
            // line.
            RoR2Application.onLoad += CharVisual.InstallRules;
            RoR2Application.onLoad += delegate { Logger.LogInfo("DEIDARA_READY body=" + BodyCatalog.FindBodyIndex(Body) + " skills=" + Skills.Count + " survivor=" + SurvivorCatalog.FindSurvivorIndex("Deidara") + " skins=" + (CharVisual.SharedSkins != null ? CharVisual.SharedSkins.Length : 0)); };
        }
        /// <summary>
        /// Runs once per rendered frame for as long as the plugin object exists.
        /// </summary>
        void Update() { KatsuCounter.Tick(); }

        /// <summary>
        /// These keys must match the tokens assigned to the body and SurvivorDef in Build.
        /// </summary>
        static void Tokens()
        {
            LanguageAPI.Add("DEIDARA_NAME", "Deidara");
            LanguageAPI.Add("DEIDARA_SUBTITLE", "The Mad Bomber");
            LanguageAPI.Add("DEIDARA_DESCRIPTION",
                "Deidara sets the battlefield with explosive clay and chooses the moment it all goes off. Art is an explosion!" +
                "<color=#CCD3E0>\n\n" +
                "< ! > Detonating Combo plants a clay beetle on whatever its finisher shoves away.\n\n" +
                "< ! > C1: tap M2 for spiders that skitter to enemies, hold for birds that fly to your crosshair. Up to 100 charges stay armed.\n\n" +
                "< ! > Katsu! (X) detonates every armed C1 charge and every C4 victim at once.\n\n" +
                "< ! > Ride the C2 dragon (Shift): M1 drops clay snakes that stick to any enemy below, and C3 (C) drops from 15 m or more.\n\n" +
                "< ! > C4 Karura (R) leaves a cloud that arms everything that walks through it.\n\n" +
                "< ! > Death is his final work: C0.</color>");
            LanguageAPI.Add("DEIDARA_OUTRO", "..and so he left, still chasing the perfect explosion.");
            LanguageAPI.Add("DEIDARA_FAIL", "..and so he vanished, in one last work of art.");
            LanguageAPI.Add("DEIDARA_SKIN_AKATSUKI", "Akatsuki");
            LanguageAPI.Add("DEIDARA_SKIN_CASUAL", "Casual");
            LanguageAPI.Add("DEIDARA_SKIN_NOCLOAK", "No Cloak");
            LanguageAPI.Add("DEIDARA_SKIN_TRAVEL", "Edo Tensei");
        }

        /// <summary>
        /// Order matters: tokens and effects come first, and the body is fully configured before
        /// SkillSetup adds skills and state machines to it.
        /// </summary>
        static void Build()
        {
            Tokens();
            Fx.Prepare();
            ClayFx.Prepare();   // clay particle systems + explosion, ready before anything clones them

            // The clone keeps the commando body's components, such as motor, state machines, skill
            // locator and model locator, which the lines below modify.
            Body = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"), "DeidaraBody");
            var b = Body.GetComponent<CharacterBody>();
            b.baseNameToken = "DEIDARA_NAME"; b.subtitleNameToken = "DEIDARA_SUBTITLE";
            // Per-level gains are fixed fractions of the base value: with a base of 100 health,
            // each level adds 30; with a base damage of 12, each level adds 2.4.
            b.baseMaxHealth = Tuning.BaseHealth.Value; b.levelMaxHealth = Tuning.BaseHealth.Value * 0.3f;
            b.baseDamage = Tuning.BaseDamage.Value; b.levelDamage = Tuning.BaseDamage.Value * 0.2f;
            b.baseArmor = Tuning.BaseArmor.Value;
            b.baseRegen = 1f; b.levelRegen = 0.2f;
            b.baseMoveSpeed = Tuning.MoveSpeed.Value; b.sprintingSpeedMultiplier = Tuning.SprintMultiplier.Value;
            b.baseAcceleration = Tuning.Acceleration.Value; b.baseJumpPower = Tuning.JumpPower.Value;
            // A JumpCount of zero or less still gives one jump.
            b.baseJumpCount = Mathf.Max(1, Tuning.JumpCount.Value);
            b.bodyColor = new Color(0.93f, 0.78f, 0.3f);
            b.portraitIcon = Media.Icon("portrait").texture;
            Body.GetComponent<CharacterMotor>().airControl = Tuning.AirControl.Value;
            // Only the machine named Body gets the custom main state; other machines keep the
            // commando's states.
            foreach (var m in Body.GetComponents<EntityStateMachine>())
                if (m.customName == "Body") m.mainStateType = new SerializableEntityStateType(typeof(DeidaraMain));
            Body.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(DeidaraDeath));
            Body.AddComponent<WallRun>();
            Body.AddComponent<DeidaraRemoteMotion>();
            Body.AddComponent<ClayOwner>();

            // The display copy below calls the same builder with true on its own model.
            CharVisual.Build(Body.GetComponent<ModelLocator>().modelTransform.gameObject, false);

            // Must run on the body prefab here, before content loads, because it adds state
            // machines and extra skill slots to it and fills Skills and Families.
            SkillSetup.Build(Body);
            Clay.Build(); C3Doll.Build(); Karura.Build(); UltimateArt.Build(); Disintegrate.Build();

            // Display: a copy of the commando display with its animators switched off.
            Display = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay"), "DeidaraDisplay", false);
            // The search includes inactive children; if no CharacterModel is found, the whole
            // display root is passed to the visual builder instead.
            var displayModel = Display.GetComponentInChildren<CharacterModel>(true);
            CharVisual.Build(displayModel ? displayModel.gameObject : Display, true);
            foreach (var a in Display.GetComponentsInChildren<Animator>(true)) { a.enabled = false; a.runtimeAnimatorController = null; }
            // Strip the commando's sound components from the display.
            foreach (var c in Display.GetComponentsInChildren<Component>(true))
                if (c && (c.GetType().Name == "AkEvent" || c.GetType().Name == "AkAmbient" || c.GetType().Name == "PlaySoundOnEvent"))
                    UnityEngine.Object.DestroyImmediate(c);

            // cachedName is the name that the onLoad log passes to
            // SurvivorCatalog.FindSurvivorIndex.
            Survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            Survivor.name = "DeidaraSurvivor";
            Survivor.cachedName = "Deidara";
            Survivor.bodyPrefab = Body; Survivor.displayPrefab = Display;
            Survivor.displayNameToken = "DEIDARA_NAME"; Survivor.descriptionToken = "DEIDARA_DESCRIPTION";
            Survivor.outroFlavorToken = "DEIDARA_OUTRO"; Survivor.mainEndingEscapeFailureFlavorToken = "DEIDARA_FAIL";
            Survivor.primaryColor = b.bodyColor;
            // Survivors are ordered on the select screen by this value.
            Survivor.desiredSortPosition = 114f;

            // A master cloned from a monster master and pointed at this body; it is registered
            // through masterPrefabs.
            Master = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster"), "DeidaraMonsterMaster");
            Master.GetComponent<CharacterMaster>().bodyPrefab = Body;
        }

        /// <summary>
        /// The content manager calls the three steps in turn: load fills the private pack from the
        /// static lists, generate copies it to the output, and finalize only reports completion.
        /// </summary>
        sealed class Provider : IContentPackProvider
        {
            public string identifier { get { return Id; } }
            readonly ContentPack pack = new ContentPack();
            public System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                // ContentPack.identifier has a non-public setter, so it is fetched with
                // GetSetMethod(true) and invoked by reflection.
                typeof(ContentPack).GetProperty("identifier").GetSetMethod(true).Invoke(pack, new object[] { Id });
                pack.bodyPrefabs.Add(new[] { Body });
                pack.survivorDefs.Add(new[] { Survivor });
                pack.masterPrefabs.Add(new[] { Master });
                // Each ToArray copies the list as it stands at this moment.
                pack.skillDefs.Add(Skills.ToArray());
                pack.skillFamilies.Add(Families.ToArray());
                pack.networkedObjectPrefabs.Add(NetworkPrefabs.ToArray());
                pack.projectilePrefabs.Add(Projectiles.ToArray());
                pack.buffDefs.Add(Buffs.ToArray());
                pack.effectDefs.Add(Fx.Effects.ToArray());
                pack.entityStateTypes.Add(StateTypes);
                args.ReportProgress(1f);
                yield break;
            }
            public System.Collections.IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                ContentPack.Copy(pack, args.output);
                args.ReportProgress(1f);
                yield break;
            }
            public System.Collections.IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
        }
    }

    // Plays the character-select voice line for the local player's chosen language and skin.
    public sealed class DeidaraSelectionVoice : MonoBehaviour
    {
        /// <summary>
        /// Last seen choice key per network user; an entry is only replaced when the key changes,
        /// so each line plays once per change.
        /// </summary>
        readonly Dictionary<NetworkUser, int> choices = new Dictionary<NetworkUser, int>();
        /// <summary>
        /// emitter and playing belong to the one line currently sounding; Stop clears both.
        /// </summary>
        GameObject emitter; uint playing; float nextPoll;
        /// <summary>
        /// Plays counts posted events and LastEvent keeps the latest event name; both are written
        /// only here and are included in the log line.
        /// </summary>
        public static int Plays;
        public static string LastEvent;
        void Update()
        {
            // Outside the lobby, the remembered choices are cleared and any line is stopped, so
            // returning to the lobby plays the line again.
            if (!PreGameController.instance) { if (choices.Count > 0) choices.Clear(); Stop(); return; }
            // Polls every 0.1 s of unscaled time, so a paused or changed time scale does not stall
            // it.
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 0.1f;
            var deidara = BodyCatalog.FindBodyIndex(Plugin.Body);
            foreach (var u in NetworkUser.readOnlyInstancesList)
            {
                if (!u || !u.isLocalPlayer) continue;
                // Falls back to Japanese and skin 0 when there is no local profile or another body
                // is chosen; any exception from reading the loadout is swallowed and leaves these
                // defaults.
                var body = u.bodyIndexPreference; var lang = VoiceLoadout.Lang.Japanese; int skin = 0;
                try { var profile = u.localUser != null ? u.localUser.userProfile : null; if (profile != null && body == deidara) { lang = VoiceLoadout.Get(profile.loadout, body); skin = (int)profile.loadout.bodyLoadoutManager.GetSkinIndex(body); } }
                catch { }
                // An out-of-range skin index passes 0 to IsKid instead of a skin entry.
                var skins = CharVisual.SkinOrder; bool kid = CharVisual.IsKid(skin >= 0 && skin < skins.Length ? skins[skin] : 0);
                // Packs body, language and kid flag into one int: body index 5, language value 1
                // and kid true give (5*2+1)*2+1 = 23.
                int key = ((int)body * 2 + (int)lang) * 2 + (kid ? 1 : 0);
                int old; if (choices.TryGetValue(u, out old) && old == key) continue;
                // The key is stored and the old line stopped before the body check, so switching
                // away silences it and switching back plays it again.
                choices[u] = key; Stop(); if (body != deidara) continue;
                string ev = "Play_Deidara_" + (lang == VoiceLoadout.Lang.English ? "VE_" : "V_") + (kid ? "SelectKid" : "Select");
                LastEvent = ev; var cam = Camera.main;
                emitter = new GameObject("Deidara selection voice");
                // Without a main camera, the emitter stays at the world origin; otherwise it sits
                // one unit in front of the camera.
                if (cam) emitter.transform.position = cam.transform.position + cam.transform.forward;
                emitter.AddComponent<global::AkGameObj>();
                // PostEvent returns the playing ID that Stop uses to end this line early.
                playing = global::AkSoundEngine.PostEvent(ev, emitter);
                Plays++;
                UnityEngine.Object.Destroy(emitter, 4f);
                Plugin.Log.LogInfo("DEIDARA_SELECT_VOICE lang=" + lang + " kid=" + kid + " event=" + ev + " id=" + playing + " plays=" + Plays);
            }
        }
        /// <summary>
        /// Fades the line out over an 80 ms transition, then destroys the emitter shortly after and
        /// resets both fields.
        /// </summary>
        void Stop() { if (playing != 0) global::AkSoundEngine.StopPlayingID(playing, 80); playing = 0; if (emitter) UnityEngine.Object.Destroy(emitter, .1f); emitter = null; }
        void OnDestroy() { Stop(); }
    }

    /// <summary>
    /// Creates every skill def, adds two extra state machines and two extra skill slots to the
    /// body, and gives each slot a one-variant skill family.
    /// </summary>
    public static class SkillSetup
    {
        public static SkillDef Combo, Menagerie, Dragon, Shot, C3, Katsu, Karura;

        /// <summary>One skill in the body's catalog, with its art.</summary>
        static T Make<T>(string key, string title, string description, Type state, string machine, float cooldown, string icon) where T : SkillDef
        {
            var d = ScriptableObject.CreateInstance<T>();
            // skillName also names the ViewablesCatalog node that Assign creates for the family
            // variant.
            d.name = d.skillName = "Deidara_" + key;
            // The key is upper-cased into the token: "m1ride" gives DEIDARA_SKILL_M1RIDE, with
            // DEIDARA_SKILL_M1RIDE_DESC for the description.
            d.skillNameToken = "DEIDARA_SKILL_" + key.ToUpperInvariant();
            d.skillDescriptionToken = d.skillNameToken + "_DESC";
            d.icon = Media.Icon(icon);
            d.activationState = new SerializableEntityStateType(state);
            d.activationStateMachineName = machine;
            d.baseRechargeInterval = cooldown;
            // Single-stock defaults; callers override stock, key-press and interrupt settings
            // after Make returns.
            d.baseMaxStock = 1; d.rechargeStock = 1; d.requiredStock = 1; d.stockToConsume = 1;
            d.fullRestockOnAssign = false;
            // The cooldown starts when the skill is used, not when its state ends.
            d.resetCooldownTimerOnUse = false; d.beginSkillCooldownOnSkillEnd = false;
            d.isCombatSkill = true; d.mustKeyPress = false;
            d.interruptPriority = InterruptPriority.Skill;
            d.cancelSprintingOnActivation = true; d.canceledFromSprinting = false;
            LanguageAPI.Add(d.skillNameToken, title);
            LanguageAPI.Add(d.skillDescriptionToken, description);
            // Every def made here is added to Plugin.Skills, which is how the Provider registers
            // it.
            Plugin.Skills.Add(d);
            return d;
        }

        public static void Build(GameObject body)
        {
            // HandsSkillDef adds M1Gate.Open to CanExecute, so the body's readyAt time can hold
            // the primary back even with no cooldown and no stock cost.
            Combo = Make<HandsSkillDef>("m1", "Detonating Combo",
                "Strike, kick and shove for <style=cIsDamage>" + Pct(Tuning.M1Hit1.Value) + "-" + Pct(Tuning.M1Hit3.Value) +
                "</style>. A grounded finisher <style=cIsUtility>plants a C1 beetle</style> on the enemy it shoves away.", typeof(DetonatingCombo), "Weapon", 0f, "m1_combo");
            Combo.stockToConsume = 0; Combo.requiredStock = 0;
            Combo.interruptPriority = InterruptPriority.Any;             // always available, even mid-sequence
            Combo.cancelSprintingOnActivation = true;
            Menagerie = Make<SkillDef>("m2", "C1: Clay Menagerie",
                "<style=cIsUtility>Tap: spiders. Hold: birds.</style> Tap for <style=cIsUtility>" + Tuning.C1PerVolley.Value + " spiders</style> that skitter to nearby enemies; hold for <style=cIsUtility>birds</style> that fly to your crosshair. Clay clings to what it reaches and stays <style=cIsDamage>armed</style> for Katsu. Up to " + Tuning.C1MaxCharges.Value + " charges.",
                typeof(ClayCast), "Weapon", Tuning.C1Cooldown.Value, "m2_c1");
            // Config stock below 1 is raised to 1.
            Menagerie.baseMaxStock = Mathf.Max(1, Tuning.C1Stock.Value);
            Menagerie.mustKeyPress = true; Menagerie.cancelSprintingOnActivation = false;
            Menagerie.interruptPriority = InterruptPriority.Skill;
            // The Dragon and Katsu skills name these machines, so their states run apart from the
            // Weapon machine used by the other skills.
            AddMachine(body, "Dragon"); AddMachine(body, "Katsu");
            Dragon = Make<DragonSkillDef>("shift", "C2: Clay Dragon",
                "Summon the <style=cIsUtility>C2 dragon</style> and fly. <style=cIsUtility>Jump climbs</style> on wingbeats, <style=cIsUtility>hold Sprint to descend</style>, look and move to steer; tap Sprint for a fast bombing run. <style=cIsUtility>Reactivate to dismount</style>. While mounted, M1 drops <style=cIsUtility>clay snakes</style> that home in on enemies below.",
                typeof(DragonToggle), "Dragon", Tuning.RideCooldown.Value, "shift_c2");
            // With no stock required or consumed, the toggle can be pressed again to dismount; it
            // is also not a combat skill.
            Dragon.requiredStock = 0; Dragon.stockToConsume = 0; Dragon.mustKeyPress = true; Dragon.isCombatSkill = false;
            Dragon.cancelSprintingOnActivation = false;       // holding sprint is how you descend
            Dragon.interruptPriority = InterruptPriority.Any;
            // Shot is built and registered but not put in a slot here; it is kept in the static
            // Shot field.
            Shot = Make<SkillDef>("m1ride", "C1: Clay Snakes",
                "From the saddle, drop <style=cIsUtility>" + Tuning.SnakesPerDrop.Value + " clay snakes</style> that home in on the enemies below (flyers included) and cling to whatever they touch as <style=cIsDamage>armed</style> charges for Katsu (a light bite for " + Pct(Tuning.ShotDamage.Value) + "). " + Tuning.ShotStock.Value + " drops; the tail regrows.",
                typeof(SnakeDrop), "Weapon", Tuning.ShotCooldown.Value, "m1_dragonshot");
            Shot.baseMaxStock = Mathf.Max(1, Tuning.ShotStock.Value);
            Shot.rechargeStock = 1;
            Shot.mustKeyPress = false; Shot.cancelSprintingOnActivation = false;
            Shot.interruptPriority = InterruptPriority.Skill;
            // C3 and Katsu go into the extra slots added below, not into the four standard slots.
            C3 = Make<C3SkillDef>("c", "C3: No. 18",
                "From the dragon, at least <style=cIsUtility>" + Tuning.C3MinHeight.Value.ToString("0") + " m</style> above the ground (the icon lights up when you are high enough): drop a giant clay doll straight down under the dragon that explodes on impact for <style=cIsDamage>" + Pct(Tuning.C3Damage.Value) + "</style> in " + Tuning.C3Radius.Value.ToString("0") + " m, and up through its mushroom cloud. <style=cIsUtility>" + Tuning.C3Cooldown.Value.ToString("0") + " s cooldown</style>.",
                typeof(C3Drop), "Weapon", Tuning.C3Cooldown.Value, "r_c3");
            C3.mustKeyPress = true; C3.interruptPriority = InterruptPriority.Skill; C3.cancelSprintingOnActivation = false;
            Katsu = Make<KatsuSkillDef>("x", "Katsu!",
                "One hand seal: <style=cIsDamage>every armed C1 charge</style> explodes for " + Pct(Tuning.KatsuDamage.Value) + " and every <style=cIsDamage>C4 victim</style> is crushed from inside, <style=cIsUtility>anywhere on the map</style>.",
                typeof(KatsuCast), "Katsu", Tuning.KatsuCooldown.Value, "x_katsu");
            Katsu.mustKeyPress = true; Katsu.interruptPriority = InterruptPriority.Any;
            Katsu.cancelSprintingOnActivation = false; Katsu.isCombatSkill = true;
            Karura = Make<SkillDef>("r", "C4: Karura",
                "Hand seals, then he spits out C4: a giant clay likeness that swells and ruptures into a pale cloud that reaches <style=cIsUtility>" + Tuning.C4Radius.Value.ToString("0") + " m</style>. On foot or from the dragon. Everything that passes through it stays <style=cIsDamage>armed</style> until Katsu crushes it for <style=cIsDamage>" + Pct(Tuning.C4Damage.Value) + "</style>, however far away you are. <style=cIsUtility>" + Tuning.C4Cooldown.Value.ToString("0") + " s cooldown</style>.",
                typeof(KaruraCast), "Weapon", Tuning.C4Cooldown.Value, "c_c4");
            Karura.mustKeyPress = true; Karura.interruptPriority = InterruptPriority.Skill; Karura.cancelSprintingOnActivation = false;

            var locator = body.GetComponent<SkillLocator>();
            // Only the passive's display data is set here, with its own tokens and icon.
            locator.passiveSkill.enabled = true;
            locator.passiveSkill.skillNameToken = "DEIDARA_PASSIVE";
            locator.passiveSkill.skillDescriptionToken = "DEIDARA_PASSIVE_DESC";
            locator.passiveSkill.icon = Media.Icon("passive_art");
            LanguageAPI.Add("DEIDARA_PASSIVE", "C0: Ultimate Art");
            LanguageAPI.Add("DEIDARA_PASSIVE_DESC", "When Deidara truly dies, he becomes his final work: a blast that sweeps the battlefield for <style=cIsDamage>" + Pct(Tuning.C0Damage.Value) + "</style> to enemies. Revives keep it for the real death.");
            // Each slot gets a fresh single-variant family, so the loadout offers no alternatives.
            Assign(locator.primary, Combo, "Primary"); Assign(locator.secondary, Menagerie, "Secondary");
            Assign(locator.utility, Dragon, "Utility"); Assign(locator.special, Karura, "Special");

            // The ExtraSkillSlots component holds two new GenericSkill components; their names are
            // set before Assign gives them families.
            var extras = body.AddComponent<ExtraSkillSlots.ExtraSkillLocator>();
            extras.extraFirst = body.AddComponent<GenericSkill>();
            extras.extraSecond = body.AddComponent<GenericSkill>();
            extras.extraFirst.skillName = "DeidaraKatsu";
            extras.extraSecond.skillName = "DeidaraC3";
            Assign(extras.extraFirst, Katsu, "Katsu");
            Assign(extras.extraSecond, C3, "C3");
            // The callbacks add the voice families and skill defs to the plugin lists, so the
            // Provider registers them with the rest.
            VoiceLoadout.Register(body, "DEIDARA", Media.Icon("voice_jp"), Media.Icon("voice_en"), f => Plugin.Families.Add(f), d => Plugin.Skills.Add(d));
        }

        /// <summary>
        /// Rounds to a whole percent: 1.5 gives "150%", 0.333 gives "33%".
        /// </summary>
        static string Pct(float v) { return (v * 100f).ToString("0") + "%"; }

        /// <summary>A second state machine with its own skills, alongside Body.</summary>
        static void AddMachine(GameObject body, string name)
        {
            // Both the initial and main states are Idle, so the machine rests idle until a skill
            // activates a state on it.
            var sm = body.AddComponent<EntityStateMachine>();
            sm.customName = name;
            sm.initialStateType = new SerializableEntityStateType(typeof(Idle));
            sm.mainStateType = new SerializableEntityStateType(typeof(Idle));
            var net = body.GetComponent<NetworkStateMachine>();
            // The NetworkStateMachine array is read and replaced by reflection so the new machine
            // is included with the body's other networked machines; a null array is treated as
            // empty.
            var arrayField = typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (net && arrayField != null)
            {
                var list = new List<EntityStateMachine>((EntityStateMachine[])arrayField.GetValue(net) ?? new EntityStateMachine[0]); list.Add(sm);
                arrayField.SetValue(net, list.ToArray());
            } else Plugin.Log.LogWarning("DEIDARA_SKILLS no NetworkStateMachine for " + name);
            var death = body.GetComponent<CharacterDeathBehavior>();
            // The machine is appended to the death and hurt behaviours' idle lists, so it is put
            // back to idle along with the others when the body dies or is stunned.
            if (death) { var l = new List<EntityStateMachine>(death.idleStateMachine ?? new EntityStateMachine[0]); l.Add(sm); death.idleStateMachine = l.ToArray(); }
            var hurt = body.GetComponent<SetStateOnHurt>();
            if (hurt) { var l = new List<EntityStateMachine>(hurt.idleStateMachine ?? new EntityStateMachine[0]); l.Add(sm); hurt.idleStateMachine = l.ToArray(); }
        }

        static void Assign(GenericSkill s, SkillDef d, string slot)
        {
            // The family has exactly one variant, whose viewable node uses the def's skillName.
            var fam = ScriptableObject.CreateInstance<SkillFamily>();
            fam.name = "DeidaraFamily" + slot;
            fam.variants = new SkillFamily.Variant[]
            {
                new SkillFamily.Variant { skillDef = d, viewableNode = new ViewablesCatalog.Node(d.skillName, false, null) }
            };
            // The skill family field on GenericSkill is non-public, so it is set by reflection
            // before content loads.
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(s, fam);
            // Each family is added to Plugin.Families for the Provider to register.
            Plugin.Families.Add(fam);
        }
    }
}
