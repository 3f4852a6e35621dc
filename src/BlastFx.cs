/*
 * Spawns the whole one-shot effect for a single explosion from Begin: flash light, fireball,
 * smoke, embers, dirt, a ground ring, a shell, a scorch and a camera shake. LateUpdate then drives
 * the light curve and an optional delayed secondary pop. Sizes start from data.scale with a 1.5
 * floor. They shrink through mul and crowd when ClayFx.NoteBlast reports several blasts together,
 * and grow with camera distance. kind picks the variant: 1 skips the ground test and throws
 * spherically, and 2 gets a fixed ten balls, no ring and a sound. ClayFx.LiveLights is a shared
 * counter that each instance holding a light must decrement exactly once.
 */
using RoR2;
using UnityEngine;

namespace DeidaraMod;

/// <summary>
/// One blast: a central flash and light, a fireball of balls, smoke, embers
/// and thrown dirt, a ground ring or shell, a scorch mark with a dust skirt,
/// and sometimes a smaller secondary pop shortly after.
/// </summary>
public sealed class BlastFx : FxBase
{
    /// <summary>
    /// Begin promotes 0 to 1 when data.genericFloat exceeds .5.
    /// </summary>
    public int kind;
    Light light;
    /// <summary>
    /// mul is 1/sqrt of the cluster count, times 1.6 for kind 1; for example, four blasts together
    /// give .5, which dims the light and shrinks the secondary pop.
    /// </summary>
    float r, mul = 1f, secAt = -1f;  // secondary pop time in seconds; -1 = none
    Color warm = Color.white;
    /// <summary>
    /// True only while this instance holds one of the capped LiveLights slots; it is cleared before
    /// the decrement so LateUpdate and OnDestroy never both release it.
    /// </summary>
    bool hasLight;
    Vector3 secOff;
    /// <summary>
    /// Shared by the grounded test below and the ShockRing.Spawn raycast, which probe from the same
    /// .8 height, so a grounded blast's ring looks for the same ground.
    /// </summary>
    public static float RingDrop = 2.5f;

    /// <summary>
    /// The smaller pop sits at the origin plus secOff and is scaled by mul so crowded clusters pop
    /// smaller; with r 2 and cluster 1, s falls between 1.08 and 1.44.
    /// </summary>
    void Secondary()
    {
        Vector3 p = data.origin + secOff;
        float s = r * Random.Range(.45f, .6f) * mul * 1.2f;
        Fx.One(ClayFx.Core, p, Vector3.zero, s * 1.2f, .08f, 0f);
        for (int i = 0; i < 4; i++)
        {
            Vector3 d = Random.onUnitSphere;
            Fx.One(ClayFx.Ball, p + d * s * .2f, d * s * Random.Range(1.2f, 1.8f), s * Random.Range(.8f, 1f), Random.Range(.6f, .9f), 50f, warm);
        }
        for (int i = 0; i < 5; i++)
        {
            Vector3 d = Random.onUnitSphere;
            Fx.One(ClayFx.Embers, p, d * s * Random.Range(2f, 3.5f), Random.Range(.1f, .16f), Random.Range(.3f, .6f), 0f);
        }
    }

    protected override void Begin()
    {
        life = 1.2f;
        r = Mathf.Max(1.5f, data.scale);
        if (kind == 0 && data.genericFloat > .5f) kind = 1;
        Vector3 at = data.origin;
        float seed = ClayFx.Seed(at);                    // stable per blast
        int cluster = ClayFx.NoteBlast();                 // how many just landed together
        mul = 1f / Mathf.Sqrt(cluster);                  // concurrent blasts share the light
        float jag = .9f + .2f * seed;                    // each blast differs a little
        // A tight fragment cluster is one event to the eye: shrink its parts a little.
        float crowd = Mathf.Lerp(1f, .85f, Mathf.Clamp01((cluster - 1) / 6f));
        Camera cam = Fx.Cam();
        // Farther blasts draw larger: at 44 units distScale is 2, clamped to 1–2.2; grow is its root.
        float distScale = cam ? Mathf.Clamp(Vector3.Distance(cam.transform.position, at) / 22f, 1f, 2.2f) : 1f;
        jag *= distScale;
        float grow = Mathf.Sqrt(distScale);
        if (kind == 1)
        {
            // Steeper than distScale: one step per 16 units, capped at 2.6. At 32 units far is 2
            // while distScale is about 1.45, so jag ends at 2.7 times its seed-based value.
            float far = cam ? Mathf.Clamp(Vector3.Distance(cam.transform.position, at) / 16f, 1f, 2.6f) : 1f;
            // kind 1 swaps distScale for its own far factor.
            jag = jag / distScale * far * 1.35f; grow = Mathf.Sqrt(far);
            mul *= 1.6f;
            Fx.One(ClayFx.Core, at, Vector3.zero, r * 1.7f * jag, .2f, 0f);
            for (int i = 0; i < 14; i++)
            {
                Vector3 dir = Random.onUnitSphere;
                Fx.One(ClayFx.Embers, at + dir * .3f, dir * r * Random.Range(3f, 4.5f), Random.Range(.18f, .28f), Random.Range(.5f, .9f), 0f);
            }
        }
        // At most 12 blast lights live at once; further blasts in a busy moment go without one.
        if (ClayFx.LiveLights < 12)
        {
            light = ClayFx.FlashLight(gameObject, r * 3.4f, new Color(1f, .76f, .45f));
            ClayFx.LiveLights++;
            hasLight = true;
        }
        float scale = Random.Range(.85f, 1.2f);
        jag *= scale;
        warm = new Color(1f, Random.Range(.88f, 1f), Random.Range(.78f, 1f), 1f);
        // Finds ground up to RingDrop below the origin; kind 1 is never grounded, so it gets no
        // ring and its clods use the airborne spread.
        bool grounded = kind != 1 && Physics.Raycast(at + Vector3.up * .8f, Vector3.down,
            .8f + RingDrop, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

        // Ground contact ring, capped so a fragment cluster does not stack
        // a dozen rings at one spot.
        if (kind != 2)
        {
            if (cluster <= 3 & grounded) ShockRing.Spawn(at, r * 1.25f * scale, false, maxDrop: RingDrop);
            ClayFx.Boom(at);
        }
        // ClusterFree records this position whenever it returns true, even when Spawn then draws
        // nothing because ShellsOn is off and the tint is opaque; grounded shells are flattened to
        // .8 height.
        if (ShockShell.ClusterFree(at, r))
            ShockShell.Spawn(at, r * .6f * jag * crowd * Random.Range(.95f, 1.1f), ShockShell.Life * Random.Range(.9f, 1.1f),
                new Color(1f, .86f, .62f, 1f), grounded ? .8f : 1f);

        if (Random.value < 0.35f)
        {
            // Happens 35% of the time, between .05 and .14 s; grounded pops are pushed at least
            // .2r above the origin so they stay out of the ground.
            secAt = Random.Range(.05f, .14f);
            secOff = Random.onUnitSphere * r * Random.Range(.4f, .7f);
            if (grounded) secOff.y = Mathf.Abs(secOff.y) + r * .2f;
        }
        ParticleSystem fire = ClayFx.Fire, ball = ClayFx.Ball, smoke = ClayFx.Smoke, column = ClayFx.Column, embers = ClayFx.Embers;
        Fx.One(ClayFx.Core, at, Vector3.zero, r * 1.15f * jag * crowd, .11f, 0f);
        Fx.One(ClayFx.Core, at + Vector3.up * r * .15f, Vector3.zero, r * 1.6f * jag * crowd, .07f, 0f);
        for (int i = 0; i < 3; i++)
        {
            Fx.One(fire, at + Random.insideUnitSphere * r * .1f, Random.insideUnitSphere * r * .4f,
                r * Random.Range(.8f, 1f) * jag * crowd, Random.Range(.16f, .22f), 40f, warm);
        }

        // The fireball: grounded blasts throw their balls upward only.
        int balls = kind == 2 ? 10 : Random.Range(6, 11);
        for (int i = 0; i < balls; i++)
        {
            Vector3 dir = Random.onUnitSphere;
            // Applies to every kind but 1, whether or not ground was found: y lands in .15 to .85,
            // so no ball heads downward.
            if (kind != 1) dir.y = Mathf.Abs(dir.y) * .7f + .15f;
            Fx.One(ball, at + dir * r * .15f * grow, dir * r * Random.Range(1.1f, 1.7f) * grow,
                r * Random.Range(.7f, 1f) * jag * crowd, Random.Range(.85f, 1.25f), 50f, warm);
        }

        if (kind != 1)
        {
            for (int i = 0; i < 5; i++)
            {
                Vector2 off = Random.insideUnitCircle * r * .25f;
                Fx.One(column, at + new Vector3(off.x, r * .2f * i * grow, off.y),
                    Vector3.up * r * Random.Range(1.6f, 2.4f) * grow + new Vector3(off.x, 0f, off.y) * .3f,
                    r * Random.Range(.55f, .75f) * grow, Random.Range(2.8f, 3.6f), 15f);
            }
            for (int i = 0; i < 5; i++)
            {
                Vector3 dir = Random.onUnitSphere;
                dir.y = Mathf.Abs(dir.y) * .5f + .1f;
                Fx.One(smoke, at + dir * r * .4f * grow, dir * r * .7f * grow + Vector3.up * r * .2f,
                    r * Random.Range(.9f, 1.2f) * grow, Random.Range(2.2f, 3f), 20f);
            }
        }
        else
        {
            for (int i = 0; i < 6; i++)
            {
                Vector3 dir = Random.onUnitSphere;
                Fx.One(smoke, at + dir * r * .4f * grow, dir * r * .8f * grow,
                    r * Random.Range(.7f, 1f) * grow, Random.Range(1.8f, 2.6f), 20f);
            }
        }

        int sparks = kind == 1 ? Random.Range(12, 18) : Random.Range(7, 13);
        for (int i = 0; i < sparks; i++)
        {
            Vector3 dir = Random.onUnitSphere;
            if (kind != 1) dir.y = Mathf.Abs(dir.y) * .9f + .15f;
            Fx.One(embers, at + dir * .3f, dir * r * Random.Range(1.8f, 3.2f), Random.Range(.12f, .2f), Random.Range(.4f, .8f), 0f);
        }

        // Grounded clods get y raised by .3 and the direction is normalized, giving a steep upward
        // spray; airborne ones keep a mostly level spread.
        int clods = grounded ? Random.Range(7, 14) : Random.Range(3, 6);
        for (int i = 0; i < clods; i++)
        {
            Vector3 dir = Random.onUnitSphere;
            dir.y = grounded ? Mathf.Abs(dir.y) + .3f : dir.y * .6f + .2f;
            Fx.One(ClayFx.Dirt, at + dir * .3f, dir.normalized * r * Random.Range(1.6f, grounded ? 3f : 3.6f),
                Random.Range(.2f, .5f), Random.Range(.7f, 1.3f), 0f);
        }

        // Scorch mark and a dust skirt where the blast touches the ground.
        if (Physics.Raycast(at + Vector3.up * .5f, Vector3.down, out RaycastHit hit, r * 1.1f,
            LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            // This probe is separate from grounded: it reaches r*1.1 minus .5 below the origin,
            // which is 1.7 for r 2, and it also runs for kind 1.
            GameObject scorch = Fx.Quad(null, ClayFx.ScorchMat, "DeidaraScorch");
            // Lifted .06 along the normal so the quad does not sit inside the surface.
            scorch.transform.position = hit.point + hit.normal * .06f;
            // seed, not Random, sets the spin and size, so both are stable per blast.
            scorch.transform.rotation = Quaternion.LookRotation(-hit.normal) * Quaternion.Euler(0f, 0f, seed * 360f);
            scorch.transform.localScale = Vector3.one * r * (1.1f + .4f * seed);
            scorch.AddComponent<ScorchFade>();
            ParticleSystem dust = ClayFx.Dust;
            for (int i = 0; i < 10; i++)
            {
                // Normalizing puts each of the 10 puffs on a circle of radius .3r moving straight
                // outward.
                Vector2 flat2 = Random.insideUnitCircle.normalized;
                Vector3 flat = new Vector3(flat2.x, 0f, flat2.y);
                Fx.One(dust, hit.point + flat * r * .3f + Vector3.up * .4f, flat * r * 2.6f + Vector3.up * .6f,
                    r * Random.Range(.5f, .75f), Random.Range(1.2f, 1.8f), 15f);
            }
        }

        // Fewer fragments once more than six blasts land together.
        ClayFx.Fragments(at, cluster <= 6 ? 3 : 2, r * 2.2f, .9f);
        ClayFx.Crack(gameObject, 1f);
        if (kind == 2) Snd.Sfx("ShotBlast", gameObject);
        // Shake only when at most two blasts landed together; kind 2 shakes harder.
        if (cluster <= 2)
            ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = kind == 2 ? .9f : .6f, frequency = 28f },
                .25f, r * 6f, true);
    }

    void LateUpdate()
    {
        float age = Age;
        // Clearing secAt before the call makes the secondary fire exactly once; a value of 0 or
        // below means none.
        if (secAt > 0f && age >= secAt)
        {
            secAt = -1f;
            Secondary();
        }
        if (light)
        {
            // Ramps from 0 to 5 over .03 s, then falls linearly to 0 at .33 s, all times mul; for
            // example, age .18 gives 2.5 times mul.
            light.intensity = mul * (age < .03f ? 5f * age / .03f : 5f * Mathf.Clamp01(1f - (age - .03f) / .3f));
            if (age > .36f)
            {
                // Only the Light component is destroyed; the blast object stays.
                Destroy(light);
                light = null;
                if (hasLight)
                {
                    hasLight = false;
                    ClayFx.LiveLights--;
                }
            }
        }
    }

    /// <summary>
    /// Releases the light slot if the blast is destroyed before the .36 s cleanup ran.
    /// </summary>
    void OnDestroy()
    {
        if (hasLight)
        {
            hasLight = false;
            ClayFx.LiveLights--;
        }
    }
}
