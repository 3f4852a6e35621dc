using RoR2;
using UnityEngine;
using Xunit;

namespace DeidaraMod.Tests
{
    public class WallRunTests
    {
        // Walks to the wall (face at z=29.5), jumps with no move along it and waits near the top
        // of the jump, then aims along the wall (+x) at the given pitch.
        static CharacterBody Airborne(float pitch)
        {
            CharacterBody body = Game.Stage();
            GameHost.Move(Vector3.forward);
            GameHost.Wait(5f);
            Assert.True(body.characterMotor.isGrounded && body.transform.position.z > 28.5f);
            GameHost.Hold("jump", true); GameHost.Wait(0.4f); GameHost.Hold("jump", false);
            float a = pitch * Mathf.Deg2Rad;
            GameHost.AimAt(body.inputBank.aimOrigin + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * 1000f);
            return body;
        }

        static float Speed(CharacterBody body) { return Tuning.WallSpeed.Value * body.moveSpeed / body.baseMoveSpeed; }

        [Fact]
        public void RunsAlongTheWallAndJumpsOffWithoutAnAirJump()
        {
            CharacterBody body = Airborne(0f);
            CharacterMotor m = body.characterMotor;
            Assert.Equal(1, m.jumpCount);
            GameHost.Hold("sprint", true);
            GameHost.Move(Vector3.right);
            GameHost.Wait(0.2f);
            // Along the wall at WallSpeed scaled by the sprint's move speed, held against gravity.
            float y = body.transform.position.y, x = body.transform.position.x;
            GameHost.Wait(0.5f);
            Assert.Equal(Tuning.WallSpeed.Value * Tuning.SprintMultiplier.Value, Speed(body), 3);
            Assert.InRange(body.transform.position.x - x, Speed(body) * 0.5f - 0.05f, Speed(body) * 0.5f + 0.05f);
            Assert.InRange(body.transform.position.y, y - 0.01f, y + 0.01f);
            Assert.True(body.transform.position.z > 28.5f);

            // A jump off the wall kicks up and away and spends no jump; the air jump is still there.
            Game.Press("jump");
            Assert.Equal(1, m.jumpCount);
            Assert.True(m.velocity.y > body.jumpPower - 1f);
            GameHost.Wait(0.2f);
            Assert.True(body.transform.position.z < 28.5f && body.transform.position.y > y + 1f);
            Game.Press("jump");
            Assert.Equal(2, m.jumpCount);
            GameHost.Hold("sprint", false);
        }

        // Velocity after 0.3 s of a move input at the given pitch.
        static Vector3 Try(float pitch, Vector3 move)
        {
            CharacterBody body = Airborne(pitch);
            GameHost.Move(move);
            GameHost.Wait(0.3f);
            return body.characterMotor.velocity;
        }

        [Fact]
        public void SteepDownwardOrAwayInputLetsGo()
        {
            Game.Load();
            float speed = Tuning.WallSpeed.Value;
            // 8 degrees down is within the default -12: a held diagonal run.
            Vector3 v = Try(-8f, Vector3.right);
            Assert.Equal(speed * Mathf.Cos(8f * Mathf.Deg2Rad), v.x, 2);
            Assert.Equal(-speed * Mathf.Sin(8f * Mathf.Deg2Rad), v.y, 2);
            // Steeper than the angle, or pushing off the wall: he lets go and air control (below
            // WallSpeed) takes over.
            Assert.True(Try(-20f, Vector3.right).x < speed - 1f);
            Assert.True(Try(0f, new Vector3(1f, 0f, -1f)).x < speed - 1f);
            // A changed angle applies at once: at 0 only level or rising runs stay on.
            float was = Tuning.WallMinimumAngle.Value;
            try
            {
                Tuning.WallMinimumAngle.Value = 0f;
                Assert.True(Try(-8f, Vector3.right).x < speed - 1f);
                Assert.Equal(speed, Try(0f, Vector3.right).x, 2);
            }
            finally { Tuning.WallMinimumAngle.Value = was; }
        }
    }
}
