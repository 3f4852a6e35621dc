/*
 * Gives each character body one component that estimates motion from its position every physics
 * step. The estimates are raw and exponentially smoothed velocity plus a jump counter from sudden
 * vertical rises. Properties choose between those estimates and the motor's own values depending
 * on Remote, which ForceRemote can force for every instance. Grounding ignores Remote: it uses the
 * motor when one exists and a short raycast otherwise.
 */
using RoR2;
using UnityEngine;

namespace DeidaraMod
{
    // Motion estimate for bodies this client does not own: velocity, grounding and jumps are derived from
    // position deltas each physics step; owned bodies read the character motor directly.
    public sealed class DeidaraRemoteMotion : MonoBehaviour
    {
        public static bool ForceRemote;

        CharacterBody body;
        CharacterMotor motor;
        Vector3 lastPosition;
        bool primed;
        Vector3 raw, smooth;
        /// <summary>
        /// This ring buffer holds the last eight vertical velocities; recentAt is the next slot to
        /// overwrite.
        /// </summary>
        readonly float[] recentVy = new float[8];
        int recentAt;
        /// <summary>
        /// Starting at -10 keeps the 0.25 s spacing rule from blocking the first jump.
        /// </summary>
        float lastJumpAt = -10f;
        bool wasGrounded = true;

        // Counted from sudden upward velocity changes while airborne.
        public int JumpCount { get; private set; }
        /// <summary>
        /// Unlike JumpCount, this never resets, so a reader can spot a new jump by comparing it
        /// with the previous serial.
        /// </summary>
        public int JumpSerial { get; private set; }
        public float LastJumpAt => lastJumpAt;

        /// <summary>
        /// Returns null for a missing body and reuses an existing component, so repeated calls
        /// never stack instances.
        /// </summary>
        public static DeidaraRemoteMotion For(CharacterBody b)
        {
            if (!b) return null;
            var existing = b.GetComponent<DeidaraRemoteMotion>();
            return existing ? existing : b.gameObject.AddComponent<DeidaraRemoteMotion>();
        }

        void Awake() { body = GetComponent<CharacterBody>(); motor = GetComponent<CharacterMotor>(); }

        public bool Owner => motor ? motor.hasEffectiveAuthority : body && body.hasEffectiveAuthority;
        public bool Remote => ForceRemote || !Owner;
        /// <summary>
        /// Owned bodies without a motor report zero velocity.
        /// </summary>
        public Vector3 Velocity => Remote ? smooth : motor ? motor.velocity : Vector3.zero;
        public Vector3 RawVelocity => Remote ? raw : motor ? motor.velocity : Vector3.zero;
        public bool Grounded => motor ? motor.isGrounded : Probe();
        public int Jumps => Remote ? JumpCount : motor ? motor.jumpCount : 0;
        public bool Sprinting => body && body.isSprinting;

        /// <summary>
        /// The ray starts 0.3 above the feet and reaches 0.25 below them, hitting world geometry
        /// only and ignoring triggers.
        /// </summary>
        bool Probe() => body && Physics.Raycast(body.footPosition + Vector3.up * 0.3f, Vector3.down, 0.55f,
            LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

        /// <summary>
        /// Clearing primed keeps the first step after re-enabling from measuring against a stale
        /// position.
        /// </summary>
        void OnEnable() => primed = false;

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (dt <= 0f) return;
            var pos = transform.position;
            if (!primed) { primed = true; lastPosition = pos; raw = smooth = Vector3.zero; return; }
            var vel = (pos - lastPosition) / dt;
            lastPosition = pos;
            // 22500 is 150 squared, so any step faster than 150 units per second zeroes both
            // estimates. lastPosition is already updated, so the next step measures from the new
            // spot. This early return also skips jump detection and the buffer write.
            if (vel.sqrMagnitude > 22500f) { raw = smooth = Vector3.zero; return; }
            raw = vel;
            // The blend factor is 1 - e^(-22·dt); at dt = 0.02 that is about 0.36 of the new
            // sample per step.
            smooth = Vector3.Lerp(smooth, vel, 1f - Mathf.Exp(-dt * 22f));
            bool grounded = Grounded;
            if (grounded && !wasGrounded) smooth.y = vel.y; // snap-to-ground reads as jitter, not motion
            wasGrounded = grounded;

            // recentLow is taken before this step's sample is stored, so the sample is never
            // compared with itself.
            float recentLow = float.MaxValue;
            for (int i = 0; i < recentVy.Length; i++) recentLow = Mathf.Min(recentLow, recentVy[i]);
            if (grounded)
            {
                // The 0.2 s wait keeps a body still touching the ground just after takeoff from
                // clearing a fresh jump.
                if (Time.time - lastJumpAt > 0.2f) JumpCount = 0;
            }
            else if (vel.y > 2f && vel.y - recentLow > 7f && Time.time - lastJumpAt > 0.25f)
            {
                // A jump needs an airborne rise above 2, at least 7 above the lowest recent
                // sample, and 0.25 s since the last jump; falling at -6 and then moving at +3 is a
                // rise of 9.
                JumpCount++;
                JumpSerial++;
                lastJumpAt = Time.time;
                // Filling the buffer with the current value means the next jump needs a fresh rise
                // of 7 above this speed.
                for (int i = 0; i < recentVy.Length; i++) recentVy[i] = vel.y;
            }
            recentVy[recentAt] = vel.y;
            recentAt = (recentAt + 1) % recentVy.Length;
        }
    }
}
