// Stand-in for RoR2's HUD: skill icons that show their skill's icon, stock and cooldown each frame, the game's text component, the bindings-changed event, and the HG helper namespace.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class HGTextMeshProUGUI : TMPro.TextMeshProUGUI { }

    public class SkillIcon : MonoBehaviour
    {
        public GenericSkill targetSkill;
        public Image iconImage;
        public HGTextMeshProUGUI stockText, cooldownText;

        void Update()
        {
            if (!targetSkill) return;
            if (iconImage) iconImage.sprite = targetSkill.skillDef ? targetSkill.skillDef.icon : null;
            if (stockText)
            {
                stockText.gameObject.SetActive(targetSkill.maxStock > 1);
                stockText.text = targetSkill.stock.ToString();
            }
            if (cooldownText) cooldownText.text = targetSkill.stock < 1 ? Mathf.CeilToInt(targetSkill.cooldownRemaining).ToString() : "";
        }

        internal static SkillIcon Create(Transform parent, string name)
        {
            var go = Child(parent, name);
            var icon = go.AddComponent<SkillIcon>();
            icon.iconImage = Child(go.transform, "IconImage").AddComponent<Image>();
            icon.stockText = Child(go.transform, "StockText").AddComponent<HGTextMeshProUGUI>();
            icon.cooldownText = Child(go.transform, "CooldownText").AddComponent<HGTextMeshProUGUI>();
            return icon;
        }

        static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }
    }

    // Shows the local user's body: its four skills and the two extra slots.
    public class HUD : MonoBehaviour
    {
        static readonly List<HUD> list = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = list.AsReadOnly();
        public LocalUser localUserViewer;
        public GameObject targetBodyObject;
        public SkillIcon[] skillIcons;

        /// <summary>
        /// The six icons are built in code here; the game's HUD takes its skill icons from its
        /// prefab.
        /// </summary>
        void Awake()
        {
            skillIcons = new SkillIcon[6];
            for (int i = 0; i < 6; i++) skillIcons[i] = SkillIcon.Create(transform, "SkillIcon" + i);
        }
        void OnEnable() { list.Add(this); }
        void OnDisable() { list.Remove(this); }

        void Update()
        {
            var body = localUserViewer != null ? localUserViewer.cachedBody : null;
            targetBodyObject = body ? body.gameObject : null;
            var loc = body ? body.skillLocator : null;
            var extra = body ? body.GetComponent<ExtraSkillSlots.ExtraSkillLocator>() : null;
            var skills = new[] { loc ? loc.primary : null, loc ? loc.secondary : null, loc ? loc.utility : null, loc ? loc.special : null,
                extra ? extra.extraFirst : null, extra ? extra.extraSecond : null };
            for (int i = 0; i < 6; i++) skillIcons[i].targetSkill = skills[i];
        }
    }
}

namespace RoR2
{
    public class InputBindingDisplayController : MonoBehaviour
    {
        public static Action onBindingsChanged;
    }
}

namespace HG
{
    /// <summary>
    /// Empty in this stub, while the HG library's ArrayUtils holds array helpers such as
    /// ArrayAppend.
    /// </summary>
    public static class ArrayUtils { }
}
