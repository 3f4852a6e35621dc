// Stand-in for the ExtraSkillSlots library: two extra skill slots on a body, their input buttons, and their Rewired actions with default keys.
using RoR2;
using Rewired;
using UnityEngine;

namespace ExtraSkillSlots
{
    [RequireComponent(typeof(ExtraInputBankTest))]
    public class ExtraSkillLocator : MonoBehaviour
    {
        public GenericSkill extraFirst, extraSecond;
    }

    public class ExtraInputBankTest : MonoBehaviour
    {
        public InputBankTest.ButtonState extraSkill1, extraSkill2;
    }

    public class RewiredAction
    {
        public int ActionId;
        public ActionElementMap DefaultKeyboardMap;

        public static readonly RewiredAction FirstExtraSkill = Make(100, KeyCode.Alpha1), SecondExtraSkill = Make(101, KeyCode.Alpha2);

        static RewiredAction Make(int id, KeyCode key) => new RewiredAction
        {
            ActionId = id,
            DefaultKeyboardMap = new ActionElementMap { actionId = id, elementIdentifierId = KeyboardMap.ElementId(key), keyboardKeyCode = (KeyboardKeyCode)key }
        };
    }
}
