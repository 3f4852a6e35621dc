/*
 * Drives Katsu through the game host. Two secondary casts plant clay charges on a boss, extra1
 * detonates them, and the damage records in Game.Hits are checked against the repeat falloff. A
 * second case checks that Katsu with nothing armed stays idle and keeps its stock.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace DeidaraMod.Tests
{
    public class KatsuTests
    {
        [Fact]
        public void EveryArmedChargeExplodesAndRepeatBlastsFallOff()
        {
            CharacterBody me = Game.Stage();
            CharacterBody titan = GameHost.SpawnEnemy(new Vector3(0f, 4f, 8f), true);
            CharacterBody far = GameHost.SpawnEnemy(new Vector3(0f, 1.25f, -14f), false);
            GameHost.AimAt(titan.corePosition);
            Game.Press("secondary");
            GameHost.Wait(0.4f);
            Game.Press("secondary");
            GameHost.Wait(3f);
            // Two casts 0.4 s apart, then 3 s for the clay to land, must leave eight charges, all
            // bound to the titan.
            Assert.Equal(8, ClayOwner.ArmedCount(me));
            Assert.All(ClayCharge.All, c => Assert.Equal(titan, c.Victim));

            // Records before this index come from the arming phase and are skipped.
            int from = Game.Hits.Count;
            Game.Press("extra1");
            Assert.Equal("KatsuCast", Game.State(me, "Katsu"));
            GameHost.Wait(1.5f);
            var hits = Game.Hits.Skip(from).Where(m => m.attacker == me.gameObject).ToList();

            Assert.Empty(ClayCharge.All);
            Assert.Equal(8, Katsu.LastCount);
            // The far enemy carries no charge, so it must keep its full health.
            Assert.Equal(far.healthComponent.fullHealth, far.healthComponent.health);
            // The first blast on a victim lands whole; the next ones are merged, each scaled by
            // max(floor, falloff^previous hits): 1, 0.85, 0.7225, ... with 0.85^7 under the 0.35 floor.
            float d = Tuning.KatsuDamage.Value * me.damage, sum = 0f;
            // With falloff 0.85 and floor 0.35, the eight terms add to about 4.88, so the total
            // should be about 4.88 times d.
            for (int k = 0; k < 8; k++) sum += Mathf.Max(Tuning.KatsuRepeatFloor.Value, Mathf.Pow(Tuning.KatsuRepeatFalloff.Value, k));
            Assert.All(hits, m => Assert.Equal(titan.gameObject, m.victim));
            Assert.Equal(d, hits[0].damage, 3);
            Assert.Equal(d * sum, hits.Sum(m => m.damage), 2);
        }

        [Fact]
        public void WithNoChargesKatsuCannotRun()
        {
            CharacterBody me = Game.Stage();
            GenericSkill slot = me.GetComponents<GenericSkill>().First(s => s.skillDef == SkillSetup.Katsu);
            Game.Press("extra1");
            GameHost.Wait(0.2f);
            Assert.Equal("Idle", Game.State(me, "Katsu"));
            // Equal stock shows the refused press spent nothing.
            Assert.Equal(slot.maxStock, slot.stock);
        }
    }
}
