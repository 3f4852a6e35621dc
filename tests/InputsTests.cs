using System;
using System.Linq;
using BepInEx.Configuration;
using Rewired;
using RoR2;
using UnityEngine;
using Xunit;

namespace DeidaraMod.Tests
{
    // The extra slots' keys as the stage start applies a profile (each case uses its own profile,
    // since a profile is checked once per session).
    public class InputsTests
    {
        const string Section = "Extra skill keys (managed automatically)";
        const int Extra1 = 100, Extra2 = 101;

        // A fresh lobby with this profile; edit changes its map before the stage applies it.
        static KeyboardMap Apply(string profile, Action<KeyboardMap> edit = null)
        {
            Game.Load();
            GameHost.Reset();
            GameHost.EnterLobby(profile);
            edit?.Invoke(GameHost.Local.userProfile.keyboardMap);
            GameHost.StartStage();
            return GameHost.Local.inputPlayer.keyboardMap;
        }

        // "key@element" of each binding of the action, e.g. "X@24".
        static string Keys(KeyboardMap map, int action)
        {
            return string.Join(" ", map.AllMaps.Where(m => m.actionId == action)
                .Select(m => (KeyCode)m.keyboardKeyCode + "@" + m.elementIdentifierId + (m.modifierKey1 != ModifierKey.None ? "+" + m.modifierKey1 : "")));
        }

        static string At(KeyCode k) { return k + "@" + KeyboardMap.ElementId(k); }

        static ConfigEntry<string> Entry(string profile) { return Plugin.Instance.Config.Bind(Section, "Profile " + profile, "", ""); }

        static void Rebind(KeyboardMap map, int action, KeyCode key, ModifierKeyFlags mods = ModifierKeyFlags.None)
        {
            map.DeleteElementMapsWithAction(action);
            map.CreateElementMap(action, Pole.Positive, key, mods);
        }

        [Fact]
        public void FirstApplyGivesXAndCAndRemembersThem()
        {
            KeyboardMap applied = Apply("T1First");
            Assert.Equal(At(KeyCode.X), Keys(applied, Extra1));
            Assert.Equal(At(KeyCode.C), Keys(applied, Extra2));
            Assert.Equal("X,C", Entry("T1First").Value);
            Assert.True(GameHost.Local.userProfile.saveRequestPending);
            Assert.Contains(Game.Log, l => l.Contains("DEIDARA_KEYS action 100 -> X (first launch default)"));

            // The user picks F in the settings; the game's bindings-changed event remembers it.
            Rebind(GameHost.Local.userProfile.keyboardMap, Extra1, KeyCode.F);
            InputBindingDisplayController.onBindingsChanged();
            Assert.Equal("F,C", Entry("T1First").Value);

            // Checked once per session: the number-key defaults stay on the next apply.
            applied = Apply("T1First");
            Assert.Equal(At(KeyCode.Alpha1), Keys(applied, Extra1));
            Assert.Equal(At(KeyCode.Alpha2), Keys(applied, Extra2));
        }

        [Fact]
        public void ABindingOnTheWrongElementIsReboundOnEveryApply()
        {
            // X with Shift shown, but element 5 fires; the second slot is the user's own G.
            Action<KeyboardMap> stale = map =>
            {
                Rebind(map, Extra1, KeyCode.X, ModifierKeyFlags.Shift);
                map.AllMaps.Single(m => m.actionId == Extra1).elementIdentifierId = 5;
            };
            KeyboardMap applied = Apply("T1Repair", map => { stale(map); Rebind(map, Extra2, KeyCode.G); });
            Assert.Equal(At(KeyCode.X) + "+Shift", Keys(applied, Extra1));
            Assert.Equal(At(KeyCode.G), Keys(applied, Extra2));
            Assert.Contains(Game.Log, l => l.Contains("DEIDARA_KEYS repair action 100: shown X but element 5 (E) fired; rebound to X"));
            Assert.Equal("X:4,G", Entry("T1Repair").Value);

            // A later apply of the checked profile repairs again.
            stale(GameHost.Local.userProfile.keyboardMap);
            GameHost.StartStage();
            Assert.Equal(At(KeyCode.X) + "+Shift", Keys(GameHost.Local.inputPlayer.keyboardMap, Extra1));
        }

        [Fact]
        public void RememberedKeysComeBackOnAProfilesFirstCheck()
        {
            Game.Load();
            // Remembered in an earlier session; the slot the user bound to G stays his.
            Entry("T1Restore").Value = "V,B:1";
            KeyboardMap applied = Apply("T1Restore", map => Rebind(map, Extra2, KeyCode.G));
            Assert.Equal(At(KeyCode.V), Keys(applied, Extra1));
            Assert.Equal(At(KeyCode.G), Keys(applied, Extra2));
            Assert.Equal("V,G", Entry("T1Restore").Value);

            // A remembered key that another action holds (Q) is refused and the slot kept; the
            // other slot gets its remembered key with its modifier.
            Entry("T1Taken").Value = "Q,B:1";
            applied = Apply("T1Taken");
            Assert.Equal(At(KeyCode.Alpha1), Keys(applied, Extra1));
            Assert.Equal(At(KeyCode.B) + "+Control", Keys(applied, Extra2));
            Assert.Contains(Game.Log, l => l.Contains("DEIDARA_KEYS not assigning Q to action 100"));
            Assert.Equal("Alpha1,B:1", Entry("T1Taken").Value);
        }
    }
}
