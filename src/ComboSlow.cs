/*
 * Keeps a per-body deadline for a temporary movement slow and feeds it into stat recalculation.
 * Set stores the deadline and marks stats dirty. The stat hook applies the reduction only while
 * the deadline lies ahead. FixedUpdate clears the deadline once it passes and marks stats dirty
 * again, so speed comes back without anything else triggering a recalculation.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace DeidaraMod
{
    /// <summary>
    /// Transient per-body movement cap: while active, move speed is scaled to
    /// <c>M1MoveFraction</c> by draining an additive "move speed reduction" via the stat hook.
    /// </summary>
    public sealed class ComboSlow : MonoBehaviour
    {
        public float until;

        public static void Set(CharacterBody b, float secondsFromNow)
        {
            if (!b) return;
            ComboSlow c = b.GetComponent<ComboSlow>() ?? b.gameObject.AddComponent<ComboSlow>();
            // A duration of zero or less stores 0, which clears the slow.
            float until = secondsFromNow > 0f ? Time.fixedTime + secondsFromNow : 0f;
            // Skipping a near-identical deadline avoids a needless stat recalculation when Set
            // repeats the same value.
            if (Mathf.Abs(until - c.until) < 0.0001f) return;
            c.until = until;
            b.MarkAllStatsDirty();
        }

        public static bool Active(CharacterBody b)
        {
            ComboSlow c = b ? b.GetComponent<ComboSlow>() : null;
            return c && c.until > 0f && Time.fixedTime < c.until;
        }

        private void FixedUpdate()
        {
            if (until > 0f && Time.fixedTime >= until)
            {
                until = 0f;
                CharacterBody b = GetComponent<CharacterBody>();
                if (b) b.MarkAllStatsDirty();
            }
        }

        public static void Hook(CharacterBody b, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!b) return;
            ComboSlow c = b.GetComponent<ComboSlow>();
            if (!c || c.until <= 0f || Time.fixedTime >= c.until) return;
            float frac = Mathf.Clamp(Tuning.M1MoveFraction != null ? Tuning.M1MoveFraction.Value : 0.8f, 0.05f, 1f);
            args.moveSpeedReductionMultAdd += (1f / frac) - 1f;
        }
    }
}
