using RoR2;
using RoR2.Skills;

namespace DeidaraMod
{
    /// <summary>
    /// Readiness follows mount state: while riding the skill is ready regardless of stock,
    /// otherwise it needs at least one stock. Casting is blocked while Nullified.
    /// </summary>
    public sealed class DragonSkillDef : SkillDef
    {
        public override bool CanExecute(GenericSkill s)
        {
            // Mounted casts ignore stock, but Nullified and base.CanExecute still block them. A
            // null slot or body gives false.
            return s && s.characterBody && (DragonRide.Mounted(s.characterBody) || s.stock >= 1) && !s.characterBody.HasBuff(RoR2Content.Buffs.Nullified) && base.CanExecute(s);
        }
        public override bool IsReady(GenericSkill s)
        {
            // base.IsReady is bypassed, so being mounted counts as ready even with zero stock.
            return s && s.characterBody && (DragonRide.Mounted(s.characterBody) || s.stock >= 1);
        }
    }
}
