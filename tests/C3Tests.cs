/*
 * Drives the C3 skill in the second extra slot through staged input. Below the minimum height the
 * skill stays unready and keeps its stock. From a high ride it drops a doll that falls and then
 * hits each enemy in range exactly once. Both tests read state off the staged body, count live
 * C3Doll objects, and check the posted sound events and the shared hit record.
 */
using System.Linq;
using ExtraSkillSlots;
using RoR2;
using UnityEngine;
using Xunit;

namespace DeidaraMod.Tests
{
    public class C3Tests
    {
        /// <summary>
        /// The C3 skill is read from the ExtraSkillLocator's second extra slot, not from the
        /// standard skill locator.
        /// </summary>
        static GenericSkill Slot(CharacterBody body) { return body.GetComponent<ExtraSkillLocator>().extraSecond; }

        /// <summary>
        /// Counting every C3Doll in the scene gives zero once a doll has gone off, so the tests use
        /// it to see both a spawn and its end.
        /// </summary>
        static int Dolls() { return UnityEngine.Object.FindObjectsOfType<C3Doll>().Length; }

        [Fact]
        public void BelowMinHeightTheKeyDoesNothing()
        {
            CharacterBody body = Game.Stage();
            GenericSkill c3 = Slot(body);
            // On foot, and mounted but only a few metres up: not ready, and a press keeps the stock.
            for (int mounted = 0; mounted < 2; mounted++)
            {
                // Only the second pass mounts, and the short wait lets the ride start before its
                // mounted state is checked.
                if (mounted == 1) { Game.Press("utility"); GameHost.Wait(0.3f); }
                Assert.Equal(mounted == 1, DragonRide.Mounted(body));
                Assert.True(body.footPosition.y < Tuning.C3MinHeight.Value);
                Assert.False(c3.skillDef.IsReady(c3));
                Game.Press("extra2");
                GameHost.Wait(0.2f);
                Assert.Equal(1, c3.stock);
                Assert.Equal(0, Dolls());
            }
        }

        [Fact]
        public void HighDropFallsAndBlastsAroundAndAboveEachOnce()
        {
            CharacterBody body = Game.Stage();
            GenericSkill c3 = Slot(body);
            // A boss beside the impact (inside both the blast and the column), one in the blast only,
            // a flyer high in the column only, and one beyond the radius.
            CharacterBody boss = GameHost.SpawnEnemy(new Vector3(3f, 0.1f, 3f), true);
            CharacterBody side = GameHost.SpawnEnemy(new Vector3(-30f, 0.1f, 0f), false);
            CharacterBody far = GameHost.SpawnEnemy(new Vector3(-Tuning.C3Radius.Value - 15f, 0.1f, 0f), false);
            CharacterBody above = GameHost.SpawnEnemy(new Vector3(0f, 70f, 0f), false);
            above.characterMotor.isFlying = true;
            // Cleared here so that no hit from staging is counted as the blast's.
            var hits = Game.Hits;
            hits.Clear();
            Game.Press("utility");
            // Two seconds of held jump lift the ride past the minimum height with at least two
            // metres to spare, as checked below.
            GameHost.Hold("jump", true); GameHost.Wait(2f); GameHost.Hold("jump", false);
            GameHost.Wait(0.3f);
            Assert.True(body.footPosition.y > Tuning.C3MinHeight.Value + 2f);
            Assert.True(c3.skillDef.IsReady(c3));
            float pressed = Time.time;
            Game.Press("extra2");
            Assert.Equal(0, c3.stock);
            Assert.Contains(AkSoundEngine.Posted, p => p.time >= pressed && p.eventName.Contains("Explosive"));
            // The doll drops from under the dragon and falls.
            C3Doll doll = UnityEngine.Object.FindObjectsOfType<C3Doll>().Single();
            float y = doll.transform.position.y;
            Assert.True(y < body.footPosition.y);
            GameHost.Wait(0.3f);
            Assert.True(doll.transform.position.y < y - 1f);
            // There is no hit yet: damage waits for the impact, not for the release.
            Assert.Empty(hits);
            GameHost.Wait(2f);
            Assert.Equal(0, Dolls());
            Assert.Contains(AkSoundEngine.Posted, p => p.time > pressed && p.eventName.Contains("C3Impact"));

            // This is the expected damage per victim, and the check below allows a difference only
            // from the third decimal place on.
            float dmg = Tuning.C3Damage.Value * body.damage;
            foreach (CharacterBody v in new[] { boss, side, above })
            {
                var got = hits.Where(h => h.victim == v.gameObject).ToList();
                Assert.Single(got);
                Assert.Equal(body.gameObject, got[0].attacker);
                Assert.Equal(dmg, got[0].damage, 3);
            }
            // far stands fifteen metres beyond the radius, so it takes no hit and keeps its full
            // health.
            Assert.DoesNotContain(hits, h => h.victim == far.gameObject);
            Assert.Equal(far.healthComponent.fullHealth, far.healthComponent.health);
        }
    }
}
