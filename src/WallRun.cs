using RoR2;
using UnityEngine;

namespace DeidaraMod
{
    // Wall run: in the air beside a world wall, input along it runs him along it, held against
    // gravity. A jump from the wall pushes him off and is owned here, so no air jump is spent.
    public sealed class WallRun : MonoBehaviour
    {
        // How far past the body's radius a wall still counts as beside him.
        public static float Reach = 0.6f;
        // Sine of WallMinimumAngle: the lowest rise a travel direction may have and stay on.
        static float minRise;

        CharacterBody body; CharacterMotor motor; InputBankTest input;
        bool running; Vector3 normal;

        public static void Install()
        {
            // The angle rule compares rises, so the configured angle is turned into one, and again
            // whenever the setting changes.
            Rise();
            Tuning.WallMinimumAngle.SettingChanged += (sender, args) => Rise();
        }

        static void Rise() { minRise = Mathf.Sin(Tuning.WallMinimumAngle.Value * Mathf.Deg2Rad); }

        void Awake()
        {
            body = GetComponent<CharacterBody>(); motor = GetComponent<CharacterMotor>(); input = GetComponent<InputBankTest>();
        }

        /// <summary>
        /// Asked on every jump check: a jump pressed while on the wall kicks off it, away from the
        /// wall and up at jump power, and is used up here.
        /// </summary>
        public bool OwnsJump()
        {
            if (!running || !input.jump.justPressed) return false;
            running = false; motor.disableAirControlUntilCollision = false;
            Vector3 v = motor.velocity; v.y = body.jumpPower;
            motor.velocity = v + normal * body.jumpPower * 0.5f;
            return true;
        }

        void FixedUpdate()
        {
            // Movement belongs to the body's authority, as with the motor.
            if (!body.hasEffectiveAuthority) return;
            bool was = running;
            running = Run();
            // Air control would pull the run off its speed, so it is off while running.
            if (running != was) motor.disableAirControlUntilCollision = running;
        }

        bool Run()
        {
            Vector3 move = input.moveVector;
            if (motor.isGrounded || DragonRide.Mounted(body) || move.sqrMagnitude < 0.01f) return false;
            RaycastHit hit;
            if (!FindWall(move, out hit)) return false;
            // Input pointing away from the wall lets go, and a body already moving off it (a wall
            // jump) does not catch on.
            if (Vector3.Dot(move.normalized, hit.normal) > 0.5f || Vector3.Dot(motor.velocity, hit.normal) > 1f) return false;
            // Input follows the view: pushing forward while looking down runs down the wall.
            Vector3 aim = input.aimDirection, flat = new Vector3(aim.x, 0f, aim.z).normalized, right = Vector3.Cross(Vector3.up, flat);
            Vector3 dir = Vector3.ProjectOnPlane(aim * Vector3.Dot(move, flat) + right * Vector3.Dot(move, right), hit.normal);
            if (dir.sqrMagnitude < 0.01f) return false;
            dir.Normalize();
            if (dir.y < minRise) return false;
            normal = hit.normal;
            float speed = Tuning.WallSpeed.Value * body.moveSpeed / body.baseMoveSpeed;
            // One tick of gravity is added back for the motor to take away, as DragonRide does.
            motor.velocity = dir * speed - Physics.gravity * Time.fixedDeltaTime;
            return true;
        }

        bool FindWall(Vector3 move, out RaycastHit hit)
        {
            Vector3 side = Vector3.Cross(Vector3.up, move).normalized;
            // The wall of the last tick first, then either side of the input, then ahead; only
            // near-vertical world surfaces count.
            foreach (Vector3 d in new[] { running ? -normal : move, side, -side, move })
                if (Physics.Raycast(body.corePosition, d, out hit, body.radius + Reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(hit.normal.y) < 0.3f) return true;
            hit = default(RaycastHit);
            return false;
        }
    }
}
