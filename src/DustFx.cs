/*
 * Dissolves a character body: its visible renderers are copied into editable meshes under a child
 * root, and their triangles are removed in order of a per-triangle key while ash, dirt and dust
 * particles are sprayed from the removed spots. Begin picks between this baked path and a cheaper
 * fallback that shrinks the real model. LateUpdate then keeps the original renderers disabled, and
 * in the crush variant squashes the copy during the delay. After that it runs a one-time prepass
 * that sorts triangles by key, then raises a threshold each frame and drops the prefix of
 * triangles below it. Static counters (Disintegrate.Live and the per-frame prepass count) are
 * shared by all instances, and OnDestroy returns the live slot taken in Begin.
 */
using EntityStates;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DeidaraMod
{
    // Dissolves a body: bakes its renderers into sliceable copies, removes their triangles in order
    // of a noise/height key while spraying ash, dirt and dust, and keeps the original hidden.
    // Crush variant (genericFloat>0.5): the copy is pulled in and squashed before the same burn.
    public sealed class DustFx : FxBase
    {
        // Pieces prepared per LateUpdate frame across all dissolves (spreads the one-time prepass).
        public static int PrepPerFrame = 2;
        /// <summary>
        /// Weights for the three parts of Key; each part lies in 0..1 and the weights sum to 1, so
        /// the key does too. TopW multiplies (1 - altitude), so the top of the body gets lower keys
        /// and burns first.
        /// </summary>
        public static float NoiseW = 0.5f;
        public static float GrainW = 0.2f;
        public static float TopW = 0.3f;
        private readonly List<Piece> pieces = new List<Piece>();     // per renderer mesh
        private readonly List<Renderer> hide = new List<Renderer>(); // every renderer kept disabled
        private Transform model;
        private CharacterModel cm;
        /// <summary>
        /// counted is true only when this instance incremented Disintegrate.Live, so OnDestroy
        /// decrements it at most once.
        /// </summary>
        private bool hidden, fallback, crush, counted;
        /// <summary>
        /// startAt stays negative until the first prepared frame fixes when the burn begins.
        /// </summary>
        private float delay, dur, height = 1.5f, sizeK = 1f, startAt = -1f;
        private Bounds bb;
        private bool hasB;
        private Vector3 fbScale;               // fallback: model scale to shrink from
        /// <summary>
        /// budgetLeft is the particle count still to spend; each frame spends a share matching its
        /// share of the remaining progress.
        /// </summary>
        private float lastFrac, budgetLeft;
        private Transform copyRoot;           // crush variant: squash the painted copy, not the gameplay model
        private Vector3 squashCenter;
        private static readonly int FlashId = Shader.PropertyToID("_FlashColor");
        private static readonly int FadeId = Shader.PropertyToID("_Fade");
        /// <summary>
        /// Static, so the prepass cap is shared by every dissolve running in the same frame.
        /// </summary>
        private static int prepFrame, prepCount;
        private bool prepared;
        private Bounds keyB;                   // bounds the noise/top key uses (triangle centroid bounds)
        private float nextBurst;

        protected override void Begin()
        {
            // genericFloat works as a flag, so any value above 0.5 selects the crush variant.
            crush = data.genericFloat > 0.5f;
            delay = crush ? Disintegrate.CrushDelay : 0f;
            var rootGo = data.rootObject;
            var body = rootGo ? rootGo.GetComponent<CharacterBody>() : null;
            model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            // Budget before baking: once the live cap is reached the cheap fallback runs instead.
            Disintegrate.Started++;
            // An exception part-way through baking destroys the pieces made so far, which sends
            // this dissolve down the fallback path.
            try { if (model && model.gameObject.activeInHierarchy && Disintegrate.Live < Disintegrate.MaxLive) BakeAll(); }
            catch (Exception e) { Plugin.Log.LogWarning("DEIDARA_C4DUST bake " + e.Message); Clear(); }
            // An empty piece list covers a missing model, an inactive model, the live cap being
            // reached, a failed bake, or a model with nothing bakeable.
            if (pieces.Count == 0)
            {
                fallback = true;
                Disintegrate.Fallbacks++;
                // The fallback has no copies, so bounds come from the real renderers, and the
                // starting scale is kept for the shrink.
                if (model) { fbScale = model.localScale; Measure(model); }
            }
            else
            {
                // Only the baked path occupies a live slot; fallbacks are counted separately and
                // never hold one.
                Disintegrate.Live++;
                counted = true;
                HideOriginal();
            }
            // When no renderer gave bounds, a box is built around data.origin. For example, scale
            // 0.3 gives s = 0.5 and a 1×1×1 box, unless the origin is more than 0.5 above
            // data.start, in which case that gap sets the height.
            if (!hasB)
            {
                float s = Mathf.Max(0.5f, data.scale);
                bb = new Bounds(data.origin, new Vector3(s * 2f, Mathf.Max(s * 2f, (data.origin.y - data.start.y) * 2f), s * 2f));
                hasB = true;
            }
            height = Mathf.Max(0.3f, bb.size.y);
            // sizeK (relative, capped) scales the dissolve.
            sizeK = Mathf.Clamp(Mathf.Max(height, Mathf.Max(bb.size.x, bb.size.z)) / 1.8f, 0.5f, 4f);
            // Taller bodies burn longer, at 0.1 s per unit above 1.5 and capped at MaxDuration,
            // while the fallback always takes 0.5 s.
            dur = fallback ? 0.5f : Mathf.Clamp(Disintegrate.BaseDuration + 0.1f * (height - 1.5f), Disintegrate.BaseDuration, Disintegrate.MaxDuration);
            budgetLeft = Disintegrate.ParticleBudget * Mathf.Clamp(sizeK, 0.8f, 4f);
            // life spans the crush delay, the burn, and 2.2 s more after the burn ends.
            life = delay + dur + 2.2f;
            if (Tuning.Verbose.Value) Plugin.Log.LogInfo("DEIDARA_C4DUST begin " + (rootGo ? rootGo.name : "null")
                + " pieces=" + pieces.Count + " fallback=" + fallback + " crush=" + crush + " h=" + height.ToString("F2")
                + " dur=" + dur.ToString("F2") + " server=" + UnityEngine.Networking.NetworkServer.active);
            // The fallback starts with an immediate shower; further smaller ones follow from
            // Fallback.
            if (fallback) Burst(18);
        }

        private void Measure(Transform m)
        {
            foreach (var r in m.GetComponentsInChildren<Renderer>())
            {
                // Particle renderers and disabled renderers are left out, so the bounds cover only
                // the visible surface.
                if (r is ParticleSystemRenderer || !r.enabled) continue;
                if (!hasB) { bb = r.bounds; hasB = true; }
                else bb.Encapsulate(r.bounds);
            }
        }

        private void Clear()
        {
            foreach (var pc in pieces) { if (pc.go) Destroy(pc.go); if (pc.mesh) Destroy(pc.mesh); }
            pieces.Clear();
        }

        private void BakeAll()
        {
            // Every copy hangs under this root, so one scale and position change on it squashes
            // all of them together.
            copyRoot = new GameObject("DeidaraC4DustCopy").transform;
            copyRoot.position = transform.position;
            copyRoot.SetParent(transform, true); // keeps world placement while the charge squashes the copy
            var mpb = new MaterialPropertyBlock();
            foreach (var r in model.GetComponentsInChildren<Renderer>())
            {
                if (!r || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                // Effect-style renderers have no mesh that can be sliced.
                if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer || r is BillboardRenderer) continue;
                Mesh shared = null;
                Mesh mesh = null;
                bool baked = false;
                // Skinned meshes are baked in their current pose into a new mesh; an empty bake is
                // destroyed, and its piece object is then discarded below.
                if (r is SkinnedMeshRenderer smr)
                {
                    if (!smr.sharedMesh) continue;
                    mesh = new Mesh();
                    smr.BakeMesh(mesh, false); // without scale: the piece below carries lossyScale
                    baked = true;
                    if (mesh.vertexCount == 0)
                    {
                        Destroy(mesh);
                        mesh = null;
                    }
                }
                else if (r is MeshRenderer)
                {
                    // A readable MeshFilter mesh is instanced so its indices can be rewritten; an
                    // unreadable one leaves mesh null and becomes a whole piece.
                    var mf = r.GetComponent<MeshFilter>();
                    shared = mf ? mf.sharedMesh : null;
                    if (!shared) continue;
                    if (shared.isReadable) mesh = Instantiate(shared);
                }
                else continue;
                var go = new GameObject("piece_" + r.name);
                go.layer = r.gameObject.layer;
                go.transform.SetParent(copyRoot, false);
                go.transform.SetPositionAndRotation(r.transform.position, r.transform.rotation);
                // The copy takes the source's world pose and its lossyScale as a local scale under
                // copyRoot.
                go.transform.localScale = r.transform.lossyScale;
                var mf2 = go.AddComponent<MeshFilter>();
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = r.sharedMaterials; // full materials carry the surface art onto the pieces
                mr.shadowCastingMode = r.shadowCastingMode;
                mr.receiveShadows = r.receiveShadows;
                // The source's per-renderer overrides are carried over, except that _FlashColor is
                // cleared and _Fade is set to 1 on the copy.
                r.GetPropertyBlock(mpb);
                mpb.SetColor(FlashId, Color.clear);
                mpb.SetFloat(FadeId, 1f);
                mr.SetPropertyBlock(mpb);
                var pc = new Piece { go = go, t = go.transform };
                if (mesh == null)
                {
                    // Unreadable shared meshes cannot be sliced - changing indices on the original
                    // would alter the shared asset of every other instance. Keep it as a whole
                    // part that shrinks away at its own key.
                    if (baked || !shared) Destroy(go);
                    else
                    {
                        // A whole piece draws the shared mesh unchanged; its wholeKey of -1 is
                        // only a placeholder until TryPrepare assigns one.
                        mf2.sharedMesh = shared;
                        pc.whole = true;
                        pc.wholeScale = go.transform.localScale;
                        pc.wholeKey = -1f;
                        pieces.Add(pc);
                        hide.Add(r);
                        if (!hasB) { bb = r.bounds; hasB = true; }
                        else bb.Encapsulate(r.bounds);
                    }
                    continue;
                }
                mf2.sharedMesh = mesh;
                pc.mesh = mesh;
                // The matrix is captured at bake time, before any squash, so the centroids and
                // keys come from the unsquashed pose.
                pc.mtx = go.transform.localToWorldMatrix;
                if (!hasB) { bb = r.bounds; hasB = true; }
                else bb.Encapsulate(r.bounds);
                pieces.Add(pc);
                hide.Add(r);
            }
            // squashCenter is fixed once here; SetSquash scales about this point.
            if (pieces.Count > 0) squashCenter = bb.center; // squash about the bounds center
        }

        // One-time build of the dissolve data: per-piece triangle centroids in world space,
        // per-triangle keys, and per-submesh sorts by key so a growing threshold cuts a prefix.
        private bool TryPrepare()
        {
            if (prepared) return true;
            // A new frame resets the shared counter. Once PrepPerFrame instances have prepared in
            // a frame, the rest return false and try again next LateUpdate.
            if (prepFrame != Time.frameCount) { prepFrame = Time.frameCount; prepCount = 0; }
            if (prepCount >= PrepPerFrame) return false;
            prepCount++;
            prepared = true;
            // 1. whole-mesh centroids (triangles only) -> the world bounds for the keys
            var accum = default(Bounds);
            bool any = false;
            foreach (var pc in pieces)
            {
                if (pc.whole) continue;
                var m = pc.mesh;
                var verts = m.vertices;
                int sub = m.subMeshCount;
                pc.idx = new int[sub][];
                pc.key = new float[sub][];
                pc.cent = new Vector3[sub][];
                pc.cut = new int[sub];
                for (int s = 0; s < sub; s++)
                {
                    // Non-triangle submeshes keep their indices with a null key, so LateUpdate
                    // never cuts them.
                    if (m.GetTopology(s) != MeshTopology.Triangles) { pc.idx[s] = m.GetIndices(s); pc.key[s] = null; continue; }
                    var t = m.GetIndices(s);
                    int n = t.Length / 3;
                    var cent = new Vector3[n];
                    for (int i = 0; i < n; i++)
                    {
                        // Centroid of the triangle's three local vertices, moved to world space
                        // with the bake-time matrix.
                        cent[i] = pc.mtx.MultiplyPoint3x4((verts[t[i * 3]] + verts[t[i * 3 + 1]] + verts[t[i * 3 + 2]]) * (1f / 3f));
                        if (!any) { accum = new Bounds(cent[i], Vector3.zero); any = true; }
                        else accum.Encapsulate(cent[i]);
                    }
                    pc.idx[s] = t;
                    pc.cent[s] = cent;
                }
            }
            foreach (var pc in pieces)
                if (pc.whole)
                {
                    // Whole pieces add their renderer bounds, so keyB also covers parts that are
                    // never sliced.
                    var rb = pc.go.GetComponent<Renderer>().bounds;
                    if (!any) { accum = rb; any = true; }
                    else accum.Encapsulate(rb);
                }
            keyB = any ? accum : bb;
            float h = Mathf.Max(0.3f, keyB.size.y);
            // Noise cell sizes follow body height. Example: h = 1.8 gives a 0.3 cell for the
            // smooth noise and a 0.09 cell for the grain.
            float big = Mathf.Max(0.12f, h / 6f);
            float small = Mathf.Max(0.05f, h / 20f);
            // A fresh seed per dissolve gives each body a different burn pattern.
            int seed = UnityEngine.Random.Range(0, 100000);
            // 2. keys
            var allKeys = new List<float>();
            foreach (var pc in pieces)
            {
                if (pc.whole)
                {
                    var c = pc.go.GetComponent<Renderer>().bounds.center;
                    pc.wholeKey = Key(c, h, big, small, seed);
                    allKeys.Add(pc.wholeKey);
                }
                else for (int s = 0; s < pc.idx.Length; s++)
                    {
                        if (pc.cent[s] == null) continue;
                        var cent = pc.cent[s];
                        var key = new float[cent.Length];
                        for (int i = 0; i < cent.Length; i++)
                        {
                            key[i] = Key(cent[i], h, big, small, seed);
                            allKeys.Add(key[i]);
                        }
                        pc.key[s] = key;
                    }
            }
            // 3. keys flattened through their CDF (512 bins), so equal threshold steps remove equal amounts
            var bins = new int[513];
            // Keys map to bins 0..512; a key of exactly 1.0 lands in bin 512, which is why there
            // are 513 bins.
            foreach (float k in allKeys) bins[Mathf.Clamp((int)(k * 512f), 0, 512)]++;
            var cdf = new float[513];
            int acc = 0;
            // cdf[i] is the fraction of all keys in bins up to i; for example, if half the keys
            // fall in bins 0..200, cdf[200] = 0.5. Max(1, count) keeps an empty key list from
            // dividing by zero.
            for (int i = 0; i <= 512; i++) { acc += bins[i]; cdf[i] = (float)acc / Mathf.Max(1, allKeys.Count); }
            foreach (var pc in pieces)
            {
                // Whole pieces get their flattened key directly, since they have no triangles to
                // reorder.
                if (pc.whole) { pc.wholeKey = cdf[Mathf.Clamp((int)(pc.wholeKey * 512f), 0, 512)]; continue; }
                for (int s = 0; s < pc.idx.Length; s++)
                {
                    var key = pc.key[s];
                    if (key == null) continue;
                    int n = key.Length;
                    var bin = new int[n];
                    var order = new int[514];
                    // Counting sort by bin: counts go one slot ahead, so after the prefix sum
                    // order[b] is the first output position for bin b. Example: bins [3,1,3] place
                    // triangle 1 first, then triangles 0 and 2 in their original order.
                    for (int i = 0; i < n; i++) { bin[i] = Mathf.Clamp((int)(key[i] * 512f), 0, 512); order[bin[i] + 1]++; }
                    for (int i = 1; i < order.Length; i++) order[i] += order[i - 1];
                    var perm = new int[n];
                    for (int i = 0; i < n; i++) perm[order[bin[i]]++] = i;
                    var oldIdx = pc.idx[s];
                    var newIdx = new int[n * 3];
                    var newKey = new float[n];
                    var newCent = new Vector3[n];
                    for (int i = 0; i < n; i++)
                    {
                        int j = perm[i];
                        newIdx[i * 3] = oldIdx[j * 3]; newIdx[i * 3 + 1] = oldIdx[j * 3 + 1]; newIdx[i * 3 + 2] = oldIdx[j * 3 + 2];
                        // Sorted keys are non-decreasing cdf values, which lets LateUpdate stop
                        // scanning at the first key above the threshold.
                        newKey[i] = cdf[bin[j]];
                        newCent[i] = pc.cent[s][j];
                    }
                    pc.idx[s] = newIdx; pc.key[s] = newKey; pc.cent[s] = newCent;
                    // The submesh is rewritten in sorted order with bounds left unchanged, so
                    // drawing from an offset hides the lowest-key triangles.
                    pc.mesh.SetIndices(newIdx, 0, newIdx.Length, MeshTopology.Triangles, s, false, 0);
                }
            }
            return true;
        }

        // 3D value noise over an integer hash.
        private static float Hash(int x, int y, int z, int seed)
        {
            unchecked
            {
                // Lattice coordinates and seed are mixed with multiplies and xors; unchecked lets
                // the products wrap.
                uint h = (uint)(x * 73856093) ^ (uint)(y * 19349663) ^ (uint)(z * 83492791) ^ (uint)(seed * 2654435761u);
                h = (h ^ (h >> 13)) * 1540483477u;
                // The low 24 bits divided by 2^24-1 give a value in 0..1.
                return ((h ^ (h >> 15)) & 0xFFFFFF) / 16777215f;
            }
        }

        private static float Noise(Vector3 p, float cell, int seed)
        {
            var q = p / cell;
            int ix = Mathf.FloorToInt(q.x), iy = Mathf.FloorToInt(q.y), iz = Mathf.FloorToInt(q.z);
            float fx = q.x - ix, fy = q.y - iy, fz = q.z - iz;
            // Smoothstep weights (3f² - 2f³) give a smooth blend between lattice cells instead of
            // visible creases.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            fz = fz * fz * (3f - 2f * fz);
            float c00 = Mathf.Lerp(Hash(ix, iy, iz, seed), Hash(ix + 1, iy, iz, seed), fx);
            float c10 = Mathf.Lerp(Hash(ix, iy + 1, iz, seed), Hash(ix + 1, iy + 1, iz, seed), fx);
            float c01 = Mathf.Lerp(Hash(ix, iy, iz + 1, seed), Hash(ix + 1, iy, iz + 1, seed), fx);
            float c11 = Mathf.Lerp(Hash(ix, iy + 1, iz + 1, seed), Hash(ix + 1, iy + 1, iz + 1, seed), fx);
            // Trilinear blend of the eight corner hashes around the sample point.
            return Mathf.Lerp(Mathf.Lerp(c00, c10, fy), Mathf.Lerp(c01, c11, fy), fz);
        }

        private float Key(Vector3 c, float h, float big, float small, int seed)
        {
            // alt is 0 at the bottom of keyB and 1 at its top, clamped for points outside it.
            float alt = Mathf.Clamp01((c.y - keyB.min.y) / h);
            return Mathf.Clamp01(NoiseW * Noise(c, big, seed) + GrainW * Hash(Mathf.FloorToInt(c.x / small), Mathf.FloorToInt(c.y / small), Mathf.FloorToInt(c.z / small), seed + 7) + TopW * (1f - alt));
        }

        private void HideOriginal()
        {
            if (!model) return;
            cm = model.GetComponent<CharacterModel>();
            // invisibilityCount is raised here and never lowered in this class.
            if (cm) cm.invisibilityCount++;
            // Inactive renderers are included too, so ones that switch on later in the burn are
            // also caught.
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
                if (r && !hide.Contains(r)) hide.Add(r);
            hidden = true;
            KeepHidden();
        }

        // Animators may re-enable renderers during the burn; re-assert every LateUpdate.
        private void KeepHidden()
        {
            foreach (var r in hide)
                if (r && r.enabled) r.enabled = false;
        }

        private void LateUpdate()
        {
            float age = Age;
            if (fallback) { Fallback(age); return; }
            if (hidden) KeepHidden();
            if (copyRoot && crush && age < delay)
            {
                // 0..PullTime: accelerating pull-in squash to 0.65, then a 0.08 s overshoot to 1.06
                float pt = CrushFx.PullTime;
                // Example: halfway through the pull time, k = Lerp(1, 0.65, 0.25) ≈ 0.91; after
                // PullTime it rises to 1.06 within 0.08 s.
                float kA = age < pt ? Mathf.Lerp(1f, 0.65f, age / pt * (age / pt)) : Mathf.Lerp(0.65f, 1.06f, Mathf.Clamp01((age - pt) / 0.08f));
                SetSquash(kA);
            }
            else if (copyRoot && crush) SetSquash(1f);
            if (!TryPrepare()) return; // spreads across frames when several bodies dissolve at once
            // The burn starts at whichever is later, the end of the delay or the first prepared
            // frame, so a postponed prepass shifts the whole burn rather than skipping ahead.
            if (startAt < 0f) startAt = Mathf.Max(age, delay);
            float v0 = Mathf.Clamp01((age - startAt) / dur);
            // The 1.25 exponent eases the start: at v0 = 0.5, frac ≈ 0.42.
            float frac = Mathf.Pow(v0, 1.25f);
            // Frames with no progress do nothing, except the final frame, which must still flush
            // what remains.
            if (frac <= lastFrac && v0 < 1f) return;
            // Example: budgetLeft 100, lastFrac 0.5, frac 0.6 gives 0.1/0.5 = 20 particles; at
            // frac 1 the share is 1, so the rest is spent.
            int budget = Mathf.CeilToInt(budgetLeft * Mathf.Clamp01((frac - lastFrac) / Mathf.Max(0.01f, 1f - lastFrac)));
            budgetLeft -= budget;
            var pts = new List<Vector3>(64);
            int seen = 0;
            foreach (var pc in pieces)
            {
                if (!pc.go) continue;
                if (pc.whole)
                {
                    // A whole piece starts shrinking when frac is 0.08 below its key, with s = 1,
                    // and reaches zero at key + 0.02. It is then hidden, with its center used as
                    // an emit point.
                    if (frac < pc.wholeKey - 0.08f) continue;
                    float s = Mathf.Clamp01((pc.wholeKey + 0.02f - frac) / 0.1f);
                    pc.t.localScale = pc.wholeScale * s;
                    if (s <= 0f)
                    {
                        pts.Add(pc.go.GetComponent<Renderer>().bounds.center);
                        pc.go.SetActive(false);
                    }
                    continue;
                }
                for (int s = 0; s < pc.idx.Length; s++)
                {
                    var key = pc.key[s];
                    if (key == null) continue;
                    int prev = pc.cut[s];
                    int c = prev;
                    while (c < key.Length && key[c] <= frac) c++;
                    if (v0 >= 1f) c = key.Length; // residue past the control curve ends exactly at 100%
                    if (c == prev) continue;
                    for (int i = prev; i < c; i++)
                    {
                        seen++;
                        // Reservoir sampling keeps at most 400 points, drawn evenly from all the
                        // triangles removed this frame.
                        if (pts.Count < 400) pts.Add(pc.cent[s][i]);
                        else { int j = UnityEngine.Random.Range(0, seen); if (j < pts.Count) pts[j] = pc.cent[s][i]; }
                    }
                    pc.cut[s] = c;
                    // Only the suffix past the cut is drawn. Example: 100 triangles with c = 40
                    // draw 60 triangles starting at index 120.
                    pc.mesh.SetIndices(pc.idx[s], c * 3, (key.Length - c) * 3, MeshTopology.Triangles, s, false, 0);
                }
            }
            lastFrac = frac;
            if (pts.Count > 0 && budget > 0) Emit(pts, budget);
            if (v0 >= 1f)
            {
                // At the end every copy is turned off, including non-triangle submeshes that were
                // never cut.
                foreach (var pc in pieces) if (pc.go) pc.go.SetActive(false);
            }
        }

        private void SetSquash(float k)
        {
            if (!copyRoot) return;
            copyRoot.localScale = Vector3.one * k;
            var p = transform.position;
            // The root is moved so squashCenter stays fixed. With k = 0.65, the root ends up 35%
            // closer to the center.
            copyRoot.position = squashCenter + (p - squashCenter) * k;
        }

        private void Emit(List<Vector3> pts, int n)
        {
            var center = bb.center;
            float s = sizeK; // every emit knob scales with relative model size (ash/dirt/dust all read world units)
            float root = Mathf.Pow(s, 0.75f); // ash size grows slower than the model
            float a = s > 2f ? 0.86f : 0.93f; // bigger models trade dirt for dust
            for (int i = 0; i < n; i++)
            {
                var p = pts[UnityEngine.Random.Range(0, pts.Count)];
                // Outward direction from the bounds center with its vertical part damped to 30%; a
                // point at the center gets a random direction instead.
                var outD = p - center; outD.y *= 0.3f; outD = outD.sqrMagnitude > 1e-4f ? outD.normalized : UnityEngine.Random.onUnitSphere;
                float r = UnityEngine.Random.value;
                // About 78% of particles are ash. Dirt takes up to 0.93 (or 0.86 when sizeK > 2)
                // and dust takes the rest, so a sizeK-3 body gets 8% dirt and 14% dust.
                if (r < 0.78f)
                    Fx.One(Disintegrate.Ash, p + UnityEngine.Random.insideUnitSphere * 0.04f * s,
                        outD * UnityEngine.Random.Range(0.25f, 0.9f) * s + Vector3.up * UnityEngine.Random.Range(0.25f, 1.1f) * Mathf.Sqrt(s) + UnityEngine.Random.insideUnitSphere * 0.35f,
                        UnityEngine.Random.Range(0.05f, 0.13f) * root, UnityEngine.Random.Range(0.9f, 1.7f), 30f);
                else if (r < a)
                    Fx.One(ClayFx.Dirt, p,
                        outD * UnityEngine.Random.Range(0.6f, 1.6f) * Mathf.Sqrt(s) + Vector3.up * UnityEngine.Random.Range(0.2f, 1.4f),
                        UnityEngine.Random.Range(0.025f, 0.055f) * Mathf.Sqrt(s), UnityEngine.Random.Range(0.6f, 1.1f), 60f);
                else
                    Fx.One(ClayFx.Dust, p,
                        outD * UnityEngine.Random.Range(0.2f, 0.6f) * s + Vector3.up * UnityEngine.Random.Range(0.2f, 0.6f),
                        UnityEngine.Random.Range(0.25f, 0.45f) * s, UnityEngine.Random.Range(1.2f, 1.8f), 15f);
            }
        }

        // Shower sampled at random points in the bounds (no baked geometry needed).
        private void Burst(int n)
        {
            var pts = new List<Vector3>(n);
            for (int i = 0; i < n * 3; i++)
                pts.Add(new Vector3(
                    UnityEngine.Random.Range(bb.min.x, bb.max.x),
                    UnityEngine.Random.Range(bb.min.y, bb.max.y),
                    UnityEngine.Random.Range(bb.min.z, bb.max.z)));
            // Example: n = 8 with sizeK 1.5 draws 24 random points and emits 12 particles.
            Emit(pts, Mathf.CeilToInt(n * sizeK));
        }

        // Fallback: shrinks the original model away and emits a Burst every 0.05 s while it lasts.
        private void Fallback(float age)
        {
            // fbScale stays zero when there was no model, which skips the shrink.
            if (model && fbScale != Vector3.zero)
            {
                // Negative ages during the crush delay clamp to 0, so the model keeps full scale
                // until the delay ends, while bursts already run.
                float f = Mathf.Clamp01((age - delay) / dur);
                // Smoothstep shrink: at f = 0.5 the model is at half scale, and at f = 1 it
                // reaches zero and is deactivated.
                model.localScale = fbScale * (1f - f * f * (3f - 2f * f));
                if (f >= 1f && model.gameObject.activeSelf) model.gameObject.SetActive(false);
            }
            if (age < delay + dur && Time.time >= nextBurst)
            {
                nextBurst = Time.time + 0.05f;
                Burst(8);
            }
        }

        private void OnDestroy()
        {
            // Only dissolves that took a live slot give one back.
            if (counted)
            {
                counted = false;
                // Clamped so the shared counter cannot go below zero.
                Disintegrate.Live = Mathf.Max(0, Disintegrate.Live - 1);
            }
            try
            {
                // Keep the body hidden after the burn as well, so it never pops back in.
                if (model && (hidden || fallback)) model.gameObject.SetActive(false);
            }
            catch { }
            foreach (var pc in pieces) if (pc.mesh) Destroy(pc.mesh); // baked/instanced meshes; the piece objects are parented under us
        }

        /// <summary>
        /// One copied renderer. idx, key and cent hold parallel per-submesh arrays in sorted order;
        /// cut is how many triangles of each submesh are removed so far, and mtx is the bake-time
        /// local-to-world matrix.
        /// </summary>
        private sealed class Piece
        {
            public GameObject go;
            public Mesh mesh;
            public int[][] idx;
            public float[][] key;
            public Vector3[][] cent;
            public int[] cut;
            public bool whole;
            public float wholeKey;
            public Vector3 wholeScale;
            public Transform t;
            public Matrix4x4 mtx;
        }
    }
}
