/*
 * Checks the secondary's clay volleys through the global charge list, filtered to one owner. A tap
 * throws spiders that attach to the enemies near the aim. A hold past the hold time throws birds
 * that arm near the aim point. The live-charge cap removes the oldest charges first but is never
 * taken below four.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace DeidaraMod.Tests
{
    public class ClayTests
    {
        /// <summary>
        /// The truth test on each charge drops destroyed ones, so the list holds only live charges
        /// owned by this body.
        /// </summary>
        static List<ClayCharge> Mine(CharacterBody me) => ClayCharge.All.Where(c => c && c.ownerObj == me.gameObject).ToList();

        [Fact]
        public void ATapThrowsSpidersThatArmOnTheEnemiesNearby()
        {
            CharacterBody me = Game.Stage();
            var foes = new[] { GameHost.SpawnEnemy(new Vector3(-3f, 1.25f, 9f), false), GameHost.SpawnEnemy(new Vector3(3f, 1.25f, 9f), false) };
            GameHost.AimAt(new Vector3(0f, 1f, 9f));
            Game.Press("secondary");
            GameHost.Wait(4f);
            List<ClayCharge> spiders = Mine(me);
            Assert.Equal(Tuning.C1PerVolley.Value, spiders.Count);
            foreach (ClayCharge s in spiders)
            {
                Assert.Equal(ClayKind.Spider, s.kind);
                Assert.Equal(ClayState.Attached, s.state);
                Assert.Contains(s.Victim, foes);
            }
            // Beyond every spider being on a foe, each foe must carry at least one spider, so the
            // volley spreads across both.
            Assert.All(foes, f => Assert.Contains(spiders, s => s.Victim == f));
        }

        [Fact]
        public void AHoldThrowsBirdsThatSettleAtTheAimPoint()
        {
            CharacterBody me = Game.Stage();
            var aim = new Vector3(6f, 0f, 14f);
            GameHost.AimAt(aim);
            // The extra tenth of a second carries the press past the hold threshold.
            Game.Press("secondary", Tuning.C1HoldTime.Value + 0.1f);
            GameHost.Wait(2f);
            List<ClayCharge> birds = Mine(me);
            Assert.Equal(Tuning.C1PerVolley.Value, birds.Count);
            foreach (ClayCharge b in birds)
            {
                Assert.Equal(ClayKind.Bird, b.kind);
                Assert.True(b.Armed);
                // Each bird takes its own spot beside the aim point (1.2 m per side step) and may
                // meet the ground just short of it.
                Assert.InRange((b.WorldPos() - aim).magnitude, 0f, 2f);
            }
        }

        [Fact]
        public void PastTheCapTheOldestChargesFizzleButTheCapNeverDropsBelowFour()
        {
            CharacterBody me = Game.Stage();
            int cap = Tuning.C1MaxCharges.Value;
            try
            {
                Tuning.C1MaxCharges.Value = 2;
                Game.Press("secondary");
                GameHost.Wait(0.5f);
                List<ClayCharge> first = Mine(me);
                // The cap is set to two, yet all four charges of the volley stay, which shows the
                // floor of four at work.
                Assert.Equal(4, first.Count);
                Tuning.C1MaxCharges.Value = 5;
                Game.Press("secondary");
                GameHost.Wait(0.5f);
                List<ClayCharge> live = Mine(me);
                // With the cap at five, the second volley of four brings eight live charges. The
                // three oldest fizzle, so five remain: one from the first volley and the four new
                // ones.
                Assert.Equal(5, live.Count);
                Assert.Single(first, c => c);
                Assert.Equal(4, live.Count(c => !first.Contains(c)));
            }
            finally { Tuning.C1MaxCharges.Value = cap; }
        }
    }
}
