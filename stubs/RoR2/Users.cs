// Stand-in for RoR2's players and sessions: lobby, network and local users, user profiles with their loadouts and key bindings, and the stage.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Rewired;
using UnityEngine;

namespace RoR2
{
    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onStageStartGlobal;
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
        /// <summary>
        /// The event is raised only when Begin is called by the test host; in RoR2 a stage raises
        /// onStageStartGlobal itself when it starts.
        /// </summary>
        internal void Begin() { onStageStartGlobal?.Invoke(this); }
    }

    public class NetworkUser : MonoBehaviour
    {
        static readonly List<NetworkUser> list = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = list.AsReadOnly();
        public bool isLocalPlayer;
        public LocalUser localUser;
        public BodyIndex bodyIndexPreference = BodyIndex.None;
        public CharacterMaster master;
        void OnEnable() { list.Add(this); }
        void OnDisable() { list.Remove(this); }
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser;
        public CharacterMaster cachedMaster;
        public CameraRigController cameraRigController;
        public readonly Player inputPlayer = new Player();
        public CharacterBody cachedBody { get { return cachedMaster ? cachedMaster.GetBody() : null; } }

        // The game's own part copies the profile's keyboard map into the input player; mods hook around it.
        public void ApplyUserProfileBindingsToRewiredPlayer()
        {
            On.RoR2.LocalUser.Call(self => self.inputPlayer.keyboardMap = new KeyboardMap(self.userProfile.keyboardMap), this);
        }
    }

    public static class LocalUserManager
    {
        internal static readonly List<LocalUser> list = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = list.AsReadOnly();
        public static LocalUser GetFirstLocalUser() { return list.Count > 0 ? list[0] : null; }
    }

    public class UserProfile
    {
        public string fileName;
        public readonly Loadout loadout = new Loadout();
        public KeyboardMap keyboardMap = new KeyboardMap();
        public bool saveRequestPending;
        public void RequestEventualSave() { saveRequestPending = true; }
    }

    public class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        public class BodyLoadoutManager
        {
            // Slot -1 holds the skin; 0.. are the body's skill slots in component order.
            readonly Dictionary<(BodyIndex, int), uint> choice = new Dictionary<(BodyIndex, int), uint>();
            public uint GetSkinIndex(BodyIndex body) { return GetSkillVariant(body, -1); }
            public void SetSkinIndex(BodyIndex body, uint skin) { SetSkillVariant(body, -1, skin); }
            public uint GetSkillVariant(BodyIndex body, int skillSlot) { return choice.TryGetValue((body, skillSlot), out var v) ? v : 0u; }
            public void SetSkillVariant(BodyIndex body, int skillSlot, uint variant) { choice[(body, skillSlot)] = variant; }
            public void Copy(BodyLoadoutManager dest) { dest.choice.Clear(); foreach (var kv in choice) dest.choice[kv.Key] = kv.Value; }
        }

        public void Copy(Loadout dest) { bodyLoadoutManager.Copy(dest.bodyLoadoutManager); }
    }
}
