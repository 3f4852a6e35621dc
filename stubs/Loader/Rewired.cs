// Stand-in for the Rewired input library: keyboard maps of action-to-key bindings and the player they are applied to.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public enum Pole { Positive, Negative }
    public enum ControllerElementType { Axis, Button }
    public enum ModifierKey { None, Control, Alt, Shift, Command }
    [Flags] public enum ModifierKeyFlags { None = 0, Control = 1, Alt = 2, Shift = 4, Command = 8 }
    // Same numbers as UnityEngine.KeyCode.
    public enum KeyboardKeyCode { None = 0 }

    public class ActionElementMap
    {
        public int id, actionId, elementIdentifierId;
        public ControllerElementType elementType = ControllerElementType.Button;
        public Pole axisContribution;
        public KeyboardKeyCode keyboardKeyCode;
        public ModifierKey modifierKey1, modifierKey2, modifierKey3;
        public string elementIdentifierName { get { return KeyboardMap.ElementName(elementIdentifierId); } }
        public ActionElementMap Clone() { return (ActionElementMap)MemberwiseClone(); }
    }

    public class KeyboardMap
    {
        public readonly List<ActionElementMap> AllMaps = new List<ActionElementMap>();
        int nextId = 1;

        public KeyboardMap() { }
        public KeyboardMap(KeyboardMap source) { foreach (var m in source.AllMaps) AllMaps.Add(m.Clone()); nextId = source.nextId; }

        // The keyboard element a key sits on: letters 1..26, digits 27..36, any other key its code + 100.
        public static int ElementId(KeyCode key)
        {
            int k = (int)key;
            if (k >= 'a' && k <= 'z') return k - 96;
            if (k >= '0' && k <= '9') return k - 21;
            return k + 100;
        }

        public static string ElementName(int id)
        {
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode))) if (k != KeyCode.None && ElementId(k) == id) return k.ToString();
            return "Element " + id;
        }

        public bool CreateElementMap(int actionId, Pole axisContribution, KeyCode keyCode, ModifierKeyFlags modifierKeyFlags)
        {
            var mods = new List<ModifierKey>();
            foreach (ModifierKey m in new[] { ModifierKey.Control, ModifierKey.Alt, ModifierKey.Shift, ModifierKey.Command })
                if ((modifierKeyFlags & (ModifierKeyFlags)(1 << ((int)m - 1))) != 0) mods.Add(m);
            mods.AddRange(new[] { ModifierKey.None, ModifierKey.None, ModifierKey.None });
            AllMaps.Add(new ActionElementMap
            {
                id = nextId++, actionId = actionId, elementIdentifierId = ElementId(keyCode), axisContribution = axisContribution,
                keyboardKeyCode = (KeyboardKeyCode)keyCode, modifierKey1 = mods[0], modifierKey2 = mods[1], modifierKey3 = mods[2]
            });
            return true;
        }

        public bool DeleteElementMap(int elementMapId) { return AllMaps.RemoveAll(m => m.id == elementMapId) > 0; }
        public bool DeleteElementMapsWithAction(int actionId) { return AllMaps.RemoveAll(m => m.actionId == actionId) > 0; }
    }

    // The input player a local user's profile bindings are applied to.
    public class Player
    {
        /// <summary>
        /// This player holds one keyboard map directly, whereas Rewired's Player reaches its maps
        /// through its controllers.
        /// </summary>
        public KeyboardMap keyboardMap;
    }
}
