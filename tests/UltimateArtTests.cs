/*
 * Exercises the death blast by killing the player with enemies placed at set distances. It follows
 * the posted log lines, the damage records in Game.Hits, and whether UltimateArt keeps the corpse.
 * Tuning values are shared config, so the first case saves them and restores them in finally. The
 * second case shows that a pending revive defers the blast to the next real death.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace DeidaraMod.Tests
{
    public class UltimateArtTests
    {
        [Fact]
        public void DeathBlastHitsEnemiesInRadiusAfterTheDelayAndHoldsTheBody()
        {
            Game.Load();
            float cap = Tuning.C0BossCapFraction.Value, coef = Tuning.C0Damage.Value;
            var hits = Game.Hits;
            try
            {
                Tuning.C0BossCapFraction.Value = 0.02f;
                Tuning.C0Damage.Value = 5f;
                CharacterBody player = Game.Stage();
                CharacterBody near = GameHost.SpawnEnemy(new Vector3(0f, 1.5f, 20f), false);
                CharacterBody boss = GameHost.SpawnEnemy(new Vector3(-60f, 4.5f, 0f), true);
                CharacterBody far = GameHost.SpawnEnemy(new Vector3(100f, 1.5f, 0f), false);
                GameHost.Wait(0.3f);
                GameObject corpse = player.gameObject;
                // Captured before the kill, so the expected damage is the living player's damage
                // times the coefficient of 5 set above.
                float expected = player.damage * 5f;
                int logAt = Game.Log.Count;
                GameHost.Kill(player);
                // Cleared after the kill, so the later checks see only what the blast deals.
                hits.Clear();
                // Armed at death; the blast waits 0.25 s + C0Delay + the gather.
                GameHost.Wait(0.2f + Tuning.C0Delay.Value + ClayFx.C0Gather);
                Assert.Equal("DeidaraDeath", Game.State(player, "Body"));
                Assert.Empty(hits);
                Assert.Contains(Game.Log.Skip(logAt), l => l.Contains("DEIDARA_C0 confirmed death"));
                GameHost.Wait(1.8f);
                // Past the game's 2 s corpse removal the body stays while the blast runs.
                Assert.True(corpse);
                Assert.True(UltimateArt.Holding(corpse));
                Assert.Equal(expected, hits.Single(h => h.victim == near.gameObject).damage, 3);
                // The boss takes the cap, 2% of its full combined health, in place of the
                // coefficient damage.
                Assert.Equal(boss.healthComponent.fullCombinedHealth * 0.02f, hits.Single(h => h.victim == boss.gameObject).damage, 3);
                Assert.DoesNotContain(hits, h => h.victim == far.gameObject);
                GameHost.Wait(0.8f);
                Assert.Contains(Game.Log.Skip(logAt), l => l.Contains("DEIDARA_C0 done victims=2"));
                Assert.False(UltimateArt.Holding(corpse));
                GameHost.Wait(0.2f);
                Assert.False(corpse);
                // Exactly two records: each victim in range is struck once.
                Assert.Equal(2, hits.Count);
            }
            finally
            {
                Tuning.C0BossCapFraction.Value = cap; Tuning.C0Damage.Value = coef;
            }
        }

        [Fact]
        public void StandsDownWhileAReviveIsPending()
        {
            CharacterBody player = Game.Stage();
            CharacterBody near = GameHost.SpawnEnemy(new Vector3(0f, 1.5f, 20f), false);
            GameHost.PlayerMaster.extraLives = 1;
            int logAt = Game.Log.Count;
            GameHost.Kill(player);
            GameHost.Wait(1.5f);
            Assert.Contains(Game.Log.Skip(logAt), l => l.Contains("DEIDARA_C0 skipped: revive pending"));
            // Absence here matters: the later search from the same logAt index can then only find
            // the second death's line.
            Assert.DoesNotContain(Game.Log.Skip(logAt), l => l.Contains("DEIDARA_C0 confirmed death"));
            Assert.Equal(near.healthComponent.fullHealth, near.healthComponent.health);
            // The charge is kept for the real death: the revived body's death fires it.
            GameHost.Wait(1f);
            GameHost.Kill(GameHost.PlayerMaster.GetBody());
            GameHost.Wait(0.5f);
            Assert.Contains(Game.Log.Skip(logAt), l => l.Contains("DEIDARA_C0 confirmed death"));
        }
    }
}
