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
            ContentPack pack = ContentManager.loadedPacks.First(p => p.identifier == Plugin.Id);
            Assert.Contains(Plugin.Body, pack.bodyPrefabs);
            Assert.Contains(Plugin.Survivor, pack.survivorDefs);
            Assert.Equal(Plugin.Display, Plugin.Survivor.displayPrefab);
            Assert.Contains(Plugin.Master, pack.masterPrefabs);
            foreach (var skill in new[] { SkillSetup.Combo, SkillSetup.Menagerie, SkillSetup.Dragon, SkillSetup.Shot, SkillSetup.C3, SkillSetup.Katsu, SkillSetup.Karura })
                Assert.Contains(skill, pack.skillDefs);
            Assert.Equal(Plugin.Families.Count, pack.skillFamilies.Length);
            // The voice language slot's family and both its variants.
            var voice = Assert.Single(pack.skillFamilies, f => f.variants.Length == 2);
            Assert.All(voice.variants, v => Assert.Contains(v.skillDef, pack.skillDefs));
            Assert.Contains(pack.buffDefs, b => b.name.Contains("C4"));
            var effects = pack.effectDefs.Select(e => e.prefab).ToList();
            foreach (var fx in new[] { ClayFx.Blast, ClayFx.Chain, ClayFx.Punch, ClayFx.Crumble, ClayFx.Poof, ClayFx.ShotBlast, ClayFx.C3Impact, ClayFx.Crush, ClayFx.Rupture, ClayFx.C0, Disintegrate.Effect })
                Assert.Contains(fx, effects);
            foreach (var type in Plugin.StateTypes) Assert.Contains(type, pack.entityStateTypes);
            string ready = Game.Log.Single(l => l.Contains("DEIDARA_READY"));
            Assert.Contains("body=" + BodyCatalog.FindBodyIndex(Plugin.Body) + " skills=" + Plugin.Skills.Count + " survivor=" + SurvivorCatalog.FindSurvivorIndex("Deidara") + " skins=4", ready);
            Assert.NotEqual(BodyIndex.None, BodyCatalog.FindBodyIndex(Plugin.Body));
            Assert.Contains(Game.Log, l => l.Contains("DEIDARA_BUILD"));
        }
    }
}
