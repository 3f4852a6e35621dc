/*
 * Drops a vector's height and normalizes it, returning world forward when its horizontal length is
 * below 0.01.
 */
using UnityEngine;

namespace DeidaraMod
{
    /// <summary>
    /// Aim helpers.
    /// </summary>
    internal static class Aim
    {
        public static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.forward;
        }
    }
}
