// Stand-in for the game's own flow that the example and tests drive: content loading, lobby, survivor choice, a flat stage, spawning, input, key binding and status.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;

namespace RoR2
{
    public static class GameHost
    {
        public static LocalUser Local;
        public static NetworkUser User;
        public static SurvivorDef Survivor;
        public static CharacterMaster PlayerMaster;
        public static CameraRigController Rig;
        public static HUD Hud;
        static GameObject display;

        public static void LoadContent()
        {
            ContentManager.Load();
            Catalogs.Build(ContentManager.loadedPacks);
            RoR2Application.onLoad?.Invoke();
        }

        // A lobby with the local user; its profile starts with a few game bindings and the extra slots' defaults.
        public static void EnterLobby(string profileName = "Player")
        {
            // Only six game actions get keys here, plus the two extra slots' defaults; the game's
            // own default profile binds more than this, movement included.
            if (Local == null)
            {
                var profile = new UserProfile { fileName = profileName };
                var map = profile.keyboardMap;
                map.CreateElementMap(4, Rewired.Pole.Positive, KeyCode.Space, Rewired.ModifierKeyFlags.None);
                map.CreateElementMap(5, Rewired.Pole.Positive, KeyCode.E, Rewired.ModifierKeyFlags.None);
                map.CreateElementMap(6, Rewired.Pole.Positive, KeyCode.Q, Rewired.ModifierKeyFlags.None);
                map.CreateElementMap(9, Rewired.Pole.Positive, KeyCode.LeftShift, Rewired.ModifierKeyFlags.None);
                map.CreateElementMap(10, Rewired.Pole.Positive, KeyCode.R, Rewired.ModifierKeyFlags.None);
                map.CreateElementMap(18, Rewired.Pole.Positive, KeyCode.LeftControl, Rewired.ModifierKeyFlags.None);
                foreach (var a in new[] { ExtraSkillSlots.RewiredAction.FirstExtraSkill, ExtraSkillSlots.RewiredAction.SecondExtraSkill })
                {
                    var m = a.DefaultKeyboardMap.Clone(); m.id = 100 + map.AllMaps.Count; map.AllMaps.Add(m);
                }
                Local = new LocalUser { userProfile = profile };
                LocalUserManager.list.Add(Local);
            }
            new GameObject("PreGameController").AddComponent<PreGameController>();
            User = new GameObject("NetworkUser").AddComponent<NetworkUser>();
            User.isLocalPlayer = true; User.localUser = Local; Local.currentNetworkUser = User;
        }

        // Picks the survivor and one of the skins its body offers; a skill slot (by skill name or family name) can be given a variant too.
        public static void Choose(string survivorName, int skin = 0, string slotName = null, uint variant = 0)
        {
            var survivor = SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.FindSurvivorIndex(survivorName));
            if (!survivor) throw new ArgumentException("no survivor " + survivorName);
            var body = BodyCatalog.FindBodyIndex(survivor.bodyPrefab);
            if ((uint)skin >= BodyCatalog.GetBodySkins(body).Length) throw new ArgumentException(survivorName + " has no skin " + skin);
            Survivor = survivor;
            User.bodyIndexPreference = body;
            var lm = Local.userProfile.loadout.bodyLoadoutManager;
            lm.SetSkinIndex(body, (uint)skin);
            // The character select shows the survivor's display model.
            if (display) UnityEngine.Object.Destroy(display);
            display = UnityEngine.Object.Instantiate(Survivor.displayPrefab);
            if (slotName == null) return;
            var slots = Survivor.bodyPrefab.GetComponents<GenericSkill>();
            int slot = Array.FindIndex(slots, s => s.skillName == slotName || (s.skillFamily && s.skillFamily.name.IndexOf(slotName, StringComparison.OrdinalIgnoreCase) >= 0));
            if (slot < 0) throw new ArgumentException("no skill slot " + slotName);
            lm.SetSkillVariant(body, slot, variant);
        }

        // Leaves the lobby, applies the profile's bindings and builds ground, a wall, the camera and the HUD.
        public static void StartStage()
        {
            if (PreGameController.instance) UnityEngine.Object.DestroyImmediate(PreGameController.instance.gameObject);
            if (display) UnityEngine.Object.DestroyImmediate(display);
            Local.ApplyUserProfileBindingsToRewiredPlayer();
            // The stage here is just two collider boxes on the world layer, with no mesh, where
            // the game would load a scene.
            Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
            Box("Wall", new Vector3(0f, 10f, 30f), new Vector3(40f, 20f, 1f));
            var cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            Rig = cam.AddComponent<CameraRigController>();
            Rig.sceneCam = cam.AddComponent<Camera>();
            Rig.localUserViewer = Local; Local.cameraRigController = Rig;
            var hud = new GameObject("HUD", typeof(RectTransform));
            hud.AddComponent<Canvas>();
            Hud = hud.AddComponent<HUD>();
            Hud.localUserViewer = Local;
            new GameObject("Stage").AddComponent<Stage>().Begin();
        }

        static void Box(string name, Vector3 center, Vector3 size)
        {
            var go = new GameObject(name);
            go.layer = LayerIndex.world.intVal;
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
        }

        public static CharacterBody SpawnPlayer(Vector3? at = null)
        {
            PlayerMaster = Master(Survivor.bodyPrefab, TeamIndex.Player);
            PlayerMaster.gameObject.AddComponent<PlayerCharacterMasterController>();
            Local.userProfile.loadout.Copy(PlayerMaster.loadout);
            User.master = PlayerMaster; Local.cachedMaster = PlayerMaster;
            return PlayerMaster.SpawnBody(at ?? Vector3.up, Quaternion.identity);
        }

        public static CharacterBody SpawnEnemy(Vector3 at, bool champion, bool elite = false)
        {
            var prefab = LegacyResourcesAPI.Load<GameObject>(champion ? "Prefabs/CharacterBodies/TitanBody" : "Prefabs/CharacterBodies/LemurianBody");
            var body = Master(prefab, TeamIndex.Monster).SpawnBody(at, Quaternion.identity);
            body.isElite = elite;
            return body;
        }

        // A master from the master catalog on the monster team, its body spawned at the point.
        public static CharacterBody SpawnMaster(string masterName, Vector3 at)
        {
            var prefab = MasterCatalog.FindMasterPrefab(masterName);
            if (!prefab) throw new ArgumentException("no master " + masterName);
            var m = UnityEngine.Object.Instantiate(prefab).GetComponent<CharacterMaster>();
            m.teamIndex = TeamIndex.Monster;
            return m.SpawnBody(at, Quaternion.identity);
        }

        static CharacterMaster Master(GameObject bodyPrefab, TeamIndex team)
        {
            var m = new GameObject(bodyPrefab.name.Replace("Body", "") + "Master").AddComponent<CharacterMaster>();
            m.bodyPrefab = bodyPrefab; m.teamIndex = team;
            return m;
        }

        static PlayerCharacterMasterController Pc { get { return PlayerMaster.GetComponent<PlayerCharacterMasterController>(); } }
        public static void Hold(string button, bool down) { Pc.held[button] = down; }
        public static void Move(Vector3 dir) { Pc.move = dir; }
        public static void AimAt(Vector3 point) { Pc.aimAt = point; }
        public static void Wait(float seconds) { GameLoop.Step(seconds); }

        // The controls menu: the action's key in the profile's keyboard map changes and the bindings-changed event is raised.
        public static void Bind(int actionId, KeyCode key)
        {
            var map = Local.userProfile.keyboardMap;
            map.DeleteElementMapsWithAction(actionId);
            map.CreateElementMap(actionId, Rewired.Pole.Positive, key, Rewired.ModifierKeyFlags.None);
            InputBindingDisplayController.onBindingsChanged?.Invoke();
        }

        // A lethal hit with no attacker, through the health component.
        public static void Kill(CharacterBody body)
        {
            var hc = body.healthComponent;
            hc.TakeDamage(new DamageInfo { damage = hc.fullCombinedHealth * 10f + 1e6f, position = body.corePosition, procCoefficient = 0f, damageType = DamageType.BypassArmor | DamageType.BypassBlock });
        }

        public static List<string> Status()
        {
            var lines = new List<string>();
            foreach (var b in CharacterBody.readOnlyInstancesList)
            {
                if (!b) continue;
                var hc = b.healthComponent;
                string line = b.name + " team=" + (b.teamComponent ? b.teamComponent.teamIndex : TeamIndex.None) + " skin=" + b.skinIndex + " pos=" + V(b.transform.position) + " hp=" + (hc ? F(hc.combinedHealth) + "/" + F(hc.fullCombinedHealth) + (hc.alive ? "" : " dead") : "-");
                var buffs = BuffCatalog.buffDefs.Where(d => b.GetBuffCount(d) > 0).Select(d => d.name + "x" + b.GetBuffCount(d));
                line += " buffs=[" + string.Join(",", buffs) + "]";
                line += " skills=[" + string.Join(",", b.GetComponents<GenericSkill>().Select(s => (s.skillDef ? s.skillDef.skillName : "-") + ":" + s.stock + "/" + s.maxStock + " cd" + F(s.cooldownRemaining))) + "]";
                line += " states=[" + string.Join(",", b.GetComponents<EntityStateMachine>().Select(m => m.customName + ":" + (m.state != null ? m.state.GetType().Name : "-"))) + "]";
                lines.Add(line);
            }
            // What the HUD and other canvases show: active texts that hold something and enabled filled images.
            var shown = new List<string>();
            foreach (var canvas in UnityEngine.Object.FindObjectsOfType<Canvas>())
            {
                shown.AddRange(canvas.GetComponentsInChildren<TMPro.TMP_Text>().Where(t => t.isActiveAndEnabled && t.text != "").Select(t => t.name + "=" + t.text));
                shown.AddRange(canvas.GetComponentsInChildren<UnityEngine.UI.Image>().Where(i => i.isActiveAndEnabled && i.type == UnityEngine.UI.Image.Type.Filled).Select(i => i.name + "=" + F(i.fillAmount)));
            }
            lines.Add("hud " + string.Join(" ", shown));
            return lines;
        }

        static string F(float f) { return f.ToString("0.##", CultureInfo.InvariantCulture); }
        static string V(Vector3 v) { return "(" + F(v.x) + "," + F(v.y) + "," + F(v.z) + ")"; }

        // A fresh world: every scene object goes, and the local user with it; loaded content stays.
        public static void Reset()
        {
            GameLoop.Reset();
            LocalUserManager.list.Clear();
            Local = null; User = null; Survivor = null; PlayerMaster = null; Rig = null; Hud = null;
        }
    }
}
