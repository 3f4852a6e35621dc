using RoR2;
using RoR2.Skills;

namespace DeidaraMod
{
    /// <summary>
    /// The C3 button: castable only while mounted and with a valid C3 aim.
    /// </summary>
    public sealed class C3SkillDef : SkillDef
    {
        public override bool CanExecute(GenericSkill s)
        {
            // IsReady repeats the mount and aim checks, so readiness and casting always agree.
            return base.CanExecute(s) && s.characterBody && DragonRide.Mounted(s.characterBody) && C3Aim.Valid(s.characterBody);
        }
        public override bool IsReady(GenericSkill s)
        {
            return base.IsReady(s) && s.characterBody && DragonRide.Mounted(s.characterBody) && C3Aim.Valid(s.characterBody);
        }
    }
}
