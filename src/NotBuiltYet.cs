using EntityStates;
using UnityEngine;

namespace DeidaraMod
{
    /// <summary>
    /// Placeholder state for a skill that is not built yet: plays a short gesture and a sound,
    /// logs the press, then returns to the main state.
    /// </summary>
    public sealed class NotBuiltYet : BaseSkillState
    {
        /// <summary>
        /// The gesture's playSeconds also uses this value, so playback and the state share one
        /// length.
        /// </summary>
        private const float Duration = 0.45f;
        private Gesture gest;

        public override void OnEnter()
        {
            base.OnEnter();
            CharVisual cv = CharVisual.Find(characterBody);
            if (cv && cv.Anim && cv.Anim["skla_s"])
            {
                gest = new Gesture { clip = "skla_s", startF = 4f, endF = 16f,
                    playSeconds = Duration, duration = 0.6f, fadeIn = 0.08f, fadeOut = 0.15f };
                cv.PlayGesture(gest, 0.08f);
            }
            Snd.Sfx("Karasu", gameObject);
            Plugin.Log.LogInfo("DEIDARA_PLACEHOLDER skill=" + (activatorSkillSlot && activatorSkillSlot.skillDef ? activatorSkillSlot.skillDef.skillName : "?") + " slot=" + (activatorSkillSlot ? activatorSkillSlot.skillName : "?"));
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            CharVisual cv = CharVisual.Find(characterBody);
            // gest stays null when the clip was missing, so no gesture is ended.
            if (cv && gest != null) cv.EndGesture(gest, 0.15f);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
