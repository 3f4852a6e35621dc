/*
 * Checks the C4 skill on the special slot. Its cloud arms the enemies inside it with a buff, but
 * only after it ruptures. Katsu then crushes each armed enemy once, with the boss's hit capped at
 * a fraction of its full health. Further tests cover the crush effect and the dissolve copy on
 * scaled models. Hits come from the shared record, sliced from the index taken before each action,
 * and the lowered boss cap is put back in finally.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace DeidaraMod.Tests
{
    public class KaruraTests
    {
        // Damage each victim takes while the game runs, as the game reports it.
        static List<DamageDealtMessage> Dealt(System.Action run)
        {
            // Entries before this index belong to earlier actions and are skipped.
            int from = Game.Hits.Count;
            run();
            return Game.Hits.Skip(from).ToList();
        }

        [Fact]
        public void CloudArmsEnemiesInsideAndKatsuCrushesThemOnce()
        {
            Game.Load();
            float cap = Tuning.C4BossCapFraction.Value;
            try
            {
                // A small cap makes the boss's crush land on the cap rather than on the full C4
                // damage.
                Tuning.C4BossCapFraction.Value = 0.02f;
                CharacterBody player = Game.Stage();
                CharacterBody imp = GameHost.SpawnEnemy(new Vector3(0f, 1.5f, 16f), false);
                // imp and boss stand near the aim point, while far is placed well away from it,
                // outside the cloud.
                CharacterBody boss = GameHost.SpawnEnemy(new Vector3(12f, 4.5f, 16f), true);
                CharacterBody far = GameHost.SpawnEnemy(new Vector3(-120f, 1.5f, -120f), false);
                GameHost.Wait(0.3f);
                GameHost.AimAt(new Vector3(6f, 0f, 16f));
                Game.Press("special");
                GameHost.Wait(1.5f);
                // Before the rupture nothing is armed, so Katsu cannot run yet.
                Assert.False(imp.HasBuff(Karura.Armed));
                Assert.Equal(0, ClayOwner.ArmedCount(player));
                Assert.Contains(Game.Log, l => l.Contains("DEIDARA_C4 cloud at"));
                // Three seconds more take the cloud past its rupture, when both near enemies carry
                // the buff.
                GameHost.Wait(3f);
                Assert.True(imp.HasBuff(Karura.Armed));
                Assert.True(boss.HasBuff(Karura.Armed));
                Assert.False(far.HasBuff(Karura.Armed));
                Assert.Equal(2, ClayOwner.ArmedCount(player));
                // The marks outlast the cloud, so the crush is not undone by a later scan.
                GameHost.Wait(10f);
                Assert.True(imp.HasBuff(Karura.Armed));

                var hits = Dealt(() => { Game.Press("extra1"); GameHost.Wait(1f); });
                // LastC4 reports two crushed targets.
                Assert.Equal(2, Katsu.LastC4);
                // One crush each: C4Damage x body damage, the boss capped at its fraction of full health.
                Assert.Equal(player.damage * Tuning.C4Damage.Value, hits.Single(h => h.victim == imp.gameObject).damage, 3);
                // With the cap at 0.02, the boss takes 0.02 of its full combined health.
                Assert.Equal(boss.healthComponent.fullCombinedHealth * 0.02f, hits.Single(h => h.victim == boss.gameObject).damage, 3);
                Assert.DoesNotContain(hits, h => h.victim == far.gameObject);
                Assert.False(imp.HasBuff(Karura.Armed));
                Assert.False(boss.HasBuff(Karura.Armed));
                // All marks are gone after the crush, so the armed count drops to zero.
                Assert.Equal(0, ClayOwner.ArmedCount(player));
            }
            finally { Tuning.C4BossCapFraction.Value = cap; }
        }

        [Fact]
        public void ASecondCrushMidSquashStillRestoresTheModel()
        {
            Game.Stage();
            CharacterBody imp = GameHost.SpawnEnemy(new Vector3(0f, 1.5f, 16f), false);
            Transform model = imp.modelLocator.modelTransform;
            Vector3 scale = model.localScale;
            // The second crush starts while the first still squashes the model, as its smaller x
            // scale shows.
            Fx.EmitRoot(ClayFx.Crush, imp.corePosition, 1.6f, imp.footPosition, 0f, imp.gameObject);
            GameHost.Wait(0.1f);
            Assert.True(model.localScale.x < scale.x);
            Fx.EmitRoot(ClayFx.Crush, imp.corePosition, 1.6f, imp.footPosition, 0f, imp.gameObject);
            GameHost.Wait(1.5f);
            // After 1.5 s the scale is exactly what it was before both crushes.
            Assert.Equal(scale, model.localScale);
        }

        [Fact]
        public void AMarkedScaledBodyDissolvesIntoACopyOfItsSize()
        {
            Game.Stage();
            // The foe is spawned from DeidaraMonsterMaster, and its model is set to double scale
            // after 0.3 s.
            CharacterBody foe = GameHost.SpawnMaster("DeidaraMonsterMaster", new Vector3(0f, 1f, 16f));
            GameHost.Wait(0.3f);
            foe.modelLocator.modelTransform.localScale = Vector3.one * 2f;
            var skins = foe.modelLocator.modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>();
            // Bounds are keyed by "piece_" plus each renderer's name, which is the name the
            // matching copy piece is expected to carry.
            var bounds = skins.ToDictionary(r => "piece_" + r.name, r => r.bounds);
            foe.AddBuff(Karura.Armed);
            GameHost.Kill(foe);
            GameHost.Wait(0.1f);
            // Pieces are the mesh renderers whose parent is named DeidaraC4DustCopy.
            var pieces = Object.FindObjectsOfType<MeshRenderer>().Where(r => r.transform.parent && r.transform.parent.name == "DeidaraC4DustCopy").ToList();
            Assert.NotEmpty(bounds);
            Assert.Equal(bounds.Count, pieces.Count);
            // Each piece must match its source in size and centre with a combined error under a
            // hundredth, so the copy keeps the doubled scale.
            foreach (var piece in pieces)
                Assert.True((piece.bounds.size - bounds[piece.name].size).magnitude + (piece.bounds.center - bounds[piece.name].center).magnitude < 0.01f, piece.name);
        }
    }
}
