using RoR2;
using UnityEngine;

namespace DeidaraMod
{
    // While any body carries the armed buff: a chalk pulse on it every 0.3 s,
    // and a chalk ring on every fourth pulse. Client-local visuals.
    public sealed class ArmedMarks : MonoBehaviour
    {
        private static ArmedMarks inst;
        private float next;
        private int tick;

        public static void Ensure()
        {
            if (!inst)
            {
                inst = new GameObject("DeidaraArmedMarks").AddComponent<ArmedMarks>();
                DontDestroyOnLoad(inst.gameObject);
            }
        }

        private void Update()
        {
            // Runs once per 0.3 s, not per frame, and does nothing until the armed buff is
            // registered.
            if (!Karura.Armed || Time.time < next) return;
            next = Time.time + 0.3f;
            // The ring falls on ticks 0, 4, 8, and so on, so the very first pulse also gets a
            // ring.
            bool ring = tick++ % 4 == 0;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (body && body.HasBuff(Karura.Armed) && body.healthComponent && body.healthComponent.alive)
                {
                    ClayFx.ChalkPulse(body);
                    if (ring) ClayFx.ChalkRing(body);
                }
            }
        }
    }
}
