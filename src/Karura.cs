using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using R2API;

namespace DeidaraMod
{
    // C4: a lump of clay flies from the mouth (~0.35-1.1s by distance) → lands behind the caster as a clay
    // statue that grows, then inflates → ruptures → damage CLOUD (0.2s scans) that ARMS enemies.
    // Detonate sets off every foe armed for that owner: 0.04s staggered cascade, bosses capped at a
    // fraction of max HP, plus a knockback pulse around each victim (run through KatsuRun.extra).
    public sealed class Karura : NetworkBehaviour
    {
        public static float GrowTime = 1f, SwellTime = 1.2f;
        // marked victim → the owner whose cloud armed them; a later cloud of the same owner takes over.
        static readonly Dictionary<RoR2.HealthComponent, GameObject> markedBy = new();
        // inflate bake: grid-smoothed normals × blend shape (len = 12% of native height, cached per mesh)
        // + a uniform swell from swellT 0.25.
        public static GameObject Prefab;
        public static BuffDef Armed;
        public static float InflateFrac = 0.12f, SwellUniform = 0.10f;
        public static float StatueBack = 3f;                            // statue sits this far behind the caster
        static readonly Dictionary<Mesh, Mesh> inflated = new();
        static float rigHeight = -1f;

        public GameObject ownerObj;
        public float yaw; float t0, clientT0;
        public Vector3 mouth;
        /// <summary>
        /// Example: 0.5s flight + 1s growth + 1.2s swell puts the rupture at 2.7s after spawn.
        /// </summary>
        public float RuptureAt => travel + GrowTime + SwellTime;
        // mouth point: head bone nudged forward and down, else above the body core
        public static Vector3 MouthOf(CharacterBody b)
        {
            var v = CharVisual.Find(b); var head = v ? v.Bone("head") : null;
            return head ? head.position + (v.Presentation ? v.Presentation.forward : b.transform.forward) * 0.14f
                        - Vector3.up * 0.06f
                        : b.corePosition + Vector3.up * 0.5f;
        }

        // ===== setup ===================================================
        public static void Build()
        {
            // The template is cloned into a networked prefab and the scene copy destroyed right
            // after.
            var go = new GameObject("DeidaraKarura"); go.AddComponent<NetworkIdentity>(); go.AddComponent<Karura>();
            Prefab = PrefabAPI.InstantiateClone(go, "DeidaraKarura"); Object.DestroyImmediate(go);
            Armed = ScriptableObject.CreateInstance<BuffDef>();
            Armed.name = "DeidaraC4Armed"; Armed.canStack = false; Armed.isDebuff = true; Armed.buffColor = new Color(0.92f, 0.92f, 0.86f);
            Armed.iconSprite = Media.Icon("buff_c4"); Armed.isHidden = false; Plugin.Buffs.Add(Armed);
            // Marks hold HealthComponents of the previous stage, so they are dropped at every
            // stage start.
            RoR2.Stage.onStageStartGlobal += _ => markedBy.Clear();
        }

        public static void Spawn(CharacterBody owner, Vector3 at, Quaternion rot, Vector3 mouth)
        {
            var go = Object.Instantiate(Prefab, at, rot); var k = go.GetComponent<Karura>();
            // These fields are set before NetworkServer.Spawn so the initial serialization carries
            // them.
            k.ownerObj = owner.gameObject; k.yaw = rot.eulerAngles.y; k.t0 = Time.fixedTime; k.mouth = mouth;
            // Example: a landing point 13m away gives 0.5s. 5m gives 0.19s, raised to 0.35s; 40m
            // gives 1.54s, capped at 1.1s.
            k.travel = Mathf.Clamp((at - mouth).magnitude / 26f, 0.35f, 1.1f);   // 0.35-1.1s flight by range
            NetworkServer.Spawn(go); Plugin.Log.LogInfo("DEIDARA_C4 cloud at " + at);
        }
        // how many living foes are armed for `owner` (on clients: every armed foe).
        public static int MarkedCount(CharacterBody owner)
        {
            // markedBy is filled only on the server, so on clients the owner filter is skipped.
            if (!owner || !Armed) return 0; int n = 0;
            foreach (var c in CharacterBody.readOnlyInstancesList)
                if (c && c.HasBuff(Armed) && c.healthComponent && c.healthComponent.alive
                    && (!NetworkServer.active || (markedBy.TryGetValue(c.healthComponent, out var markOwner) && markOwner == owner.gameObject)))
                    n++;
            return n;
        }

        /// <summary>
        /// The server measures age on the fixed clock from t0, clients on the frame clock from
        /// clientT0.
        /// </summary>
        float Age => NetworkServer.active ? Time.fixedTime - t0 : Time.time - clientT0;
        void FixedUpdate()   // 0.2s scans arm enemies inside the cloud radius
        {
            if (!NetworkServer.active) return;
            float t = Time.fixedTime - t0;
            var ownerBody = ownerObj ? ownerObj.GetComponent<CharacterBody>() : null;
            // Arming runs only from rupture until the cloud expires, every 0.2s, and stops if the
            // owner is gone.
            if (t >= RuptureAt && t < RuptureAt + Tuning.C4CloudSeconds.Value && ownerBody && Time.fixedTime >= nextScan)
            {
                nextScan = Time.fixedTime + 0.2f;
                // cloud blooms outward over ~0.8s after rupture
                float radius = Tuning.C4Radius.Value * Mathf.Lerp(0.45f, 1f, Mathf.Clamp01((t - RuptureAt) / 0.8f));
                var c = transform.position + Vector3.up * radius * 0.35f;
                foreach (var hc in Combat.Around(ownerBody, c, radius, false))
                {
                    var b = hc.healthComponent ? hc.healthComponent.body : null; if (!b) continue;
                    if (!b.HasBuff(Armed)) b.AddBuff(Armed);                 // armed once
                    markedBy[hc.healthComponent] = ownerObj;                  // latest cloud wins
                }
            }
            // The object outlives the cloud by 3s before the server destroys it.
            if (t > RuptureAt + Tuning.C4CloudSeconds.Value + 3f) NetworkServer.Destroy(gameObject);
        }
        // detonate every living foe armed for `owner`; each blast is queued on the run's cascade (extra),
        // staggered by index. Returns how many were queued.
        public static int Detonate(CharacterBody owner, KatsuRun run)
        {
            if (!NetworkServer.active || !owner) return 0;
            // Snapshot list: the index fixes each victim's slot in the stagger, and markedBy may
            // change before the callbacks run.
            var hits = new List<HealthComponent>();
            foreach (var kv in markedBy)                                       // this owner's marks only, while alive+armed
                if (kv.Key && kv.Value == owner.gameObject && kv.Key.alive && kv.Key.body && kv.Key.body.HasBuff(Armed)) hits.Add(kv.Key);
            for (int i = 0; i < hits.Count; i++)
            {
                var hc = hits[i];
                // Stagger step is 0.05s, shrunk so the whole chain fits in about 0.25s after the
                // first blast. For 3 victims the blasts fall at 0.04, 0.09 and 0.14s. For 10
                // victims the step is 0.025s, so the last falls at 0.265s.
                float at = 0.04f + i * Mathf.Min(0.05f, 0.25f / Mathf.Max(1, hits.Count));
                bool done = false;
                run.extra.Add(age =>
                {
                    // The callback is polled with the cascade age; it waits until its slot, and
                    // the done flag makes it act at most once even if the victim is gone.
                    if (done || age < at) return;
                    done = true;
                    // The victim may have died or been destroyed between queueing and its slot;
                    // done is already set, so it is skipped, not retried.
                    if (!hc || !hc.alive || !hc.body) return;
                    var v = hc.body;
                    // Clears timed stacks first, then removes at most 4 plain stacks so the loop
                    // is bounded.
                    v.ClearTimedBuffs(Armed); for (int k = 0; k < 4 && v.HasBuff(Armed); k++) v.RemoveBuff(Armed);   // release the mark
                    // Dropping the entry keeps a later Detonate from picking this victim again.
                    markedBy.Remove(hc);
                    Fx.EmitRoot(ClayFx.Crush, v.corePosition, Mathf.Max(1.2f, v.radius * 1.6f), v.footPosition, 0f, v.gameObject);
                    float dmg = owner.damage * Tuning.C4Damage.Value * run.Next(hc, out var proc);
                    // Boss cap example: with a cap fraction of 0.1 and 10000 full combined health,
                    // a blast never deals more than 1000.
                    if (v.isBoss || v.isChampion) dmg = Mathf.Min(dmg, hc.fullCombinedHealth * Tuning.C4BossCapFraction.Value);
                    var di = new DamageInfo { attacker = owner.gameObject, inflictor = owner.gameObject, damage = dmg, crit = run.crit,
                        position = v.corePosition, force = Vector3.zero, procCoefficient = proc,
                        damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special), damageColorIndex = DamageColorIndex.Default };
                    Combat.Source = "C4.crush";
                    Disintegrate.Crushing = hc;
                    // Crushing is set only for the duration of TakeDamage and reset in finally,
                    // even if TakeDamage throws.
                    try { hc.TakeDamage(di); } finally { Disintegrate.Crushing = null; }
                    // Hit events are raised here by hand, and only when the damage was not
                    // rejected.
                    if (!di.rejected) { GlobalEventManager.instance?.OnHitEnemy(di, hc.gameObject); GlobalEventManager.instance?.OnHitAll(di, hc.gameObject); }
                    Combat.Trace?.Invoke("DAMAGE source=C4.crush slot=Special victim=" + v.name + " proc=" + proc.ToString("0.00") + " rejected=" + di.rejected);
                    // pulse around the victim: 5m + its radius, ×0.25 damage, knockback
                    foreach (var pc in Combat.Around(owner, v.corePosition, 5f + v.radius, sight: true))
                    {
                        if (pc.healthComponent == hc) continue;
                        float pu = run.Next(pc.healthComponent, out var pp) * 0.5f;   // half strength
                        // The push is horizontal, away from the victim. A target sitting on the
                        // victim's centre (under 0.1m) is pushed straight up instead of
                        // normalizing a near-zero vector.
                        var pd = (Combat.Point(pc, v.corePosition) - v.corePosition); pd.y = 0; pd = pd.sqrMagnitude < 0.01f ? Vector3.up : pd.normalized;
                        Combat.Source = "C4.pulse";
                        // The force is the direction lifted by 0.3 upward, times 700. The damage
                        // coefficient is a quarter of C4Damage, scaled by the halved run
                        // multiplier.
                        Combat.Deal(owner, pc, Combat.Point(pc, v.corePosition), Tuning.C4Damage.Value * 0.25f * pu, pp, run.crit,
                            (pd + Vector3.up * 0.3f) * 700f, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
                    }
                });
            }
            return hits.Count;
        }

        // ===== network ============================================
        public override bool OnSerialize(NetworkWriter w, bool initial)
        {
            // State is sent only in the initial spawn payload; later updates write just a 0 flag,
            // which OnDeserialize reads and stops on. The field order here must match the reads in
            // OnDeserialize.
            if (!initial) { w.WritePackedUInt32(0); return false; }
            w.WritePackedUInt32(1);
            w.Write(ownerObj); w.Write(yaw); w.Write(mouth); w.Write(travel);
            return true;
        }
        public override void OnDeserialize(NetworkReader r, bool initial)
        {
            if (r.ReadPackedUInt32() == 0) return;
            ownerObj = r.ReadGameObject(); yaw = r.ReadSingle(); mouth = r.ReadVector3(); travel = r.ReadSingle();
            // Client age counts from when the spawn data arrived, not from the server's t0, so
            // client visuals lag by the network delay.
            clientT0 = Time.time;
        }

        // ===== visuals ===========================================
        // ===== statue growth (cloned rig, held pose, then inflate) =====
        public float travel = 0.50f;
        float statueScale = 15.6f;
        GameObject statue;
        Transform lump;   // the flying mass
        ParticleSystem cloud;
        bool cloudStarted, landed;
        float nextBulge, nextCrack, nextStream, nextGrowDust;
        Vector3 statueBase; Renderer[] statueRends;
        float nextScan;   // armed scans happen in FixedUpdate
        readonly List<SkinnedMeshRenderer> puff = new();
        public static float Fat;   // 0-1 while a karura is inflating
        MaterialPropertyBlock glowMpb;

        void Start()
        {
            // a client that starts before deserializing has no clientT0 yet
            if (!NetworkServer.active && clientT0 <= 0f) clientT0 = Time.time;
            var hold = new GameObject("DeidaraKaruraStatue").transform; hold.SetParent(transform, false);

            // the statue stands on the ground behind the spawn point, else at the spawn point itself
            statueBase = transform.position;
            var backDir = -transform.forward; backDir.y = 0;
            if (backDir.sqrMagnitude > 1e-4f && Physics.Raycast(transform.position + backDir.normalized * StatueBack + Vector3.up * 25f, Vector3.down,
                out var g, 60f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && g.normal.y > 0.5f)
                statueBase = g.point;
            hold.position = statueBase;
            statue = Rigs.Instantiate(hold);
            Rigs.StripOutfits(statue);
            statue.SetActive(true);
            foreach (var rend in statue.GetComponentsInChildren<Renderer>(true))
            {
                var mats = rend.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = Rigs.Clay;
                rend.sharedMaterials = mats;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;   // clay body casts shadows
            }
            // hold the last frame of charsel11 as the statue's pose
            var antV = statue.GetComponent<Animation>();
            if (antV && antV["charsel11"])
            {
                var clipV = antV["charsel11"]; clipV.wrapMode = WrapMode.ClampForever;
                antV.Play("charsel11"); clipV.time = clipV.length; clipV.speed = 0f;
            }
            HoldPose();
            statueRends = statue.GetComponentsInChildren<Renderer>(true);
            Inflatable(statue);
            // The statue stays tiny and inactive until the lump lands.
            hold.localScale = Vector3.one * 0.01f; hold.gameObject.SetActive(false);
            lump = ClayFx.Blob(null, 0.95f).transform; lump.position = mouth;
        }

        // sample the last frame of charsel11 and, if the Animation is live, park it there
        void HoldPose()
        {
            if (!statue) return;
            var ant = statue.GetComponent<Animation>();
            var clip = ant ? ant.GetClip("charsel11") : null;
            if (!clip) return;
            // The pose is sampled directly even if the Animation component is not active.
            clip.SampleAnimation(statue, clip.length);
            if (ant.isActiveAndEnabled)
            {
                var st = ant["charsel11"];
                if (st != null) { st.wrapMode = WrapMode.ClampForever; ant.Play("charsel11"); st.time = st.length; st.speed = 0f; ant.Sample(); }
            }
        }

        // bake an "inflate" blend shape per mesh: each vertex moves along a smoothed normal field by
        // InflateFrac of the rig height; baked meshes are cached and shared by every statue.
        void Inflatable(GameObject rig)
        {
            var smrs = rig.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (var o in smrs) if (o && o.name.EndsWith("_outline")) { o.enabled = false; o.forceRenderingOff = true; }   // outline shells stay hidden
            // rigHeight is static and taken from the first statue; 1.7 is used if no mesh reports
            // bounds.
            if (rigHeight < 0)   // native mesh height, measured once
            { float y0 = float.MaxValue, y1 = float.MinValue;
              foreach (var o in smrs) if (o && o.sharedMesh) { var bb = o.sharedMesh.bounds; y0 = Mathf.Min(y0, bb.min.y); y1 = Mathf.Max(y1, bb.max.y); }
              rigHeight = y1 > y0 ? y1 - y0 : 1.7f; }
            bool need = false;
            // Baking runs only if some mesh has no cached inflate mesh yet.
            foreach (var o in smrs) if (o && o.sharedMesh && !o.name.EndsWith("_outline") && (!inflated.TryGetValue(o.sharedMesh, out var _) || !inflated[o.sharedMesh])) { need = true; break; }
            {
            if (need)
            {
                // deterministic smoothing: sum of raw normals per 7%-height grid bin, then a 3×3×3 bin blur
                // pass — resolution-independent without a neighbour-shared-edge search.
                float cell = 0.07f * rigHeight;
                var grid = new Dictionary<Vector3Int, Vector3>();
                // Example: a rig height of 1.7 gives 0.119-unit bins.
                Vector3Int C(Vector3 g) => new(Mathf.FloorToInt(g.x / cell), Mathf.FloorToInt(g.y / cell), Mathf.FloorToInt(g.z / cell));
                foreach (var o in smrs)
                {
                    if (!o || !o.sharedMesh || o.name.EndsWith("_outline")) continue;
                    var v = o.sharedMesh.vertices; var nr = o.sharedMesh.normals;
                    if (nr == null || nr.Length != v.Length) continue;
                    // Normals are summed in mesh space from the unskinned vertices, so all meshes
                    // of the rig share one field.
                    for (int i = 0; i < v.Length; i++) { var k = C(v[i]); grid.TryGetValue(k, out var s); grid[k] = s + nr[i]; }
                }
                // 3×3×3 neighbourhood sums, cached per cell
                var blur = new Dictionary<Vector3Int, Vector3>();
                Vector3 Blur(Vector3Int k) { if (blur.TryGetValue(k, out var sum)) return sum; sum = Vector3.zero;
                    for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++) for (int z = -1; z <= 1; z++)
                        if (grid.TryGetValue(new Vector3Int(k.x + x, k.y + y, k.z + z), out var neighbour)) sum += neighbour;
                    return blur[k] = sum; }

                // trilinear read of the blurred field per vertex, falling back to the vertex's own normal
                float len = InflateFrac * rigHeight;
                foreach (var o in smrs)
                {
                    if (!o || !o.sharedMesh || o.name.EndsWith("_outline")) continue;
                    var src = o.sharedMesh;
                    if (inflated.TryGetValue(src, out var infl) && infl) continue;
                    var m2 = Object.Instantiate(src); m2.name = src.name + "_C4Inflate";
                    // The half-cell offset puts sample points at bin centres, and the 8
                    // surrounding bins are blended trilinearly.
                    Vector3 Vn(Vector3 gg, Vector3 fallback) { var p = gg / cell - Vector3.one * 0.5f;
                        var i0 = new Vector3Int(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y), Mathf.FloorToInt(p.z));
                        var f = p - i0; Vector3 s = default;
                        for (int c = 0; c < 8; c++) { var k = new Vector3Int(i0.x + (c & 1), i0.y + ((c >> 1) & 1), i0.z + ((c >> 2) & 1));
                            float wt = ((c & 1) != 0 ? f.x : 1 - f.x) * (((c >> 1) & 1) != 0 ? f.y : 1 - f.y) * (((c >> 2) & 1) != 0 ? f.z : 1 - f.z);
                            if (wt > 0f) s += Blur(k) * wt; }
                        // If neighbouring normals cancel out, the vertex's own normal is used; a
                        // mesh with no usable normals gets zero, so those vertices do not move.
                        return (s.sqrMagnitude > 1e-6f ? s.normalized : fallback) * len;
                    }
                    var v = src.vertices; var nr = src.normals;
                    var dn = new Vector3[v.Length];
                    for (int i = 0; i < v.Length; i++) dn[i] = Vn(v[i], nr != null && nr.Length == v.Length ? nr[i] : Vector3.zero);   // continuous field, read at the vertices
                    // Blend shapes are cleared first, so "inflate" is index 0, which
                    // SetBlendShapeWeight uses. Its frame weight of 100 matches the 0-105 weights
                    // set in Update.
                    m2.ClearBlendShapes(); m2.AddBlendShapeFrame("inflate", 100f, dn, null, null);
                    inflated[src] = m2;
                }
            }
            foreach (var o in smrs)
                if (o && o.sharedMesh && !o.name.EndsWith("_outline") && inflated.TryGetValue(o.sharedMesh, out var im) && im) { o.sharedMesh = im; puff.Add(o); }
            }
        }

        /// <summary>
        /// Arc height is sin(u·π) times 18% of the distance, clamped to 0.8-5m. A 10m throw peaks
        /// 1.8m above the straight line at u = 0.5.
        /// </summary>
        Vector3 LumpAt(float u) { var lp = Vector3.Lerp(mouth, statueBase + Vector3.up * 0.4f, u); lp.y += Mathf.Sin(u * Mathf.PI) * Mathf.Clamp((statueBase - mouth).magnitude * 0.18f, 0.8f, 5f); return lp; }

        void OnDestroy() { if (lump) Destroy(lump.gameObject); }

        void Update()
        {
            // Travel is floored at 0.05s so u never divides by zero.
            float age = Age, u = Mathf.Clamp01(age / Mathf.Max(0.05f, travel));
            if (lump)
            {
                var lp = LumpAt(u);
                // A point 0.05 back along the path gives the heading for the lump's rotation.
                var prev = LumpAt(Mathf.Max(0f, u - 0.05f));
                lump.position = lp;
                var cam = Fx.Cam();
                var lr = lump.GetComponent<Renderer>();
                if (lr && cam) lr.forceRenderingOff = Vector3.Distance(cam.transform.position, lp) < 2.5f;
                if ((lp - prev).sqrMagnitude > 1e-4f) lump.rotation = Quaternion.LookRotation(lp - prev) * Quaternion.Euler(0, 0, age * 500f);
                lump.localScale = Vector3.one * Mathf.Lerp(0.30f, 1.4f, u * u);   // grows in flight
                if (Time.time >= nextStream)   // chalk trail behind it, spray at the mouth for the first 0.3s
                {
                    nextStream = Time.time + 0.02f;
                    Fx.One(ClayFx.ChalkMark, lp, Random.insideUnitSphere * 0.6f, Random.Range(0.5f, 0.8f), Random.Range(0.35f, 0.5f), 30f);
                    if (age < 0.3f) for (int i = 0; i < 2; i++)
                        Fx.One(ClayFx.Chalk, mouth + Random.insideUnitSphere * 0.05f, (lp - mouth).normalized * Random.Range(4f, 8f) + Random.insideUnitSphere * 0.8f, Random.Range(0.25f, 0.45f), 0.4f, 30f);
                }
                if (u >= 1f)
                {
                    Object.Destroy(lump.gameObject); lump = null; landed = true;
                    Fx.Local(ClayFx.Poof, statueBase + Vector3.up * 0.4f, 2.5f, statueBase, 0f, null);
                    ClayFx.Fragments(statueBase + Vector3.up * 0.5f, 3, 4f, 0.8f);
                    // Activating resets the animation, so the pose is applied again.
                    if (statue) { statue.transform.parent.gameObject.SetActive(true); HoldPose(); }   // re-pose after activating
                }
            }

            if (statue && landed)
            {
                float f1 = Mathf.Clamp01((age - travel) / GrowTime);
                // Cubic ease-out: halfway through growth the statue is 87.5% grown.
                float grow = 1f - (1f - f1) * (1f - f1) * (1f - f1);                    // ease-out over GrowTime
                float swellT = Mathf.Clamp01((age - travel - GrowTime) / SwellTime);    // inflate window
                float s2 = Mathf.Clamp01(swellT / 0.25f);                              // first 25%: slight growth
                // Example: swellT 0.625 gives 0.5 before the power, about 0.22 after.
                float fat = Mathf.Pow(Mathf.Clamp01((swellT - 0.25f) / 0.75f), 2.2f);  // 25-100% normal inflation
                // Fat is static, so with several statues it holds whichever one wrote last this
                // frame.
                Fat = fat;
                // The scale runs from 8% of 15.6 (about 1.25) to 15.6, plus 4% during the first
                // quarter of the swell.
                float s = statueScale * Mathf.Lerp(0.08f, 1f, grow) * (1f + 0.04f * s2);
                float swell = 1f + (SwellUniform * fat) + 0.015f * fat * Mathf.Sin(age * 25f);   // uniform swell with a slight wobble
                // Height starts squashed to 60% and reaches full height as growth completes.
                statue.transform.parent.localScale = new Vector3(s * swell, s * Mathf.Lerp(0.6f, 1f, grow) * swell, s * swell);
                statue.transform.parent.position = statueBase;

                // inflate blend shape follows fat with a slight wobble (up to 105%)
                float bw = Mathf.Clamp(fat * (1f + 0.05f * Mathf.Sin(age * 25f + 1.3f)), 0f, 1.05f) * 100f;
                foreach (var smr in puff) if (smr) smr.SetBlendShapeWeight(0, bw);

                // particle offsets scale with the statue
                float fac = s / 5.2f, bulgeH = swell * (1f + 0.9f * fat);
                // emission glow grows with fat²
                if (statueRends != null)
                {
                    glowMpb ??= new MaterialPropertyBlock();
                    float gl = fat * fat;
                    glowMpb.SetColor("_EmColor", new Color(1f, 0.82f, 0.60f) * (gl * 0.55f));
                    glowMpb.SetFloat("_EmPower", gl * 1.1f);
                    foreach (var r3 in statueRends) if (r3) r3.SetPropertyBlock(glowMpb);
                }

                if (fat > 0.02f && Time.time >= nextBulge)   // chalk bursts around the swelling body
                {
                    // The burst interval shortens from 0.09s to 0.025s as fat rises.
                    nextBulge = Time.time + Mathf.Lerp(0.09f, 0.025f, fat);
                    float ang = Random.value * 6.283f;
                    var lp = statueBase + Vector3.up * Random.Range(1.5f, 8.5f) * fac + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (1.1f * fac * bulgeH);
                    float f = Mathf.Sqrt(fac);
                    for (int i = 0; i < 3; i++) Fx.One(ClayFx.Chalk, lp,
                        (new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 3.5f + Random.insideUnitSphere * 1.2f) * (0.6f + fat) * f,
                        Random.Range(0.7f, 1.3f) * (0.8f + 0.6f * fat) * f, 0.5f, 20f);
                }
                if (f1 < 1f && Time.time >= nextGrowDust)   // dust ring while the statue grows
                {
                    nextGrowDust = Time.time + 0.05f;
                    float rr = statueScale * grow * 0.9f + 0.8f;
                    for (int i = 0; i < 3; i++)
                    {
                        float ang = Random.value * Mathf.PI * 2f;
                        var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                        Fx.One(ClayFx.Chalk, statueBase + dir * rr + Vector3.up * 0.3f,
                            dir * 2.5f + Vector3.up * 0.8f, Random.Range(0.8f, 1.4f), Random.Range(0.6f, 0.9f), 20f);
                    }
                }
                if (swellT > 0.35f && Time.time >= nextCrack)   // crack bursts, faster as the swell proceeds
                {
                    nextCrack = Time.time + Mathf.Lerp(0.25f, 0.05f, swellT);
                    var lp = statueBase + Vector3.up * Random.Range(1f, 9f) * fac + Random.insideUnitSphere * 2f * fac * 0.6f;
                    float f = Mathf.Sqrt(fac);
                    for (int i = 0; i < 3; i++) Fx.One(ClayFx.Chalk, lp, Random.onUnitSphere * 3f * f, Random.Range(0.8f, 1.6f) * f, 0.6f, 20f);
                }
                {
                    // hide renderers whose (expanded) bounds contain the camera
                    var cam = Fx.Cam();
                    if (cam && statueRends != null)
                    {
                        var cp = cam.transform.position;
                        // Expand(2) grows the bounds by 1 unit on each side.
                        foreach (var r3 in statueRends) if (r3) { var bd = r3.bounds; bd.Expand(2f); r3.forceRenderingOff = bd.Contains(cp); }
                    }
                    if (age >= RuptureAt)
                    {
                        // At full scale this is 10.5 units above the base.
                        Fx.Local(ClayFx.Rupture, statueBase + Vector3.up * 7f * statueScale / 10.4f, Tuning.C4Radius.Value, statueBase, 0f, null);   // near the head
                        // Clearing statue stops this block from running again after the rupture.
                        Object.Destroy(statue.transform.parent.gameObject); statue = null;
                    }
                }
            }

            // The cloud starts once at rupture, whether or not the lump has landed.
            if (!cloudStarted && age >= RuptureAt)
            { cloudStarted = true; cloud = ClayFx.Cloud(transform, Tuning.C4Radius.Value, Tuning.C4CloudSeconds.Value); }
        }


    }
}
