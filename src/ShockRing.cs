using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeidaraMod;

/// <summary>Flat shockwave ring laid on the ground at a blast. Pooled and
/// ticked once on spawn so its first frame is already in place. The rim
/// decelerates as it expands and fades quadratically. Aerial blasts get a
/// shell instead.</summary>
public sealed class ShockRing : MonoBehaviour
{
    static Material mat;
    static readonly Stack<ShockRing> pool = new Stack<ShockRing>();
    /// <summary>Skip rings whose centre lies horizontally within <c>R * NearK</c>
    /// of the camera: seen from inside they read as a flat disc filling the
    /// view.</summary>
    public static float NearK = 1.1f;
    /// <summary>Instrumentation: rings actually laid, and spawns that found
    /// no ground (or were aerial).</summary>
    public static int GroundRings, ShellsInstead;
    public static int NearSkipped;
    /// <summary>Rings skipped because the ground under the blast was too
    /// steep.</summary>
    public static int SlopeSkipped;

    /// <param name="tint">Ring colour. Defaults to warm white/orange.</param>
    public static void Spawn(Vector3 at, float R, bool aerial, float life = .22f, Color? tint = null,
        float maxDrop = 1.0f)
    {
        // The ray starts 0.8 above the blast and is 0.8 + maxDrop long, so it finds ground up to
        // maxDrop below; with maxDrop 1 the ray is 1.8 long.
        if (aerial || !Physics.Raycast(at + Vector3.up * .8f, Vector3.down,
            out RaycastHit hit, .8f + maxDrop, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            // Counts both aerial and groundless spawns, but only aerial ones get a shell.
            ShellsInstead++;
            if (aerial)
                ShockShell.Spawn(at, Mathf.Min(R * .5f, 6f), ShockShell.Life,
                    tint ?? new Color(1f, .9f, .72f, 1f), 1f);
            return;                                    // no ground -> no ring
        }
        // Normals with y under 0.85 mean slopes steeper than about 32 degrees.
        if (hit.normal.y < .85f) { SlopeSkipped++; return; }
        Camera cam = Fx.Cam();
        // The pattern zeroes d.y so the test is horizontal distance only; with R 4 and NearK 1.1
        // the ring is skipped within 4.4.
        if (cam && (cam.transform.position - hit.point) is { } d
            && (d.y = 0) == 0 && d.magnitude < R * NearK) { NearSkipped++; return; }
        if (!mat)
        {
            mat = Fx.Soft3D(Fx.Additive(Fx.Ring), .5f, 3006);
        }
        // Pooled entries may have been destroyed with their scene, so popping continues past dead
        // ones.
        ShockRing r = null;
        while (pool.Count > 0 && !r) r = pool.Pop();
        if (!r)
        {
            GameObject go = Fx.Quad(null, mat, "DeidaraShockRing");
            r = go.AddComponent<ShockRing>();
            r.rend = go.GetComponent<Renderer>();
            r.mpb = new MaterialPropertyBlock();
            r.rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.rend.receiveShadows = false;
        }
        // A pooled ring resets fully; never let a stale born time carry over.
        r.gameObject.SetActive(true);
        r.born = Time.time;
        r.R = R;
        r.life = life;
        r.tint = tint ?? new Color(1f, .9f, .7f, 1f);
        // Lifted along the normal so the quad sits clear of the surface it lies on.
        r.at = hit.point + hit.normal * .25f;
        // The quad faces into the ground, spun by a random angle about the normal.
        r.transform.rotation = Quaternion.LookRotation(-hit.normal)
                               * Quaternion.Euler(0, 0, Random.Range(0f, 360f));
        GroundRings++;
        // Position before the first tick: just activated, the transform
        // still holds whatever it was in the pool.
        r.transform.position = r.at;
        r.Tick();
    }

    Renderer rend;
    MaterialPropertyBlock mpb;
    float born, R, life;
    Vector3 at;
    Color tint;

    void Update() => Tick();

    void Tick()
    {
        float k = (Time.time - born) / life;
        if (k >= 1f)
        {
            gameObject.SetActive(false);
            pool.Push(this);
            return;
        }
        // Decelerating out and fading quadratically.
        float e = 1f - Mathf.Pow(1f - k, 3f);
        // The diameter starts at 18% of 2R; with R 4 it grows from 1.44 toward 8, and is about 7.2
        // at half life.
        transform.localScale = Vector3.one * (R * 2f * Mathf.Lerp(.18f, 1f, e));
        float a = 1f - k;
        // At half life the alpha is 0.25 of the tint's.
        a *= a;
        mpb.SetColor("_TintColor", new Color(tint.r, tint.g, tint.b, a * tint.a));
        rend.SetPropertyBlock(mpb);
    }
}
