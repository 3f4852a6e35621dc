using EntityStates;
using UnityEngine;

namespace DeidaraMod
{
    /// <summary>
    /// Main character state that lets the wall run own the jump input.
    /// </summary>
    public sealed class DeidaraMain : GenericCharacterMain
    {
        /// <summary>
        /// When the wall run owns the jump, base jump handling is skipped entirely, so no air jump
        /// is spent.
        /// </summary>
        public override void ProcessJump()
        {
            WallRun wr = GetComponent<WallRun>();
            // A body without a WallRun component always falls through to the base jump.
            if (wr && wr.OwnsJump())
            {
                jumpInputReceived = false; // the wall jump consumes it; no depleted air jump
                return;
            }
            base.ProcessJump();
        }
    }
}
