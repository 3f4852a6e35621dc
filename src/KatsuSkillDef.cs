using RoR2;
using RoR2.Skills;

namespace DeidaraMod
{
    /// <summary>
    /// The Katsu button: castable only while clay charges are armed.
    /// </summary>
    public sealed class KatsuSkillDef : SkillDef
    {
        public override bool CanExecute(GenericSkill s)
        {
            // With no armed charges, Katsu stays unusable even off cooldown. The count is read on
            // every check.
            return base.CanExecute(s) && s.characterBody && ClayOwner.ArmedCount(s.characterBody) > 0;
        }
        public override bool IsReady(GenericSkill s)
        {
            return base.IsReady(s) && s.characterBody && ClayOwner.ArmedCount(s.characterBody) > 0;
        }
    }
}
