/*
 * Keeps the keyboard bindings of the two extra skill slots matched to the keys they display, for
 * each RoR2 user profile, and mirrors each profile's chosen keys into the BepInEx config. Install
 * hooks the step that applies a profile to Rewired, where Check runs before the original so
 * repairs and restored keys reach the player. It also hooks the bindings-changed event, where
 * Remember stores the current keys. checkedProfiles is the shared state: a profile is restored at
 * most once per session, and Remember writes nothing for a profile until Check has read its stored
 * value first. ExpectedId supplies the element id that Repair, Unchosen and Assign compare
 * against.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Rewired;
using RoR2;
using UnityEngine;

namespace DeidaraMod
{
    /// <summary>
    /// Keeps the keyboard keys of the two extra skill slots valid for each user profile.
    /// Bindings whose element no longer matches the shown key are rebound, and each profile's
    /// chosen keys are remembered in the config so they can be restored if they are lost.
    /// </summary>
    public static class Inputs
    {
        /// <summary>
        /// Holds the profile file names Check has already restored this session; Remember refuses
        /// to write config for any profile not in this set.
        /// </summary>
        private static readonly HashSet<string> checkedProfiles = new HashSet<string>();
        /// <summary>
        /// Maps a KeyCode value to the element identifier id Rewired creates for it, keyed by key
        /// only, so one entry serves every action and profile; -1 is cached when no binding came
        /// out.
        /// </summary>
        private static readonly Dictionary<int, int> expectedId = new Dictionary<int, int>();
        private const string Section = "Extra skill keys (managed automatically)";

        private static void Log(string text)
        {
            Plugin.Log.LogInfo("DEIDARA_KEYS " + text);
        }

        public static void Install()
        {
            // Failures in Check are logged and swallowed so orig always runs and the profile still
            // reaches Rewired.
            On.RoR2.LocalUser.ApplyUserProfileBindingsToRewiredPlayer += (orig, self) =>
            {
                try { Check(self.userProfile); }
                catch (Exception e) { Plugin.Log.LogWarning("DEIDARA_KEYS check skipped: " + e); }
                orig(self);
            };

            InputBindingDisplayController.onBindingsChanged += () =>
            {
                try
                {
                    foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                    {
                        Remember(user.userProfile);
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("DEIDARA_KEYS remember skipped: " + e); }
            };
        }

        /// <summary>
        /// Builds a fresh array on each get; index 0 is the first slot and index 1 the second,
        /// matching the slot argument Unchosen and Check's loop use.
        /// </summary>
        private static int[] Slots
        {
            get
            {
                return new[]
                {
                    ExtraSkillSlots.RewiredAction.FirstExtraSkill.ActionId,
                    ExtraSkillSlots.RewiredAction.SecondExtraSkill.ActionId
                };
            }
        }

        /// <summary>
        /// Returns a new list rather than a live view, so Repair and Assign can delete element maps
        /// from the map while looping over the result.
        /// </summary>
        private static List<ActionElementMap> Bindings(KeyboardMap map, int action)
        {
            var all = new List<ActionElementMap>();
            foreach (ActionElementMap bind in map.AllMaps)
            {
                if (bind.actionId == action) all.Add(bind);
            }
            return all;
        }

        private static KeyCode Key(ActionElementMap m)
        {
            return (KeyCode)m.keyboardKeyCode;
        }

        /// <summary>
        /// On a cache miss, binds the key on a throwaway copy of the map so the real bindings are
        /// untouched, and reads back the element id Rewired picked; later calls for the same key
        /// return the cached id.
        /// </summary>
        private static int ExpectedId(KeyboardMap map, int action, KeyCode key)
        {
            int expected;
            if (expectedId.TryGetValue((int)key, out expected)) return expected;

            KeyboardMap copy = new KeyboardMap(map);
            copy.DeleteElementMapsWithAction(action);
            copy.CreateElementMap(action, Pole.Positive, key, ModifierKeyFlags.None);
            expected = -1;
            foreach (ActionElementMap bind in copy.AllMaps)
            {
                if (bind.actionId == action)
                {
                    expected = bind.elementIdentifierId;
                    break;
                }
            }
            expectedId[(int)key] = expected;
            return expected;
        }

        private static ModifierKeyFlags Modifiers(ActionElementMap m)
        {
            ModifierKeyFlags flags = ModifierKeyFlags.None;
            ModifierKey[] all = { m.modifierKey1, m.modifierKey2, m.modifierKey3 };
            foreach (ModifierKey mod in all)
            {
                switch (mod)
                {
                    case ModifierKey.Control: flags |= ModifierKeyFlags.Control; break;
                    case ModifierKey.Alt: flags |= ModifierKeyFlags.Alt; break;
                    case ModifierKey.Shift: flags |= ModifierKeyFlags.Shift; break;
                    case ModifierKey.Command: flags |= ModifierKeyFlags.Command; break;
                }
            }
            return flags;
        }

        /// <summary>
        /// A slot counts as unchosen when it has no binding, or every binding uses one of three
        /// accepted ids; any other element means the user picked a key, so the slot is left alone.
        /// </summary>
        private static bool Unchosen(KeyboardMap map, int action, int slot)
        {
            List<ActionElementMap> binds = Bindings(map, action);
            if (binds.Count == 0) return true;
            int original = (slot == 0 ? ExtraSkillSlots.RewiredAction.FirstExtraSkill : ExtraSkillSlots.RewiredAction.SecondExtraSkill).DefaultKeyboardMap.elementIdentifierId;
            int proper = ExpectedId(map, action, slot == 0 ? KeyCode.Alpha1 : KeyCode.Alpha2);
            // A third accepted id, derived from the letter x or c with a fixed offset.
            int legacy = (slot == 0 ? (int)'x' : (int)'c') - 21;
            foreach (ActionElementMap bind in binds)
            {
                int id = bind.elementIdentifierId;
                if (id != original && id != proper && id != legacy) return false;
            }
            return true;
        }

        /// <summary>
        /// Rebinds each keyboard key binding whose element differs from the one that key should
        /// produce, and reports whether anything changed so callers can request a save.
        /// </summary>
        private static bool Repair(KeyboardMap map, int action)
        {
            bool changed = false;
            foreach (ActionElementMap bind in Bindings(map, action))
            {
                // Axis bindings and bindings without a keyboard key have no key to compare, so
                // they are skipped.
                if (bind.elementType != ControllerElementType.Button || bind.keyboardKeyCode == KeyboardKeyCode.None) continue;

                KeyCode key = Key(bind);
                int proper = ExpectedId(map, action, key);
                // -1 means the copy produced no binding to compare with; a match means the binding
                // is already correct.
                if (proper < 0 || proper == bind.elementIdentifierId) continue;

                Log("repair action " + action + ": shown " + key + " but element " + bind.elementIdentifierId + " (" + bind.elementIdentifierName + ") fired; rebound to " + key);
                // Pole and modifiers are read before deletion so the new binding differs from the
                // old one only in its element.
                Pole pole = bind.axisContribution;
                ModifierKeyFlags mods = Modifiers(bind);
                map.DeleteElementMap(bind.id);
                map.CreateElementMap(action, pole, key, mods);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Describes only the first binding, as "Key" or "Key:" plus the numeric modifier flags; a
        /// slot with no binding gives "", so an empty slot can produce a stored value such as "X,".
        /// </summary>
        private static string Describe(KeyboardMap map, int action)
        {
            List<ActionElementMap> binds = Bindings(map, action);
            if (binds.Count == 0) return "";
            ActionElementMap first = binds[0];
            ModifierKeyFlags mods = Modifiers(first);
            return Key(first) + (mods == ModifierKeyFlags.None ? "" : ":" + (int)mods);
        }

        /// <summary>
        /// Reverses Describe; an unknown key name or a non-numeric flags part throws inside the try
        /// and yields false, and KeyCode.None is rejected.
        /// </summary>
        private static bool TryParse(string text, out KeyCode key, out ModifierKeyFlags mods)
        {
            key = KeyCode.None;
            mods = ModifierKeyFlags.None;
            if (string.IsNullOrEmpty(text)) return false;
            string[] part = text.Split(':');
            try
            {
                key = (KeyCode)Enum.Parse(typeof(KeyCode), part[0]);
                if (part.Length > 1) mods = (ModifierKeyFlags)int.Parse(part[1]);
                return key != KeyCode.None;
            }
            catch { return false; }
        }

        /// <summary>
        /// Refuses when another action already uses the same key and modifiers, does nothing when
        /// the slot already has exactly this one correct binding, and otherwise replaces every
        /// binding of the action with one new binding.
        /// </summary>
        private static bool Assign(KeyboardMap map, int action, KeyCode key, ModifierKeyFlags mods, string why)
        {
            foreach (ActionElementMap bind in map.AllMaps)
            {
                if (bind.actionId != action && Key(bind) == key && Modifiers(bind) == mods)
                {
                    Log("not assigning " + key + " to action " + action + " (" + why + "): already used by action " + bind.actionId + "; keeping " + Describe(map, action));
                    return false;
                }
            }

            List<ActionElementMap> now = Bindings(map, action);
            // Returning false here keeps an unchanged slot from triggering a save and a
            // bindings-changed event in Check.
            if (now.Count == 1 && Key(now[0]) == key && Modifiers(now[0]) == mods && ExpectedId(map, action, key) == now[0].elementIdentifierId)
            {
                return false;
            }

            map.DeleteElementMapsWithAction(action);
            map.CreateElementMap(action, Pole.Positive, key, mods);
            Log("action " + action + " -> " + key + " (" + why + ")");
            return true;
        }

        /// <summary>
        /// Binding the same section and key again returns the existing entry; the "" default marks
        /// a profile whose keys were never recorded.
        /// </summary>
        private static ConfigEntry<string> Entry(UserProfile profile)
        {
            return Plugin.Instance.Config.Bind(
                Section,
                "Profile " + profile.fileName,
                "",
                "Extra skill 1 and 2 keys last chosen in this RoR2 profile (Deidara restores them if they are lost). Delete the line to give this profile X and C again.");
        }

        // Called when RoR2 applies a profile to Rewired. Stale bindings are repaired; once per
        // profile, slots left unchosen get the remembered keys back, or X and C on first launch.
        // A slot the user bound to another key is left alone.
        private static void Check(UserProfile profile)
        {
            // Without a file name there is no config key and no entry for checkedProfiles, so
            // nothing is done.
            if (profile == null || profile.keyboardMap == null || string.IsNullOrEmpty(profile.fileName)) return;

            KeyboardMap map = profile.keyboardMap;
            int[] actions = Slots;
            bool assigned = false;
            // Repair runs on every application of the profile, not only the first; |= keeps
            // evaluating Repair for the second slot after the first reports a change.
            foreach (int action in actions) assigned |= Repair(map, action);

            if (checkedProfiles.Add(profile.fileName))
            {
                ConfigEntry<string> entry = Entry(profile);
                // A "" value splits into one empty element, so the length test fails and the
                // first-launch branch binds X and C. For "X," slot 0 restores X, while slot 1
                // fails TryParse and the value is not empty, so slot 1 is left as it is.
                string[] wanted = entry.Value.Split(',');
                for (int i = 0; i < 2; i++)
                {
                    if (!Unchosen(map, actions[i], i)) continue;

                    KeyCode key;
                    ModifierKeyFlags mods;
                    if (wanted.Length == 2 && TryParse(wanted[i], out key, out mods))
                    {
                        assigned |= Assign(map, actions[i], key, mods, "restoring this profile's own choice");
                    }
                    else if (entry.Value == "")
                    {
                        assigned |= Assign(map, actions[i], i == 0 ? KeyCode.X : KeyCode.C, ModifierKeyFlags.None, "first launch default");
                    }
                }
                // Writes back the keys actually bound, so a restore that Assign refused because of
                // a conflict is recorded as the key the slot kept.
                entry.Value = Describe(map, actions[0]) + "," + Describe(map, actions[1]);
                Log("profile " + profile.fileName + " extra skill 1=" + Describe(map, actions[0]) + " 2=" + Describe(map, actions[1]));
            }

            if (assigned)
            {
                profile.RequestEventualSave();
                // Raising the event also runs Install's handler, so Remember records the new keys
                // for every local user.
                if (InputBindingDisplayController.onBindingsChanged != null) InputBindingDisplayController.onBindingsChanged();
            }
        }

        private static void Remember(UserProfile profile)
        {
            // Profiles not yet seen by Check are skipped, so the stored value is read for
            // restoring before it can be overwritten.
            if (profile == null || profile.keyboardMap == null || !checkedProfiles.Contains(profile.fileName)) return;
            KeyboardMap map = profile.keyboardMap;
            int[] actions = Slots;
            // The single | evaluates both repairs even when the first reports a change.
            if (Repair(map, actions[0]) | Repair(map, actions[1])) profile.RequestEventualSave();
            ConfigEntry<string> entry = Entry(profile);
            string value = Describe(map, actions[0]) + "," + Describe(map, actions[1]);
            if (entry.Value != value)
            {
                entry.Value = value;
                Log("remembered profile " + profile.fileName + " extra skill keys " + value);
            }
        }
    }
}
