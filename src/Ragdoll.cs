/*
 * Spawn first resolves every listed bone and aborts with a warning, leaving the visual untouched,
 * if any bone is missing. It then detaches the presentation in place, stops the animation and
 * disables the visual. Next it adds a rigidbody, a capsule sized toward the bone's child, and a
 * joint to the parent for each bone. Collisions with existing character bodies are ignored. At
 * most four carcasses are kept, and each is destroyed after 14 s.
 */
using System.Collections.Generic;
using BepInEx;
using RoR2;
using UnityEngine;

namespace DeidaraMod
{
    // Turns a character visual into a physics ragdoll: the presentation is detached, each listed bone gets a
    // rigidbody and capsule collider, and child bones are jointed to their parents with limited twist and swing.
    public static class Ragdoll
    {
        /// <summary>
        /// Each pair is bone then parent, and an empty parent marks the root. Parents are listed
        /// before their children because the joint step looks up the parent's rigidbody created
        /// earlier.
        /// </summary>
        static readonly string[][] parts = new[]
        {
            new[]{"pelvis",""}, new[]{"spine1","pelvis"}, new[]{"head","spine1"},
            new[]{"l upperarm","spine1"}, new[]{"l forearm","l upperarm"},
            new[]{"r upperarm","spine1"}, new[]{"r forearm","r upperarm"},
            new[]{"l thigh","pelvis"}, new[]{"l calf","l thigh"},
            new[]{"r thigh","pelvis"}, new[]{"r calf","r thigh"}
        };

        public static void Spawn(CharVisual v, Vector3 velocity)
        {
            var bones = new Dictionary<string, Transform>();
            foreach (var p in parts)
            {
                var bone = v.Bone(p[0]);
                if (!bone)
                {
                    Plugin.Log.LogWarning("DEIDARA_RAGDOLL missing bone " + p[0]);
                    return;
                }
                bones[p[0]] = bone;
            }
            var pres = v.Presentation;
            // Passing true keeps the current world pose when the presentation is detached.
            pres.SetParent(null, true);
            if (v.Anim) v.Anim.Stop();
            v.Dying = true;
            v.enabled = false;
            if (v.Rig) v.Rig.localPosition = Vector3.zero;

            var bodies = new Dictionary<string, Rigidbody>();
            foreach (var p in parts)
            {
                var bone = bones[p[0]];
                bone.gameObject.layer = LayerIndex.debris.intVal;
                var rb = bone.gameObject.AddComponent<Rigidbody>();
                // Pelvis and spine weigh 8 and the other bones 3.
                rb.mass = p[0] == "pelvis" || p[0] == "spine1" ? 8f : 3f;
                rb.drag = 0.2f;
                rb.angularDrag = 0.8f;
                // An incoming (10,0,0) gives (6,1.5,0).
                rb.velocity = velocity * 0.6f + Vector3.up * 1.5f;
                // Collider fits the bone's length direction (toward its children).
                Transform childEnd = null;
                // The length target is the first child that has children or whose name contains
                // hand or foot. With none, the capsule falls back to length 0.18 pointing up.
                foreach (Transform c in bone)
                    if (c.childCount > 0 || c.name.Contains("hand") || c.name.Contains("foot")) { childEnd = c; break; }
                var col = bone.gameObject.AddComponent<CapsuleCollider>();
                float len = childEnd ? childEnd.localPosition.magnitude : 0.18f;
                // Collider sizes are in local space, so world radii are divided by the bone's
                // scale, with a floor of 0.01. At scale 0.01, a radius of 0.06 becomes 6.
                float ls = Mathf.Max(0.01f, bone.lossyScale.x);
                col.radius = (p[0] == "pelvis" || p[0] == "spine1" ? 0.13f : p[0] == "head" ? 0.11f : 0.06f) / ls;
                col.height = Mathf.Max(col.radius * 2f, len);
                var dir = childEnd ? childEnd.localPosition.normalized : Vector3.up;
                // Picks the dominant axis of dir (0 x, 1 y, 2 z); (0.2,-0.9,0.1) gives 1.
                col.direction = Mathf.Abs(dir.x) > Mathf.Abs(dir.y) ? (Mathf.Abs(dir.x) > Mathf.Abs(dir.z) ? 0 : 2)
                                : (Mathf.Abs(dir.y) > Mathf.Abs(dir.z) ? 1 : 2);
                // Centering halfway along dir makes the capsule span from the joint toward the
                // child.
                col.center = dir * len * 0.5f;
                bodies[p[0]] = rb;
                if (p[1] != "")
                {
                    var joint = bone.gameObject.AddComponent<CharacterJoint>();
                    joint.connectedBody = bodies[p[1]];
                    joint.enableProjection = true;
                    // Twist is limited to ±30° and swing1 to 45°; swing2 keeps its default.
                    var lowTwist = joint.lowTwistLimit; lowTwist.limit = -30f; joint.lowTwistLimit = lowTwist;
                    var highTwist = joint.highTwistLimit; highTwist.limit = 30f; joint.highTwistLimit = highTwist;
                    var swing1 = joint.swing1Limit; swing1.limit = 45f; joint.swing1Limit = swing1;
                }
            }
            // Colliders on the carcass ignore the colliders of every character body.
            foreach (var col in pres.GetComponentsInChildren<Collider>())
                foreach (var body in CharacterBody.readOnlyInstancesList)
                    if (body) foreach (var c in body.GetComponentsInChildren<Collider>()) Physics.IgnoreCollision(col, c);
            // A fifth carcass destroys the oldest one; the null check skips any already removed by
            // its timer.
            corpses.Enqueue(pres.gameObject);
            while (corpses.Count > 4)
            {
                var old = corpses.Dequeue();
                if (old) Object.Destroy(old);
            }
            Object.Destroy(pres.gameObject, 14f);
            Plugin.Log.LogInfo("DEIDARA_RAGDOLL spawned");
        }
        static readonly Queue<GameObject> corpses = new Queue<GameObject>();
    }
}
