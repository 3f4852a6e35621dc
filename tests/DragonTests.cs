/*
 * Exercises the dragon ride on the utility slot through staged input. Mounting swaps the body
 * state and the primary, jump and sprint change altitude, and a second press dismounts and starts
 * the cooldown. Fall damage stays ignored until the first landing. Further tests check the built
 * rig and the pinned rider, where the snakes dropped by the mounted primary end up, a drop at the
 * lowest hover, a drop at high attack speed, and a sprint tap against a hold. Damage is read from
 * the shared hit record and snakes from the global charge list.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace DeidaraMod.Tests
{
    public class DragonTests
    {
        [Fact]
        public void MountClimbDescendDismountAndSafeLanding()
        {
            CharacterBody body = Game.Stage();
            // Kept so the stock and cooldown can be read after dismounting.
            GenericSkill ride = body.skillLocator.utility;
            Game.Press("utility");
            GameHost.Wait(0.3f);
            Assert.Equal("DragonRide", Game.State(body, "Body"));
            // While riding, the primary is the Shot skill rather than the combo.
            Assert.Equal(SkillSetup.Shot, body.skillLocator.primary.skillDef);
            Assert.True((body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0);

            // Jump climbs (about 100 m in 10 s), Sprint held descends.
            float y0 = body.transform.position.y;
            GameHost.Hold("jump", true); GameHost.Wait(10f); GameHost.Hold("jump", false);
            float top = body.transform.position.y;
            // The message shows the height reached if the climb falls short.
            Assert.True(top > y0 + 80f, "climbed to " + top);
            GameHost.Hold("sprint", true); GameHost.Wait(1f); GameHost.Hold("sprint", false);
            Assert.True(body.transform.position.y < top - 3f, "descended to " + body.transform.position.y);

            // Pressing again dismounts and drains the stock; the cooldown starts.
            Game.Press("utility");
            GameHost.Wait(0.1f);
            Assert.Equal("DeidaraMain", Game.State(body, "Body"));
            Assert.Equal(SkillSetup.Combo, body.skillLocator.primary.skillDef);
            Assert.Equal(0, ride.stock);
            // Half a second of slack covers the frames that have run since the press.
            Assert.True(ride.cooldownRemaining > Tuning.RideCooldown.Value - 0.5f);

            // The fall from ~90 m would hurt (landing past jump power + 20), but the flag holds
            // until the first landing and is cleared by it.
            for (int i = 0; i < 100 && !body.characterMotor.isGrounded; i++)
            {
                // This is checked every tenth of a second for up to ten seconds, so the flag must
                // hold at each check of the fall.
                Assert.True((body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0);
                GameHost.Wait(0.1f);
            }
            Assert.True(body.characterMotor.isGrounded);
            GameHost.Wait(0.5f);
            // Full health after landing shows the fall did no damage, and the flag is then clear.
            Assert.Equal(body.healthComponent.fullHealth, body.healthComponent.health);
            Assert.Equal(CharacterBody.BodyFlags.None, body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage);

            // With the stock drained a press cannot remount; the cooldown brings it back.
            Game.Press("utility");
            GameHost.Wait(0.1f);
            Assert.Equal("DeidaraMain", Game.State(body, "Body"));
            // After a full RideCooldown the stock is back to one.
            GameHost.Wait(Tuning.RideCooldown.Value);
            Assert.Equal(1, ride.stock);
        }

        [Fact]
        public void RideRigBuildsDragonAndPinsRider()
        {
            CharacterBody body = Game.Stage();
            CharVisual cv = CharVisual.Find(body);
            Game.Press("utility");
            GameHost.Hold("jump", true);
            GameHost.Wait(1f);
            // The rig is looked up by name under the presentation transform after a second of
            // climbing.
            Transform dragon = cv.Presentation.Find("DragonRig");
            Assert.True(cv.Ride.Active);
            Assert.NotNull(dragon);
            // Only the x scale is compared, to three decimal places.
            Assert.Equal(Tuning.RideScale.Value, dragon.localScale.x, 3);
            Assert.Contains(Game.Log, l => l.Contains("DEIDARA_RIDE dragon built"));
            // The rider's pelvis sits on the calibrated seat of the saddle bone while it climbs.
            Transform saddle = dragon.GetComponentsInChildren<Transform>().First(t => t.name.EndsWith("_spine1"));
            for (int i = 0; i < 3; i++)
            {
                GameHost.Wait(0.3f);
                // The seat point in saddle space, moved to world space, must lie within a
                // millimetre of the pelvis bone at each of the three checks.
                Assert.True((saddle.TransformPoint(RideRig.SeatRef) - cv.Bone("pelvis").position).magnitude < 1e-3f);
            }
            GameHost.Hold("jump", false);
            Game.Press("utility");
            GameHost.Wait(0.1f);
            Assert.False(cv.Ride.Active);
            // Unity's overloaded equality reports the destroyed rig as null after the dismount,
            // and the rig's offset is back at zero.
            Assert.True(dragon == null);
            Assert.Equal(Vector3.zero, cv.Rig.localPosition);
        }

        [Fact]
        public void SnakesFallBiteAndStayArmed()
        {
            CharacterBody body = Game.Stage();
            CharacterBody enemy = GameHost.SpawnEnemy(new Vector3(0f, 0.1f, 5f), false);
            var hits = Game.Hits;
            // Clearing the shared record means every entry counted below is a bite.
            hits.Clear();
            Game.Press("utility");
            // A climb of 0.6 s puts the ride just above the enemy before the primary drops the
            // snakes.
            GameHost.Hold("jump", true); GameHost.Wait(0.6f); GameHost.Hold("jump", false);
            GameHost.Wait(0.5f);
            Game.Press("primary");
            GameHost.Wait(0.2f);
            // Snakes are still in the air below the dragon.
            var snakes = ClayCharge.All.Where(c => c.kind == ClayKind.Snake).ToList();
            // Snakes are selected by kind alone, so every snake in the global list counts, whoever
            // owns it.
            Assert.Equal(Tuning.SnakesPerDrop.Value, snakes.Count);
            Assert.All(snakes, s => Assert.Equal(ClayState.Moving, s.state));
            GameHost.Wait(3f);
            // Each bites once on attaching, for ShotDamage x body damage, and stays armed on it.
            Assert.All(snakes, s => { Assert.Equal(ClayState.Attached, s.state); Assert.Equal(enemy, s.Victim); });
            var bites = hits.Where(h => h.victim == enemy.gameObject).ToList();
            // There is one hit per snake, so no snake bites twice within the three seconds.
            Assert.Equal(snakes.Count, bites.Count);
            Assert.All(bites, h => Assert.Equal(Tuning.ShotDamage.Value * body.damage, h.damage, 3));
        }

        [Fact]
        public void ASnakeWhoseBiteKillsStaysWhereItBit()
        {
            CharacterBody body = Game.Stage();
            CharacterBody enemy = GameHost.SpawnEnemy(new Vector3(0f, 0.1f, 5f), false);
            // The enemy is set to one health point so the first bite kills it.
            enemy.healthComponent.health = 1f;
            Game.Press("utility");
            GameHost.Hold("jump", true); GameHost.Wait(0.6f); GameHost.Hold("jump", false);
            GameHost.Wait(0.5f);
            Game.Press("primary");
            GameHost.Wait(3f);
            Assert.False(enemy && enemy.healthComponent.alive);
            var snakes = ClayCharge.All.Where(c => c.kind == ClayKind.Snake).ToList();
            Assert.Equal(Tuning.SnakesPerDrop.Value, snakes.Count);
            // The one that bit stays on the spot it bit, not back where it was dropped.
            Assert.All(snakes, s => Assert.True(s.pos.y < 3f, s.state + " at " + s.pos));
        }

        [Fact]
        public void ADropAtTheLowestHoverBitesAnEnemyBelow()
        {
            CharacterBody body = Game.Stage();
            CharacterBody enemy = GameHost.SpawnEnemy(new Vector3(0f, 0.1f, 5f), false);
            Game.Press("utility");
            // Sprint held descends until the ride hovers at its floor, 3.2 m above the ground.
            GameHost.Hold("sprint", true); GameHost.Wait(4f); GameHost.Hold("sprint", false);
            // This is compared to one decimal place: at the hover floor the transform sits one
            // unit above MinAltitude.
            Assert.Equal(DragonRide.MinAltitude + 1f, body.transform.position.y, 1);
            Game.Press("primary");
            GameHost.Wait(3f);
            Assert.Contains(Game.Hits, h => h.victim == enemy.gameObject);
            Assert.Contains(ClayCharge.All, c => c.kind == ClayKind.Snake && c.Victim == enemy);
        }

        [Fact]
        public void AtHighAttackSpeedADropStillDropsItsSnakes()
        {
            CharacterBody body = Game.Stage();
            // RecalculateStats applies the raised base attack speed before the ride starts.
            body.baseAttackSpeed = 5f; body.RecalculateStats();
            Game.Press("utility");
            GameHost.Hold("jump", true); GameHost.Wait(1f); GameHost.Hold("jump", false);
            Game.Press("primary");
            GameHost.Wait(0.3f);
            // Snakes are counted 0.3 s after the press and filtered to this body's own.
            Assert.Equal(Tuning.SnakesPerDrop.Value, ClayCharge.All.Count(c => c.kind == ClayKind.Snake && c.ownerObj == body.gameObject));
        }

        [Fact]
        public void ASprintTapStartsTheBombingPassAndAHoldBlocksIt()
        {
            CharacterBody body = Game.Stage();
            Game.Press("utility");
            GameHost.Hold("jump", true); GameHost.Wait(1f); GameHost.Hold("jump", false);
            // Aim and movement both point backward, so the ride flies straight and its speed can
            // settle over three seconds.
            GameHost.AimAt(body.transform.position + Vector3.back * 1000f);
            GameHost.Move(Vector3.back);
            GameHost.Wait(3f);
            // With zero decimal places, the cruise speed must round to RideSpeed.
            Assert.Equal(Tuning.RideSpeed.Value, DragonRide.LastSpeed, 0);
            // A tap goes on sprinting after the key is let go, at the bombing pass's speed.
            Game.Press("sprint", 0.1f);
            GameHost.Wait(3f);
            // Three seconds after a 0.1 s tap, the speed is still above RideSprint.
            Assert.True(DragonRide.LastSpeed > Tuning.RideSprint.Value, "flew at " + DragonRide.LastSpeed);
            // A hold descends and ends the pass.
            GameHost.Hold("sprint", true); GameHost.Wait(0.5f);
            // Half a second of holding is enough for the ride to be descending with sprinting off.
            Assert.True(DragonRide.LastDescending && !body.isSprinting);
            GameHost.Hold("sprint", false);
        }
    }
}
