using System;
using RoR2;
using UnityEngine;

namespace DeidaraMod
{
    /// <summary>
    /// C-0 "Art is an Explosion". After an optional delay, embers and mist
    /// are drawn in toward the site around a growing core. Then a white-hot
    /// flash with dust and dirt thrown out. Then a ring of ground dust rolls
    /// outward while a column of smoke rises with a cap on top.
    /// </summary>
    public sealed class C0Fx : FxBase
    {
        /// <summary>
        /// Fixed size unit for the flash, shell, cap and column, so they never scale with R. R only
        /// sets the light range, the shake radius and the dust ring's reach.
        /// </summary>
        const float SizeUnit = 34f;

        float delay, R;
        Vector3 at;
        Light light;
        bool boomed, gatherSnd, cooled;
        float nextDust, nextGather, nextStem;
        C0Cam cam;

        protected override void Begin()
        {
            // A negative genericFloat counts as no delay, so the gather starts on the first frame.
            delay = Mathf.Max(0f, data.genericFloat);
            // R is at least 20, so the ring always grows from 10 to at least 20 and its outward
            // speed (R - 10) / C0RingTime stays positive.
            R = Mathf.Max(20f, data.scale);
            at = data.origin;
            // The 7 s tail outlasts the column, which keeps emitting until 4.4 s after the flash.
            life = delay + ClayFx.C0Gather + ClayFx.C0RingTime + 7f;
            light = ClayFx.FlashLight(gameObject, R * 1.2f, new Color(1f, .80f, .55f), false);
            // The camera lets go 2 s before the effect ends. Engage returns null when no local
            // viewer qualifies, and the effect runs the same either way.
            cam = C0Cam.Engage(at, life - 2f);
        }

        void LateUpdate()
        {
            float a = Age;

            // ---------------- gather ----------------
            if (a >= delay && a < delay + ClayFx.C0Gather)
            {
                // Gather progress from 0 to 1. It drives the light ramp and the growth of the
                // core.
                float t = (a - delay) / ClayFx.C0Gather;
                // Bursts are timed by Time.time every 0.02 s, so the particle rate does not depend
                // on frame rate. nextGather starts at 0, so the first gather frame always emits.
                if (Time.time >= nextGather)
                {
                    nextGather = Time.time + 0.02f;
                    // Embers fly inward (origin + velocity so they arrive AT the site)
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 d = UnityEngine.Random.onUnitSphere;
                        // Starting 8 units out at 18 units per second, an ember covers the gap in
                        // about 0.44 s.
                        Fx.One(ClayFx.Embers, at + d * 8f, -d * 18f, 0.2f, 0.42f);
                    }
                    // Mist drags inward
                    for (int i = 0; i < 6; i++)
                    {
                        // A non-negative, flattened y keeps the mist spawning at or above the
                        // raised site, never below the ground.
                        Vector3 d = UnityEngine.Random.onUnitSphere; d.y = Mathf.Abs(d.y) * 0.7f;
                        float dist = UnityEngine.Random.Range(18f, 32f);
                        Fx.One(i % 2 == 0 ? ClayFx.Smoke : ClayFx.ChalkMark,
                            at + Vector3.up * 3f + d * dist,
                            -d * dist * 2.2f,
                            UnityEngine.Random.Range(4f, 7f), 0.45f, 20f);
                    }
                    // The light pulls in: a growing core.
                    Fx.One(ClayFx.Core, at + Vector3.up * 3f, Vector3.zero,
                        Mathf.Lerp(2f, 16f, t * t), 0.06f);
                }
                // The light ramps from 0 to 2 over the gather, then jumps to 7 at the flash.
                light.intensity = 2.0f * t;
                // The sounds play once, on the first gather frame.
                if (!gatherSnd)
                {
                    gatherSnd = true;
                    Snd.Sfx("C0Gather", gameObject);
                    // genericUInt 1 posts "Play_Deidara_VE_UltimateArt". Any other value posts the
                    // "V_" event.
                    AkSoundEngine.PostEvent("Play_Deidara_" + (data.genericUInt == 1 ? "VE_" : "V_") + "UltimateArt", gameObject);
                }
            }

            // ---------------- the flash ----------------
            if (a >= delay + ClayFx.C0Gather && !boomed)
            {
                // The flash fires once, on the first frame at or past the end of the gather, even
                // if a long frame skipped past that moment. The gather test is a < and this one is
                // >=, so both never run in the same frame.
                boomed = true;
                ClayFx.NearSound(at, 14f, 9f, "C0", "Rumble");
                ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = 3f, frequency = 16f }, 1.4f, R * 2f, true);

                // White-hot core everywhere at once
                for (int i = 0; i < 6; i++)
                    Fx.One(ClayFx.Core, at + Vector3.up * SizeUnit * 0.15f + UnityEngine.Random.insideUnitSphere * SizeUnit * 0.08f,
                        Vector3.zero, SizeUnit * UnityEngine.Random.Range(.6f, .8f), UnityEngine.Random.Range(.16f, .26f));
                for (int i = 0; i < 8; i++)
                    Fx.One(ClayFx.Fire, at + Vector3.up * SizeUnit * 0.18f + UnityEngine.Random.insideUnitSphere * SizeUnit * 0.12f,
                        UnityEngine.Random.insideUnitSphere * SizeUnit * 0.2f,
                        SizeUnit * UnityEngine.Random.Range(.7f, .9f), UnityEngine.Random.Range(.35f, .5f), 20f);
                // Dense dust shell thrown up and out from the ground
                for (int i = 0; i < 70; i++)
                {
                    Vector3 d = UnityEngine.Random.onUnitSphere;
                    // A positive, boosted y before normalising throws the whole shell up and out,
                    // never into the floor.
                    d.y = Mathf.Abs(d.y) * 1.1f + 0.1f; d.Normalize();
                    Fx.One(ClayFx.Ball, at + d * SizeUnit * 0.1f + Vector3.up * 2f, d * SizeUnit * UnityEngine.Random.Range(.6f, 1.2f) + Vector3.up * SizeUnit * 0.15f,
                        SizeUnit * UnityEngine.Random.Range(.36f, .5f), UnityEngine.Random.Range(1.8f, 2.6f), 20f);
                }
                // Ground shockwave (dust lifted off the floor)
                for (int i = 0; i < 60; i++)
                {
                    Vector3 d = UnityEngine.Random.onUnitSphere;
                    // Adding 0.3 to y gives every chunk some lift. Only the velocity is
                    // normalised, so spawn offsets vary up to about 2.6 units.
                    d.y = Mathf.Abs(d.y) + 0.3f;
                    Fx.One(ClayFx.Dirt, at + d * 2f, d.normalized * UnityEngine.Random.Range(15f, 32f),
                        UnityEngine.Random.Range(.5f, 1f), UnityEngine.Random.Range(1.4f, 2.2f));
                }
            }

            // ---------------- mushroom ----------------
            if (boomed)
            {
                // t is seconds since the flash. ct is ring progress, clamped to 0..1.
                float t = a - (delay + ClayFx.C0Gather);
                float ct = Mathf.Clamp01(t / ClayFx.C0RingTime);
                // From 7 at the flash, the light fades linearly to 0 by t = 1.2 s.
                light.intensity = 7.0f * Mathf.Clamp01(1f - t / 1.2f);

                // Cap smoke rolls out once, shortly after the flash.
                if (!cooled && t > 0.4f)
                {
                    // The cap smoke rolls out once, on the first frame past t = 0.4 s.
                    cooled = true;
                    for (int i = 0; i < 40; i++)
                    {
                        Vector3 d = UnityEngine.Random.onUnitSphere;
                        d.y = Mathf.Abs(d.y) * 0.8f + 0.2f;
                        Fx.One(ClayFx.Smoke, at + d * SizeUnit * 0.35f + Vector3.up * SizeUnit * 0.1f,
                            d * SizeUnit * 0.25f + Vector3.up * SizeUnit * 0.12f,
                            SizeUnit * UnityEngine.Random.Range(.4f, .55f), UnityEngine.Random.Range(3.4f, 4.6f), 10f);
                    }
                }

                // --- column + cap, until t = 4.4s ---
                if (t < 4.4f && Time.time >= nextStem)
                {
                    bool dense = t < 2.8f; // columns churn hardest right at birth
                    // The column emits every 0.025 s while dense and every 0.07 s afterwards.
                    nextStem = Time.time + (dense ? 0.025f : 0.07f);
                    // Column height grows fast, then levels off at 2.8s.
                    float colTop = SizeUnit * (0.35f + 1.85f * Mathf.Sqrt(Mathf.Clamp01(t / 2.8f)));
                    // Column puffs, slightly wider toward the top
                    for (int s = 0; s < (dense ? 4 : 2); s++)
                    {
                        // The square root of a uniform value puts more puffs higher up. colTop is
                        // never below 11.9, so the later division is safe.
                        float up = colTop * Mathf.Sqrt(UnityEngine.Random.value);
                        // The radius widens from 0.13 * 34 ≈ 4.4 at the base to 0.2 * 34 = 6.8 at
                        // the top.
                        Vector2 rim = UnityEngine.Random.insideUnitCircle * SizeUnit * (0.13f + 0.07f * up / colTop);
                        Fx.One(ClayFx.Column, at + new Vector3(rim.x, 4.08f + up, rim.y),
                            Vector3.up * SizeUnit * UnityEngine.Random.Range(0.1f, 0.18f),
                            SizeUnit * UnityEngine.Random.Range(0.3f, 0.42f),
                            UnityEngine.Random.Range(4.6f, 6.0f), 8f);
                    }
                    // Cap spreads outward from the top of the column.
                    if (t > 0.5f)
                    {
                        for (int s = 0; s < (dense ? 3 : 1); s++)
                        {
                            Vector2 rim = UnityEngine.Random.insideUnitCircle;
                            // The cap uses the same 4.08 lift as the column puffs, so it sits on
                            // the column's top.
                            Fx.One(ClayFx.Cap,
                                at + Vector3.up * (colTop + 4.08f) + new Vector3(rim.x, 0, rim.y) * SizeUnit * 0.5f,
                                new Vector3(rim.x, 0.05f, rim.y) * SizeUnit * 0.22f + Vector3.up * SizeUnit * 0.06f,
                                SizeUnit * UnityEngine.Random.Range(0.5f, 0.75f),
                                UnityEngine.Random.Range(4.5f, 6.0f), 6f);
                        }
                    }
                }

                // Rolling ring of ground dust
                if (ct < 1f && Time.time >= nextDust)
                {
                    nextDust = Time.time + 0.02f;
                    int n = 34;
                    // The ring radius grows from 10 to R. With R = 40 and ct = 0.5, it is 25.
                    float ringRadius = 10f + (R - 10f) * ct;
                    for (int i = 0; i < n; i++)
                    {
                        float ang = UnityEngine.Random.value * Mathf.PI * 2f;
                        Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                        Vector3 p = at + dir * ringRadius;
                        // Each puff snaps to ground within 20 units above or below the ring point.
                        // Without a hit it stays at blast height.
                        if (Physics.Raycast(p + Vector3.up * 20f, Vector3.down, out var h, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                            p = h.point;
                        Fx.One(i % 4 == 0 ? ClayFx.Dust : ClayFx.DustDark,
                            p + Vector3.up * UnityEngine.Random.Range(1f, 4.5f),
                            dir * (R - 10f) / ClayFx.C0RingTime * 0.8f + Vector3.up * UnityEngine.Random.Range(1.5f, 3.5f),
                            UnityEngine.Random.Range(7f, 10f), UnityEngine.Random.Range(.8f, 1.1f), 10f);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Camera for C-0: eases from the current view to a raised, pulled-back
    /// shot of the blast site, on the heading with the clearest line of
    /// sight, and keeps the shot out of walls.
    /// </summary>
    public sealed class C0Cam : MonoBehaviour, ICameraStateProvider
    {
        public static C0Cam Engage(Vector3 at, float seconds)
        {
            // Only a local viewer whose body is gone or dead, and whose
            // camera is within 120u of the blast.
            CameraRigController rig = null;
            foreach (var c in CameraRigController.readOnlyInstancesList)
            {
                // The first rig whose local body is missing or dead and whose camera is within 120
                // units wins. The test uses squared distance, 14400.
                if (!c || c.localUserViewer == null) continue;
                var b = c.localUserViewer.cachedBody;
                if (b && b.healthComponent && b.healthComponent.alive) continue;
                if ((c.transform.position - at).sqrMagnitude > 120f * 120f) continue;
                rig = c; break;
            }
            // With no qualifying rig, no override is made and null is returned.
            if (!rig) return null;

            var o = new GameObject("DeidaraC0Cam").AddComponent<C0Cam>();
            o.at = at; o.rig = rig; o.born = Time.time;
            o.until = Time.time + seconds;
            // Its 0.6 s blend matches the 0.6 s ease in GetCameraState.
            rig.SetOverrideCam(o, 0.6f);
            return o;
        }

        /// <summary>
        /// Headings are tried from the smallest swing outward, alternating sides, so near-ties
        /// favour keeping the current view.
        /// </summary>
        static readonly float[] CamTry = { 0, 45, -45, 90, -90, 135, -135, 180 };

        Vector3 at;
        float until, born;
        CameraRigController rig;
        Vector3 fromPos;
        Quaternion fromRot;
        bool hasFrom;
        Vector3 flatBest;

        void Update()
        {
            if (!rig || Time.time > until)
            {
                // The override is cleared only while this is still the rig's override, so another
                // provider that took over later is left alone.
                if (rig && rig.overrideCam == (ICameraStateProvider)this)
                    rig.SetOverrideCam(null, 0.8f);
                Destroy(gameObject);
            }
        }

        public void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState)
        {
            // Pull straight back along the flat horizontal away-heading,
            // swung only as far as still-geometry needs — so the shot
            // stays horizontal the whole time.
            if (!hasFrom)
            {
                // The start pose is captured on the first call, and the heading is chosen once and
                // kept.
                hasFrom = true; fromPos = cameraState.position; fromRot = cameraState.rotation;
                Vector3 head = fromRot * Vector3.forward; head.y = 0f;
                // A view looking nearly straight up or down has no usable flat heading, so world
                // forward stands in.
                if (head.sqrMagnitude < 0.01f) head = Vector3.forward;
                head.Normalize();
                // Pick the heading with the emptiest line from the crater
                // out to the pulled-back pivot — never face the rock.
                flatBest = head; float best = -1f;
                Vector3 pivot = at + Vector3.up * 14f;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 h = Quaternion.Euler(0f, CamTry[i], 0f) * head;
                    Vector3 pull = at - h * 62f + Vector3.up * 40f;
                    Vector3 d = pull - pivot; float len = d.magnitude;
                    // The score is the free distance of a 1-unit sphere from the pivot to the
                    // pulled-back spot. A fully clear path scores len + 1.
                    float score = Physics.SphereCast(pivot, 1f, d / len, out var hh, len, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        ? hh.distance : len + 1f;
                    // A new heading must beat the best by more than 0.5, so a smaller swing keeps
                    // near-ties.
                    if (score > best + 0.5f) { best = score; flatBest = h; }
                    // The search stops at the first fully clear heading.
                    if (score > len) break;
                }
            }
            Vector3 flat = flatBest;
            float ease = Mathf.Clamp01((Time.time - born) / 0.6f);
            // Smoothstep: the ease starts and ends with zero speed.
            ease = ease * ease * (3f - 2f * ease);
            Vector3 dst = at - flat * 62f + Vector3.up * 40f;
            Vector3 pivotF = at + Vector3.up * 14f;
            cameraState.position = Vector3.Lerp(fromPos, dst, ease);
            Vector3 d2 = cameraState.position - pivotF; float dist = d2.magnitude;
            // If geometry lies between the pivot and the camera, the camera is pulled in to 0.5
            // short of the hit and never closer than 2. Under 0.5 away, the cast is skipped to
            // avoid dividing by nearly zero.
            if (dist > .5f && Physics.SphereCast(pivotF, 1f, d2 / dist, out var h2, dist, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                cameraState.position = pivotF + d2 / dist * Mathf.Max(2f, h2.distance - .5f);
            cameraState.rotation = Quaternion.Slerp(fromRot, Quaternion.LookRotation(pivotF - cameraState.position), ease);
            cameraState.fov = 60f;
        }
        /// <summary>
        /// While the shot runs, the player can neither look nor move the camera. Only the HUD
        /// stays.
        /// </summary>
        public bool IsUserLookAllowed(CameraRigController cameraRigController) { return false; }
        public bool IsUserControlAllowed(CameraRigController cameraRigController) { return false; }
        public bool IsHudAllowed(CameraRigController cameraRigController) { return true; }
    }
}
