/*
 * Boots the mod with Game.Load and checks that each registered asset is found where the game looks
 * it up. The body, its skins in a fixed order, the survivor and the master are looked up in their
 * catalogs. The skill defs, voice family, C4 buff and clay effects are looked up in the mod's
 * content pack. The startup log lines are checked last.
 */
using System.Linq;
using RoR2;
using RoR2.ContentManagement;
using Xunit;

namespace DeidaraMod.Tests
{
    public class LoadTests
    {
        [Fact]
        public void AwakeAndContentLoadRegisterEverything()
        {
            Game.Load();
            // First throws if no loaded pack carries Plugin.Id, which fails the test before any
            // catalog check.
            ContentPack pack = ContentManager.loadedPacks.First(p => p.identifier == Plugin.Id);
            // What the game finds in its catalogs, the body's four skins among it.
            BodyIndex body = BodyCatalog.FindBodyIndex("DeidaraBody");
            Assert.Equal(Plugin.Body, BodyCatalog.GetBodyPrefab(body));
            Assert.Equal(new[] { "DEIDARA_SKIN_AKATSUKI", "DEIDARA_SKIN_CASUAL", "DEIDARA_SKIN_NOCLOAK", "DEIDARA_SKIN_TRAVEL" }, BodyCatalog.GetBodySkins(body).Select(s => s.nameToken));
            Assert.Equal(Plugin.Survivor, SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.FindSurvivorIndex("Deidara")));
            Assert.Equal(Plugin.Master, MasterCatalog.FindMasterPrefab("DeidaraMonsterMaster"));
            foreach (var skill in new[] { SkillSetup.Combo, SkillSetup.Menagerie, SkillSetup.Dragon, SkillSetup.Shot, SkillSetup.C3, SkillSetup.Katsu, SkillSetup.Karura })
                Assert.Contains(skill, pack.skillDefs);
            // The voice language slot's family and both its variants.
            var voice = Assert.Single(pack.skillFamilies, f => f.variants.Length == 2);
            Assert.All(voice.variants, v => Assert.Contains(v.skillDef, pack.skillDefs));
            Assert.Contains(BuffCatalog.buffDefs, b => b.name.Contains("C4"));
            var effects = pack.effectDefs.Select(e => e.prefab).ToList();
            foreach (var fx in new[] { ClayFx.Blast, ClayFx.Chain, ClayFx.Punch, ClayFx.Crumble, ClayFx.Poof, ClayFx.ShotBlast, ClayFx.C3Impact, ClayFx.Crush, ClayFx.Rupture, ClayFx.C0, Disintegrate.Effect })
                Assert.Contains(fx, effects);
            string ready = Game.Log.Single(l => l.Contains("DEIDARA_READY"));
            // The ready line must carry the body index and survivor index the game assigned, the
            // count of Plugin.Skills, and a literal skin count of 4 that matches the four tokens
            // above.
            Assert.Contains("body=" + body + " skills=" + Plugin.Skills.Count + " survivor=" + SurvivorCatalog.FindSurvivorIndex("Deidara") + " skins=4", ready);
            Assert.Contains(Game.Log, l => l.Contains("DEIDARA_BUILD"));
        }
    }
}
