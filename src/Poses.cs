/*
 * Builds the Gesture presets the skills play: a seal pose, the knead and throw poses used by the
 * clay throw states, and a general Cast helper. Cast takes the clip, frame range, play time and
 * duration. Each call returns a new Gesture.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace DeidaraMod
{
    public static class Poses
    {
        public static Gesture Seal() => new Gesture
        {
            clip = "skl1_s", startF = 5f, endF = 12f, playSeconds = 0.1f, duration = 0.52f,
            fadeIn = 0.05f, fadeOut = 0.16f, fullBodyWhenStill = false,
        };
        // Knead in place while the throw charges.
        public static Gesture Knead() => new Gesture
        {
            clip = "skl1_s", startF = 0f, endF = 8f, playSeconds = 0.2f, duration = 2.2f,
            fadeIn = 0.06f, fadeOut = 0.1f, fullBodyWhenStill = false,
        };
        /// <summary>
        /// Both throw poses put the hit frame at half of their 0.2 s play time, close to
        /// ClayThrow's 0.1–0.12 s throw moment at attack speed 1.
        /// </summary>
        public static Gesture ThrowSpiders() => new Gesture
        {
            clip = "itmg0", startF = 4f, endF = 13f, hitF = 8f, hitFrac = 0.5f, playSeconds = 0.2f,
            tailF = 22f, tailSeconds = 0.18f, duration = 0.44f, fadeIn = 0.04f, fadeOut = 0.12f, fullBodyWhenStill = false,
        };
        public static Gesture ThrowBirds() => new Gesture
        {
            clip = "itma0", startF = 0f, endF = 9f, hitF = 5f, hitFrac = 0.5f, playSeconds = 0.2f,
            tailF = 18f, tailSeconds = 0.2f, duration = 0.46f, fadeIn = 0.04f, fadeOut = 0.12f, fullBodyWhenStill = false,
        };
        /// <summary>
        /// Fades are fixed here; callers only choose the clip and timing.
        /// </summary>
        public static Gesture Cast(string clip, float s, float e, float play, float dur) => new Gesture
        {
            clip = clip, startF = s, endF = e, playSeconds = play, duration = dur,
            fadeIn = 0.06f, fadeOut = 0.18f, fullBodyWhenStill = false,
        };
    }
}
