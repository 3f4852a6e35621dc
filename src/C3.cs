using System.Collections.Generic;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeidaraMod
{
    // C3 needs height: the ground straight under the rider at least C3MinHeight below.
    public static class C3Aim
    {
        public static bool Valid(CharacterBody b)
        {
            return !Physics.Raycast(b.footPosition, Vector3.down, Tuning.C3MinHeight.Value, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }
    }

    // The C3 key: the doll drops from under the dragon while the rider casts.
    public sealed class C3Drop : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            var cv = CharVisual.Find(characterBody);
            if (cv) cv.PlayGesture(Poses.Cast("awaskl1_s", 0f, 12f, 0.14f, 0.42f), 0.06f);
            Lines.C3(characterBody);
            // Only the server spawns, under the dragon's belly where the snakes drop from.
            if (NetworkServer.active)
                C3Doll.Spawn(characterBody, characterBody.footPosition + Vector3.down * 2.4f, Quaternion.LookRotation(characterDirection.forward));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority) outer.SetNextStateToMain();
        }
    }

    // The giant doll: falls straight down, grows to C3Scale, and blasts where it lands.
    public sealed class C3Doll : MonoBehaviour
    {
        public static GameObject Prefab;
        // Push of the blast, outward and up.
        public static float Force = 2000f;

        CharacterBody owner;
        float speed, fallen;
        bool landed;

        public static void Build()
        {
            var go = new GameObject("DeidaraC3"); go.AddComponent<NetworkIdentity>(); go.AddComponent<C3Doll>();
            Prefab = PrefabAPI.InstantiateClone(go, "DeidaraC3"); Object.DestroyImmediate(go);
        }

        public static void Spawn(CharacterBody owner, Vector3 at, Quaternion rot)
        {
            var go = Object.Instantiate(Prefab, at, rot);
            go.GetComponent<C3Doll>().owner = owner;
            NetworkServer.Spawn(go);
        }

        void Start()
        {
            Rigs.Creature("C3", transform);
            Grow();
        }

        // Every peer runs the same fall from the spawn point; only the server blasts.
        void FixedUpdate()
        {
            if (landed) return;
            speed += Tuning.C3Gravity.Value * Time.fixedDeltaTime;
            float step = speed * Time.fixedDeltaTime;
            RaycastHit hit;
            if (Physics.Raycast(transform.position, Vector3.down, out hit, step, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                landed = true;
                transform.position = hit.point;
                Grow();
                if (NetworkServer.active) { Blast(hit.point); NetworkServer.Destroy(gameObject); }
                return;
            }
            transform.position += Vector3.down * step;
            fallen += step;
            Grow();
        }

        // From a fifth of C3Scale to all of it over the minimum drop, so it is full size at impact.
        void Grow()
        {
            transform.localScale = Vector3.one * Tuning.C3Scale.Value * (landed ? 1f : Mathf.Lerp(0.2f, 1f, fallen / Tuning.C3MinHeight.Value));
        }

        void Blast(Vector3 at)
        {
            float r = Tuning.C3Radius.Value;
            Fx.Emit(ClayFx.C3Impact, at, r, Vector3.zero, 0f, null);
            if (!owner) return;
            Combat.Source = "C3";
            // One set for both parts, so each enemy is hit at most once.
            var once = new HashSet<HealthComponent>();
            Combat.Blast(owner, at + Vector3.up, r, Tuning.C3Damage.Value, 1f, Force, DamageType.Generic, once, gameObject, .35f, DamageSource.Special);
            // The column above the impact, as wide and tall as C3Fx's stem (0.2 R, 2.2 R).
            var column = new List<HurtBox>();
            Combat.Capsule(owner, at, at + Vector3.up * r * 2.2f, r * 0.2f, column, once);
            bool crit = owner.RollCrit();
            foreach (var h in column)
                Combat.Deal(owner, h, Combat.Point(h, at), Tuning.C3Damage.Value, 1f, crit, Vector3.up * Force, DamageType.Generic, gameObject, DamageColorIndex.Default, DamageSource.Special);
        }
    }
}
