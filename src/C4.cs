/*
 * Tracks clay charges for each owning body by scanning the shared ClayCharge.All collection and
 * matching ownerObj to the body's GameObject, and builds the networked charge prefab. Counting
 * works on any side, but trimming extra charges and clearing them when the owner component is
 * destroyed run only on the server.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using R2API;

namespace DeidaraMod
{
    /// <summary>Owner-side counter for armed Secondary charges.</summary>
    public sealed class ClayOwner : MonoBehaviour
    {
        public static int ArmedCount(CharacterBody b)
        {
            if (!b) return 0;
            int n = 0;
            var go = b.gameObject;
            foreach (var c in ClayCharge.All) if (c && c.ownerObj == go && c.Armed) n++;
            // Karura marks are added on top of armed charges; ChargeCount is the same scan without
            // them.
            return n + Karura.MarkedCount(b);
        }

        /// <summary>C-1 charges of this owner that are currently armed.</summary>
        public static int ChargeCount(CharacterBody b)
        {
            if (!b) return 0;
            int n = 0;
            var go = b.gameObject;
            foreach (var c in ClayCharge.All) if (c && c.ownerObj == go && c.Armed) n++;
            return n;
        }

        /// <summary>Server-side: oldest overflow C-1 charges fizzle so active ones cap at C1MaxCharges.</summary>
        public static void Enforce(CharacterBody owner)
        {
            if (!NetworkServer.active || !owner) return;
            var go = owner.gameObject;
            var list = new System.Collections.Generic.List<ClayCharge>();
            foreach (var c in ClayCharge.All)
                if (c && c.ownerObj == go && c.state != ClayState.Gone) list.Add(c);
            // The cap never drops below 4: with C1MaxCharges at 2 and 6 live charges, overflow is
            // 2. Unarmed charges that are not Gone also count here.
            int overflow = list.Count - Mathf.Max(4, Tuning.C1MaxCharges.Value);
            if (overflow <= 0) return;
            // Sorts oldest first by SpawnTime, so the first overflow entries fizzle.
            list.Sort((a, b) => a.SpawnTime.CompareTo(b.SpawnTime));
            for (int i = 0; i < overflow; i++) list[i].Fizzle();
        }

        private void OnDestroy()
        {
            if (!NetworkServer.active) return;
            var go = gameObject;
            foreach (var c in ClayCharge.All.ToArray())
                if (c && c.ownerObj == go) c.Fizzle();
        }
    }

    public static class Clay
    {
        public static GameObject Prefab;
        public static void Build()
        {
            var go = new GameObject("DeidaraClayCharge");
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<ClayCharge>();
            // The networked clone becomes Prefab, and the temporary source object is destroyed
            // right after.
            Prefab = go.InstantiateClone("DeidaraClayCharge", true);
            Object.DestroyImmediate(go);
        }
    }
}
