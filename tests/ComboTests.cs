/*
 * Drives the primary's three-stage melee chain against a boss spawned in reach. It compares the
 * damage recorded on that boss with the tuned hit multipliers times body damage. The chain
 * advances only while presses come inside its window, and holding the button chains it too. The
 * finisher plants an armed beetle that Katsu then detonates. The last test reads the Weapon state
 * machine and move speed to follow the slowdown.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace DeidaraMod.Tests
{
    public class ComboTests
    {
        // Deidara with no crit chance and a Titan standing in reach in front of him.
        static CharacterBody Setup(out CharacterBody foe)
        {
            CharacterBody me = Game.Stage();
            // The foe is spawned with the boss flag, four metres up and three ahead, and the aim
            // goes to its core so every swing reaches it.
            foe = GameHost.SpawnEnemy(new Vector3(0f, 4f, 3f), true);
            GameHost.AimAt(foe.corePosition);
            // The chain position is process-wide; let any earlier swing's window run out.
            GameHost.Wait(1f);
            return me;
        }

        // Damage the foe takes from him while the presses run, each press followed by its wait.
        static List<float> Swings(CharacterBody me, CharacterBody foe, string button, params float[] waits)
        {
            // Only hits recorded after this index count, so entries from earlier tests are
            // skipped. They are further filtered to this attacker and this victim.
            int from = Game.Hits.Count;
            foreach (float w in waits) { Game.Press(button); GameHost.Wait(w); }
            return Game.Hits.Skip(from).Where(m => m.attacker == me.gameObject && m.victim == foe.gameObject).Select(m => m.damage).ToList();
        }

        [Fact]
        public void ThreePressesChainStagesAndTheFinisherPlantsABeetle()
        {
            CharacterBody me = Setup(out CharacterBody foe);
            float d = me.damage;
            // Waits of 0.6 s keep each press inside the chain window, so the stages run one, two,
            // three.
            Assert.Equal(new[] { Tuning.M1Hit1.Value * d, Tuning.M1Hit2.Value * d, Tuning.M1Hit3.Value * d }, Swings(me, foe, "primary", 0.6f, 0.6f, 0.6f));
            ClayCharge beetle = Assert.Single(ClayCharge.All, c => c.ownerObj == me.gameObject);
            Assert.Equal(ClayKind.Beetle, beetle.kind);
            Assert.True(beetle.Armed);
            Assert.Equal(foe, beetle.Victim);
            // Katsu blows a beetle for 1.15 x the charge damage.
            Assert.Equal(Tuning.KatsuDamage.Value * 1.15f * d, Assert.Single(Swings(me, foe, "extra1", 0.5f)), 3);
        }

        [Fact]
        public void AfterTheChainWindowThePressStartsOver()
        {
            CharacterBody me = Setup(out CharacterBody foe);
            float d = me.damage;
            // The 1.5 s pause after the second press lets the window lapse, so the third press
            // deals the first stage's damage again.
            Assert.Equal(new[] { Tuning.M1Hit1.Value * d, Tuning.M1Hit2.Value * d, Tuning.M1Hit1.Value * d }, Swings(me, foe, "primary", 0.6f, 1.5f, 0.6f));
        }

        [Fact]
        public void HoldingThePrimaryChainsTheWholeString()
        {
            CharacterBody me = Setup(out CharacterBody foe);
            float d = me.damage;
            int from = Game.Hits.Count;
            GameHost.Hold("primary", true);
            GameHost.Wait(1.8f);
            GameHost.Hold("primary", false);
            // Take(3) keeps only the first three hits, since within 1.8 s the held button may
            // begin another round.
            var hits = Game.Hits.Skip(from).Where(m => m.victim == foe.gameObject).Select(m => m.damage).Take(3);
            Assert.Equal(new[] { Tuning.M1Hit1.Value * d, Tuning.M1Hit2.Value * d, Tuning.M1Hit3.Value * d }, hits);
        }

        [Fact]
        public void TheComboSlowsMovementUntilItEndsOrHeSteersAfterTheHit()
        {
            CharacterBody me = Setup(out _);
            float full = me.moveSpeed, slow = full * Tuning.M1MoveFraction.Value;
            Game.Press("primary");
            GameHost.Wait(0.1f);
            // Within 0.1 s of the press, move speed is cut to M1MoveFraction of full. A second
            // later the Weapon machine is idle and full speed is back.
            Assert.Equal(slow, me.moveSpeed, 3);
            GameHost.Wait(1f);
            Assert.Equal("Idle", Game.State(me, "Weapon"));
            Assert.Equal(full, me.moveSpeed, 3);

            // Steering lifts it once the hit has landed, while the swing still runs.
            GameHost.Move(Vector3.right);
            Game.Press("primary");
            GameHost.Wait(0.1f);
            Assert.Equal(slow, me.moveSpeed, 3);
            GameHost.Wait(0.15f);
            // At 0.25 s the Weapon machine is still in the combo, yet speed is already full.
            Assert.Equal("DetonatingCombo", Game.State(me, "Weapon"));
            Assert.Equal(full, me.moveSpeed, 3);
        }
    }
}
