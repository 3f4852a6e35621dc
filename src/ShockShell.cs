using System.Collections.Generic;
using UnityEngine;

namespace DeidaraMod;

/// <summary>One detached shockwave: a sphere that expands on its own life
/// curve while the flash and haze stay pinned to the explosion.</summary>
public sealed class ShockShell : MonoBehaviour
{
    static Material mat;
    static Mesh sphere;
    static readonly Stack<ShockShell> pool = new Stack<ShockShell>();
    /// <summary>
    /// Live counts active shells only; at MaxLive, spawns are dropped and counted in Skipped.
    /// </summary>
    public static int MaxLive = 24;
    public static int Live, Spawned, Skipped;
    /// <summary>Blasts landing within <c>r * ClusterR</c> of a recent one and
    /// less than <c>ClusterT</c> seconds after it share that one's shell.</summary>
    public static float ClusterR = 3.5f, ClusterT = .25f;
    public static float Power = 1.4f;
    public static float Boost = 1.0f;
    public static float InvFade = .8f;
    public static float Cloud = 1.3f;
    public static float Alpha = .2f;
    public static float Life = .15f;
    /// <summary>
    /// xyz hold a shell position, w its spawn time.
    /// </summary>
    static readonly List<Vector4> recent = new List<Vector4>();
    static Texture2D noise;
    /// <summary>Shells are off unless a config explicitly turns them on.</summary>
    public static bool ShellsOn = false;

    /// <summary>True if no shell was spawned near this position within the
    /// last <c>ClusterT</c> seconds; the position is then recorded. Expired
    /// entries are pruned on each call.</summary>
    public static bool ClusterFree(Vector3 at, float r)
    {
        float now = Time.time;
        recent.RemoveAll(x => now - x.w > ClusterT);
        foreach (Vector4 c in recent)
            if (new Vector3(c.x, c.y, c.z) is { } d && (d - at).sqrMagnitude < r * r * ClusterR * ClusterR)
                return false;
        // Only the first blast of a cluster is recorded, so the window runs from that one and does
        // not extend.
        recent.Add(new Vector4(at.x, at.y, at.z, now));
        return true;
    }

    /// <summary>Low-frequency value noise baked once on the CPU: a bilinear,
    /// smoothstepped lattice that tiles.</summary>
    static Texture2D Noise
    {
        get
        {
            if (noise) return noise;
            // 64 pixels over 8 cells gives 8 pixels per cell.
            const int n = 64, cells = 8;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Repeat
            };
            var px = new Color[n * n];
            // The fixed seed bakes the same texture every run.
            var rng = new System.Random(23);
            float[,] grid = new float[cells, cells];
            for (int i = 0; i < cells; i++)
            for (int j = 0; j < cells; j++)
                grid[i, j] = (float)rng.NextDouble();
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float gx = x / (float)n * cells, gy = y / (float)n * cells;
                int x0 = (int)gx, y0 = (int)gy;
                float tx = Mathf.SmoothStep(0, 1, gx - x0), ty = Mathf.SmoothStep(0, 1, gy - y0);
                // Indices wrap modulo cells, so the last cell blends into the first and the
                // texture tiles seamlessly; x0 is at most 7.
                float a = Mathf.Lerp(Mathf.Lerp(grid[x0 % cells, y0 % cells], grid[(x0 + 1) % cells, y0 % cells], tx),
                    Mathf.Lerp(grid[x0 % cells, (y0 + 1) % cells], grid[(x0 + 1) % cells, (y0 + 1) % cells], tx), ty);
                // Lifted floor so the noise never goes fully dark.
                float v = Mathf.Lerp(.3f, 1f, Mathf.SmoothStep(.1f, .9f, a));
                px[y * n + x] = new Color(v, v, v, v);
            }
            tex.SetPixels(px);
            // Builds the mip chain the texture was created with.
            tex.Apply(true);
            return noise = tex;
        }
    }

    /// <summary>Lazily built additive soft material with two scrolling cloud
    /// layers of the baked noise for breakup.</summary>
    public static Material Mat
    {
        get
        {
            if (mat) return mat;
            // The base texture is white, so the look comes from the tint and the cloud layers.
            mat = Fx.Soft3D(Fx.Additive(Texture2D.whiteTexture), InvFade, 3006, true);
            // With back faces culled, a camera inside the sphere sees no faces of it.
            mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
            mat.SetFloat("_Boost", Boost);
            mat.EnableKeyword("USE_CLOUDS");
            // Only set where the shader exposes the property.
            if (mat.HasProperty("_CloudsOn")) mat.SetFloat("_CloudsOn", 1f);
            mat.SetTexture("_Cloud1Tex", Noise);
            mat.SetTexture("_Cloud2Tex", Noise);
            mat.SetTextureScale("_Cloud1Tex", Vector2.one * Cloud);
            mat.SetTextureScale("_Cloud2Tex", new Vector2(Cloud * 1.7f, Cloud * .8f));
            if (mat.HasProperty("_CutoffScroll"))
                mat.SetVector("_CutoffScroll", new Vector4(.6f, .9f, -.7f, .5f));
            return mat;
        }
    }

    /// <summary>
    /// Fills the pool with invisible, short-lived shells far below the map so
    /// the material, mesh and objects exist before the first blast.
    /// </summary>
    public static void Prewarm()
    {
        if (!ShellsOn) return; // shells are never drawn
        Vector3 hidden = new Vector3(0, -5000, 0);
        // Alpha 0 passes the visibility gate in Spawn, and the 0.001 s life returns each shell to
        // the pool almost at once.
        for (int i = 0; i < MaxLive; i++) Spawn(hidden, .1f, .001f, Color.clear);
    }

    public static void Spawn(Vector3 at, float R, float life, Color tint, float flatten = 1f)
    {
        // With shells off, only fully transparent shells get through.
        if (!ShellsOn && tint.a > 0) return; // shells off: nothing visible is spawned
        if (Live >= MaxLive) { Skipped++; return; }
        if (!sphere)
        {
            GameObject pri = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphere = pri.GetComponent<MeshFilter>().sharedMesh;
            // Only the mesh is kept; the temporary primitive object is discarded.
            Object.Destroy(pri);
        }
        ShockShell s = null;
        while (pool.Count > 0 && !s) s = pool.Pop();
        if (!s)
        {
            var go = new GameObject("DeidaraShockShell");
            // Each shell owns its copy because Rim writes vertex colours per shell.
            Mesh own = Object.Instantiate(sphere);   // one per shell: vertex colours are per-shell
            // Colours are rewritten every tick.
            own.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = own;
            s = go.AddComponent<ShockShell>();
            s.own = own;
            s.lv = own.vertices;
            // Normalise to a true sphere of radius 0.5.
            for (int i = 0; i < s.lv.Length; i++) s.lv[i] = s.lv[i].normalized * .5f;
            s.cols = new Color32[s.lv.Length];
            s.rend = go.AddComponent<MeshRenderer>();
            s.rend.sharedMaterial = Mat;
            s.rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            s.rend.receiveShadows = false;
            s.mpb = new MaterialPropertyBlock();
            // Pooled shells must outlive scene loads to stay usable from the static pool.
            Object.DontDestroyOnLoad(go);
        }
        s.gameObject.SetActive(true);
        Live++;
        Spawned++;
        s.born = Time.time;
        s.R = R;
        s.life = life;
        s.tint = tint;
        float f = Random.Range(.9f, 1.05f);
        // flatten below 1 squashes the shell vertically; grounded blasts pass 0.8.
        s.squash = new Vector3(Random.Range(.94f, 1.06f), f * flatten, Random.Range(.94f, 1.06f));
        s.transform.position = at;
        s.transform.rotation = Random.rotation;
        s.Tick(); // scale and colour set before the first frame
    }

    Renderer rend;
    MaterialPropertyBlock mpb;
    Mesh own;
    Vector3[] lv;
    Color32[] cols;
    float born, R, life;
    Color tint;
    Vector3 squash;

    void Update() => Tick();

    void Tick()
    {
        float k = (Time.time - born) / life;
        // Live is floored at 0 so it cannot go negative.
        if (k >= 1f) { gameObject.SetActive(false); Live = Mathf.Max(0, Live - 1); pool.Push(this); return; }
        // At half life e is about 0.89.
        float e = 1f - Mathf.Pow(1f - k, 3.2f);        // early burst, fading tail
        transform.localScale = Vector3.Scale(squash, Vector3.one * (R * 2f * Mathf.Lerp(.22f, 1f, e)));
        // hot is 1 at birth and 0 from 12% of life onward.
        float hot = Mathf.Clamp01(1f - k / .12f);      // front: whitens, then settles
        float a = 1f - k;
        a = a * a * tint.a * Alpha;                    // never opaque
        Color c = Color.Lerp(tint, Color.white, hot * .8f);
        // Peak alpha is about 0.36 with a full-alpha tint: 0.2 times 1.8.
        mpb.SetColor("_TintColor", new Color(c.r, c.g, c.b, Mathf.Clamp01(a * (1f + hot * .8f))));
        rend.SetPropertyBlock(mpb);
        Rim();
    }

    /// <summary>
    /// Rim alpha baked into the vertex colours from the camera position each
    /// tick: vertices facing the camera fade out, the silhouette stays.
    /// </summary>
    void Rim()
    {
        Camera cam = Fx.Cam();
        if (!cam || own == null) return;
        // The eye is taken into local space so it compares directly with lv, scale and squash
        // included.
        Vector3 eye = transform.InverseTransformPoint(cam.transform.position);
        for (int i = 0; i < lv.Length; i++)
        {
            Vector3 n = lv[i];
            Vector3 to = eye - n;
            float dist = to.magnitude;
            // Guards the divide when the eye sits on a vertex.
            float cos = dist > 1e-4f
                ? Mathf.Abs(Vector3.Dot(n * 2f, to / dist))
                : 0f;
            // Face-on (cos 1) gives alpha 0, edge-on gives 1; cos 0.5 with Power 1.4 gives about
            // 0.38.
            float a = Mathf.Pow(1f - cos, Power);
            byte ab = (byte)(255f * Mathf.Clamp01(a));
            cols[i] = new Color32(255, 255, 255, ab);
        }
        own.colors32 = cols;
    }

    /// <summary>
    /// Pooled shells are inactive and already uncounted, so only an active one decrements Live.
    /// </summary>
    void OnDestroy() { if (gameObject.activeSelf) Live = Mathf.Max(0, Live - 1); }
}
