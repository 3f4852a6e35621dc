using EntityStates;
using RoR2;
using UnityEngine;

namespace DeidaraMod
{
    // Skill state that toggles the body machine between riding and its main state.
    public sealed class DragonToggle : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            // Only the owner switches the body machine.
            if (!base.isAuthority) return;
            // Looks up the body's own state machine. If it is missing, the mount switch is
            // skipped.
            var machine = RoR2.EntityStateMachine.FindByCustomName(base.gameObject, "Body");
            // Riding returns the Body machine to main; otherwise a new DragonRide is queued.
            if (DragonRide.Mounted(base.characterBody))
            {
                if (machine) machine.SetNextStateToMain();
                // Dismounting drains the skill so a remaining stock can't remount right away.
                if (base.activatorSkillSlot)
                {
                    base.activatorSkillSlot.stock = 0;
                    base.activatorSkillSlot.rechargeStopwatch = 0f;
                }
            }
            else if (machine) machine.SetNextState(new DragonRide());
            // This skill's own machine always returns to main right away.
            outer.SetNextStateToMain();
        }

        /// <summary>
        /// Any priority may interrupt this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Any; }
    }
}
