using System.Runtime.CompilerServices;
using UnityEngine;

namespace DeidaraMod;

/// <summary>
/// Fades large particles out as the camera gets close to or inside them, so
/// a big cloud does not fill the whole view.
/// </summary>
public sealed class NearFade : MonoBehaviour
{
    public static float Near = 1.5f;
    public static float Far = 12f;

    ParticleSystem ps;
    ParticleSystem.Particle[] buf;

    void Awake() => ps = GetComponent<ParticleSystem>();

    void LateUpdate()
    {
        if (!ps) return;
        int n = ps.particleCount;
        if (n == 0) return;
        Camera cam = Fx.Cam();
        if (!cam) return;
        Vector3 eye = cam.transform.position;
        // The buffer is sized to maxParticles and reused across frames.
        if (buf == null || buf.Length < ps.main.maxParticles) buf = new ParticleSystem.Particle[ps.main.maxParticles];
        n = ps.GetParticles(buf);
        bool dirty = false;
        for (int i = 0; i < n; i++)
        {
            float size = buf[i].startSize;  // the size at birth
            float a = 1f;
            // Particles 6 or smaller are written back fully opaque.
            if (size > 6f)
            {
                float rad = size * .55f;
                float far = Mathf.Max(Far, size * .6f);
                // Size 10 at distance 12: rad 5.5, far 12, so (12 - 5.5 - 1.5) / 10.5 ≈ 0.48,
                // about 0.46 after smoothstep.
                a = Mathf.Clamp01((Vector3.Distance(buf[i].position, eye) - rad - Near) / (far - Near));
                a *= a * (3f - 2f * a); // smoothstep
            }
            byte ab = (byte)(255f * a);
            Color32 c = buf[i].startColor;
            // Writes back only when an alpha changed, skipping SetParticles otherwise.
            if (c.a != ab) { c.a = ab; buf[i].startColor = c; dirty = true; }
        }
        if (dirty) ps.SetParticles(buf, n);
    }
}

/// <summary>
/// Stops emission once a time is reached and lets the live particles fade
/// out.
/// </summary>
public sealed class StopAfter : MonoBehaviour
{
    public float at;

    void Update()
    {
        // at is an absolute Time.time; the component disables itself so Stop runs once.
        if (Time.time >= at)
        {
            ParticleSystem ps = GetComponent<ParticleSystem>();
            if (ps) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            enabled = false;
        }
    }
}

/// <summary>
/// Fades a scorch mark in quickly, holds it, fades it out over a few seconds
/// and removes it.
/// </summary>
public sealed class ScorchFade : MonoBehaviour
{
    float born;
    Renderer r;
    MaterialPropertyBlock b;

    void Start() { born = Time.time; r = GetComponent<Renderer>(); b = new MaterialPropertyBlock(); }

    void Update()
    {
        float k = Time.time - born;
        // Full for 0.6 s, then a linear fade over 2.2 s, gone at 2.8 s.
        float life = k < .6f ? 1f : Mathf.Clamp01(1f - (k - .6f) / 2.2f);
        // Fades in over the first 0.15 s.
        float fin = Mathf.Clamp01(k / .15f);
        b.SetColor("_TintColor", new Color(.1f, .08f, .07f, .32f * life * fin));
        r.SetPropertyBlock(b);
        // Removed once fully faded.
        if (life <= 0f && k > .2f) Destroy(gameObject);
    }
}
