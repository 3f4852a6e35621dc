using System;
using System.Reflection;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace DeidaraMod
{
    // The voice language: a loadout slot whose family holds a Japanese and an English variant.
    public static class VoiceLoadout
    {
        // Variant indices follow this order.
        public enum Lang { Japanese, English }

        static SkillFamily family;

        public static void Register(GameObject body, string tokenPrefix, Sprite japaneseIcon, Sprite englishIcon, Action<SkillFamily> addFamily, Action<SkillDef> addSkill)
        {
            family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "DeidaraFamilyVoice";
            family.variants = new[]
            {
                Variant(tokenPrefix, "JP", "Japanese", japaneseIcon, addSkill),
                Variant(tokenPrefix, "EN", "English", englishIcon, addSkill)
            };
            var slot = body.AddComponent<GenericSkill>();
            slot.skillName = "DeidaraVoice";
            // The slot's family field is private, as in SkillSetup.Assign.
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(slot, family);
            addFamily(family);
        }

        static SkillFamily.Variant Variant(string tokenPrefix, string tag, string title, Sprite icon, Action<SkillDef> addSkill)
        {
            var d = ScriptableObject.CreateInstance<SkillDef>();
            d.name = d.skillName = "DeidaraVoice" + tag;
            d.skillNameToken = tokenPrefix + "_VOICE_" + tag;
            d.icon = icon;
            LanguageAPI.Add(d.skillNameToken, "Voice: " + title);
            addSkill(d);
            return new SkillFamily.Variant { skillDef = d, viewableNode = new ViewablesCatalog.Node(d.skillName, false, null) };
        }

        /// <summary>
        /// The loadout keys a slot by its index among the body prefab's GenericSkills.
        /// </summary>
        public static Lang Get(Loadout loadout, BodyIndex body)
        {
            var slots = BodyCatalog.GetBodyPrefab(body).GetComponents<GenericSkill>();
            for (int i = 0; i < slots.Length; i++)
                if (slots[i].skillFamily == family) return (Lang)loadout.bodyLoadoutManager.GetSkillVariant(body, i);
            return Lang.Japanese;
        }

        // A body without the slot speaks Japanese.
        public static Lang Get(CharacterBody body)
        {
            foreach (var s in body.GetComponents<GenericSkill>())
                if (s.skillFamily == family) return s.skillDef == family.variants[1].skillDef ? Lang.English : Lang.Japanese;
            return Lang.Japanese;
        }
    }
}
