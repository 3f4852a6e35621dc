// Stand-in for RoR2's skills: skill definitions and families, skill slots with stock, recharge and overrides, and the skill locator.
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool fullRestockOnAssign = true, resetCooldownTimerOnUse, beginSkillCooldownOnSkillEnd, isCombatSkill = true, mustKeyPress;
        public bool cancelSprintingOnActivation = true, canceledFromSprinting;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        // Ready, and the slot's machine has nothing pending and can be interrupted at this skill's priority.
        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            var m = skillSlot.stateMachine;
            return IsReady(skillSlot) && m && !m.HasPendingState() && m.CanInterruptState(interruptPriority);
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            var s = activationState.Instantiate();
            if (s is EntityStates.BaseSkillState bs) bs.activatorSkillSlot = skillSlot;
            skillSlot.stateMachine.SetInterruptState(s, interruptPriority);
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Default, Loadout, Upgrade, Contextual, Replacement, Network }

        public string skillName;
        [SerializeField] SkillFamily _skillFamily;
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef { get; private set; }
        public int stock { get; set; }
        public float rechargeStopwatch { get; set; }

        readonly List<(object source, SkillDef def, SkillOverridePriority priority)> overrides = new List<(object, SkillDef, SkillOverridePriority)>();

        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;
        /// <summary>
        /// Maximum stock and recharge interval come only from the skill here, while the game also
        /// adds the body's bonus stock and applies its cooldown scale.
        /// </summary>
        public int maxStock => skillDef ? skillDef.baseMaxStock : 1;
        public float finalRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);

        void Awake() => SetBaseSkill(_skillFamily ? _skillFamily.defaultSkillDef : null);

        public void SetBaseSkill(SkillDef def) { baseSkill = def; Refresh(); }

        public void SetSkillOverride(object source, SkillDef def, SkillOverridePriority priority)
        {
            overrides.Add((source, def, priority));
            Refresh();
        }

        public void UnsetSkillOverride(object source, SkillDef def, SkillOverridePriority priority)
        {
            overrides.RemoveAll(o => o.source == source && o.def == def && o.priority == priority);
            Refresh();
        }

        // The highest-priority override (latest on a tie) or the base skill. The first skill starts full;
        // a later one restocks fully only if it says so, otherwise stock carries over up to its maximum.
        void Refresh()
        {
            var def = baseSkill;
            var best = SkillOverridePriority.Default;
            foreach (var o in overrides) if (o.priority >= best) { best = o.priority; def = o.def; }
            if (def == skillDef) return;
            bool first = !skillDef;
            skillDef = def;
            if (!def) return;
            if (first || def.fullRestockOnAssign) { stock = maxStock; rechargeStopwatch = 0f; }
            else stock = Mathf.Min(stock, maxStock);
        }

        void FixedUpdate() => RunRecharge(Time.fixedDeltaTime);

        // While below maximum, the stopwatch fills and each full interval returns rechargeStock; a skill that
        // begins its cooldown on end waits while its state runs.
        public void RunRecharge(float dt)
        {
            if (!skillDef || stock >= maxStock) return;
            var m = stateMachine;
            if (skillDef.beginSkillCooldownOnSkillEnd && m && m.state != null && m.state.GetType() == skillDef.activationState.stateType) return;
            rechargeStopwatch += dt;
            if (rechargeStopwatch < finalRechargeInterval) return;
            stock = Mathf.Min(maxStock, stock + skillDef.rechargeStock);
            rechargeStopwatch = stock >= maxStock ? 0f : rechargeStopwatch - finalRechargeInterval;
        }

        public bool CanExecute() => skillDef && skillDef.CanExecute(this);

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }
}
