/*
 * Attaches a spawned ridden creature to the character while the character is alive and mounted,
 * and removes it on dismount or death. Each frame, Tick builds the creature if needed, copies the
 * rider's active animation states onto it by name, and banks both rigs from the yaw rate. It also
 * offsets both rigs by the root bone's sampled position and grows the creature to full size. It
 * then rotates and moves the rider so the pelvis sits at a seat point calibrated once from the
 * idle clip. Capture has to run after the game's animation sample and before the solvers, so that
 * Tick can restore the root bone's sampled position. Shoot uses up shot stock, which recovers
 * after a cooldown and is shown by shrinking the tail bones.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace DeidaraMod
{
    /// <summary>
    /// Builds the dragon the character rides on, mirrors the character's animation onto it,
    /// banks both into turns and pins the rider's pelvis to a calibrated seat on the dragon.
    /// </summary>
    public sealed class RideRig
    {
        /// <summary>
        /// Set by Tick from the alive-and-mounted check; the frame it turns false, the creature is
        /// destroyed.
        /// </summary>
        public bool Active;
        GameObject dragon;
        Animation danim;
        Transform droot, dhead, djaw;
        Transform[] tail;
        Vector3[] tailScale;
        /// <summary>
        /// lastShot starts at -9 so the cooldown check in Tick already passes on early frames for
        /// cooldowns under nine seconds.
        /// </summary>
        float shotsUsed, lastClipSwitch, lastShot = -9f;
        string clip;

        /// <summary>
        /// Diagnostics: calibration count, last pelvis-to-target distance and last calibrated seat
        /// point.
        /// </summary>
        public static int SeatCalibrations;
        public static float LastSeatErr;
        public static Vector3 SeatRef;
        // Pin=false applies no seat pin; Mode 0 = first sample as reference, Mode 1 = mean pose.
        public static bool SeatPin = true;
        /// <summary>
        /// Number of evenly spaced idle-clip samples taken per calibration; values below 1 are
        /// treated as 1.
        /// </summary>
        public static int SeatSamples = 12;
        public static int SeatMode = 1;
        /// <summary>
        /// Set to zero once in Tick, so root offsets are measured from the rig origin.
        /// </summary>
        Vector3 restTrall;
        bool restKnown;
        float bank, yawPrev;
        bool yawInit;
        float builtAt;
        Renderer[] rends;
        Vector3 rootLocal;
        bool rootKnown;
        Transform trallT;
        Transform saddle;
        Transform pelvisT;
        Vector3 seatLocal;
        Quaternion seatRot;
        bool seatKnown;
        /// <summary>
        /// Ratio of final scale to current grown-in scale, read by Seat; 1 when fully grown.
        /// </summary>
        float fullOverNow = 1f;
        ManualLogSource Log => Plugin.Log;

        public static Vector3 LastSaddleOffset;
        public static int HideToggles;
        public static float LastBank;

        /// <summary>
        /// Picks a clip from velocity: rising faster than 4 gives the jump clip, horizontal speed
        /// over 9 gives the run clip, otherwise idle. Changes are held back until 0.35 s after the
        /// last switch to stop flicker; e.g. vel (6,0,8) gives h=10, so run. The null fallback
        /// covers a first call before a switch was recorded.
        /// </summary>
        public string Clip(Vector3 vel)
        {
            float h = new Vector2(vel.x, vel.z).magnitude;
            string want = vel.y > 4f ? "awajmp0" : h > 9f ? "awarun1" : "awanut0";
            if (clip != want && Time.time - lastClipSwitch > 0.35f)
            {
                clip = want;
                lastClipSwitch = Time.time;
            }
            return clip ?? want;
        }

        /// <summary>
        /// Counts one shot, capped at ShotStock, and stamps the time so Tick's recovery waits out
        /// the cooldown.
        /// </summary>
        public void Shoot()
        {
            shotsUsed = Mathf.Min(Tuning.ShotStock.Value, shotsUsed + 1f);
            lastShot = Time.time;
        }

        /// <summary>
        /// Fallback chain for the firing point: jaw, then head, then 5 units ahead of the creature
        /// root, then the world origin if there is no creature.
        /// </summary>
        public Vector3 Mouth()
        {
            if (djaw)
            {
                return djaw.position;
            }
            if (dhead)
            {
                return dhead.position;
            }
            if (!dragon)
            {
                return Vector3.zero;
            }
            return dragon.transform.position + dragon.transform.forward * 5f;
        }

        /// <summary>
        /// Forgetting the seat and saddle makes the next built creature search for its saddle and
        /// recalibrate.
        /// </summary>
        public void Clear()
        {
            if (dragon)
            {
                Object.Destroy(dragon);
            }
            dragon = null;
            Active = false;
            rootKnown = false;
            seatKnown = false;
            saddle = null;
        }

        // Called by CharVisual right after the game AnimateCharacter sample (before the solvers).
        public void Capture(CharVisual v)
        {
            if (!trallT)
            {
                trallT = v.Bone("trall");
            }
            if (trallT)
            {
                rootLocal = trallT.localPosition;
                rootKnown = true;
            }
        }

        public void Tick(CharVisual v)
        {
            bool ok = v && v.body && v.body.healthComponent && v.body.healthComponent.alive && DragonRide.Mounted(v.body);
            // Acts only on a change of state; a mount only sets Active, and building happens
            // further down.
            if (ok != Active)
            {
                Active = ok;
                if (!ok)
                {
                    Clear();
                    // Puts the rider rig back to identity so no bank or root offset lingers after
                    // dismount.
                    if (v && v.Rig)
                    {
                        v.Rig.localPosition = Vector3.zero;
                        v.Rig.localRotation = Quaternion.identity;
                    }
                    return;
                }
            }
            if (!Active || !v.Rig)
            {
                return;
            }
            Transform t = v.Bone("trall");
            if (!t)
            {
                return;
            }
            if (!restKnown)
            {
                restKnown = true;
                restTrall = new Vector3(0f, 0f, 0f);
            }
            float s = Tuning.RideScale.Value;
            if (!dragon)
            {
                Build(v, s);
            }
            if (!dragon)
            {
                return;
            }
            // Restores the sampled root position, undoing any solver change to it this frame.
            if (rootKnown)
            {
                t.localPosition = rootLocal;
            }
            Vector3 rootOff = (rootKnown ? rootLocal : t.localPosition) - restTrall;
            if (danim && v.Anim)
            {
                // Sums rider weights only for enabled states that also exist on the creature, so
                // normalizing by w makes the creature's weights add up to 1. Example: states
                // weighted 0.3 and 0.6 give w=0.9 and creature weights 0.333 and 0.667.
                float w = 0f;
                foreach (AnimationState state in v.Anim)
                {
                    if (state.enabled && state.weight > 0f && danim[state.name] != null)
                    {
                        w += state.weight;
                    }
                }
                if (w > 0.001f)
                {
                    foreach (AnimationState da in danim)
                    {
                        AnimationState sa = v.Anim[da.name];
                        bool on = sa != null && sa.enabled && sa.weight > 0f;
                        da.enabled = on;
                        // Speed 0 with the rider's time copied keeps the creature on the rider's
                        // clock; Sample applies the pose at once.
                        da.speed = 0f;
                        if (on)
                        {
                            da.weight = sa.weight / w;
                            da.time = sa.time;
                        }
                        else
                        {
                            da.weight = 0f;
                        }
                    }
                    danim.Sample();
                }
            }
            float rawYaw = v.Presentation.eulerAngles.y;
            if (!yawInit)
            {
                yawPrev = rawYaw;
                yawInit = true;
            }
            // Yaw rate in degrees per second; DeltaAngle wraps, so 359 to 1 counts as +2, not
            // -358.
            float turn = Mathf.DeltaAngle(yawPrev, rawYaw) / Mathf.Max(0.001f, Time.deltaTime);
            yawPrev = rawYaw;
            // Eases the bank toward -0.25 times the turn rate, clamped to BankMax, with a
            // frame-rate-independent factor; a 120 deg/s turn targets -30 degrees if BankMax
            // allows it.
            bank = Mathf.Lerp(
                bank,
                Mathf.Clamp(-turn * 0.25f, -DragonRide.BankMax, DragonRide.BankMax),
                1f - Mathf.Exp(-Time.deltaTime * 4f));
            Quaternion bankRot = Quaternion.Euler(0f, 0f, bank);
            LastBank = bank;
            // Scale ramps 0.2->1.0 over 450ms (quadratic ease-out).
            float u = Mathf.Clamp01((Time.time - builtAt) / 0.45f);
            // Example: at 225 ms u=0.5 becomes 0.75, so s1 = s * 0.8.
            u = 1f - (1f - u) * (1f - u);
            float s1 = s * Mathf.Lerp(0.2f, 1f, u);
            v.Rig.localRotation = bankRot;
            // Shifting the rider by the negative root offset in the bank frame keeps its root over
            // the Presentation origin. The creature gets the same offset times s1, so its
            // identically animated root lines up.
            v.Rig.localPosition = bankRot * -rootOff;
            dragon.transform.localRotation = bankRot;
            dragon.transform.localPosition = bankRot * (-rootOff * s1);
            dragon.transform.localScale = Vector3.one * s1;
            // Example: s=2 and s1=1.6 give 1.25.
            fullOverNow = s1 > 0.0001f ? s / s1 : 1f;
            if (SeatPin)
            {
                Seat(v, u);
            }
            Camera cam = Fx.Cam();
            // For the first 0.8 s, any renderer whose bounds, grown by 1.5, contain the camera is
            // hidden; after that every renderer is shown again.
            bool young = Time.time - builtAt < 0.8f;
            if (rends != null)
            {
                Vector3 camPos = cam ? cam.transform.position : Vector3.zero;
                foreach (Renderer r in rends)
                {
                    if (r)
                    {
                        bool hide = false;
                        if (young && cam)
                        {
                            Bounds b = r.bounds;
                            b.Expand(1.5f);
                            hide = b.Contains(camPos);
                        }
                        if (r.forceRenderingOff != hide)
                        {
                            r.forceRenderingOff = hide;
                            HideToggles++;
                        }
                    }
                }
            }
            // After the cooldown, shots used drain at one per cooldown length, with that length
            // taken as at least 0.2 s; a 2 s cooldown drains 0.5 per second.
            if (Time.time - lastShot > Tuning.ShotCooldown.Value)
            {
                shotsUsed = Mathf.Max(0f, shotsUsed - Time.deltaTime / Mathf.Max(0.2f, Tuning.ShotCooldown.Value));
            }
            if (tail != null)
            {
                // Bone i shrinks as the used fraction goes from its start to start+1/L, so bones
                // shrink from the last in name order backward. With 4 bones and 4 stock, one shot
                // gives used 0.25: bone 3 goes fully to 35%, bone 2 stays at full size.
                float used = shotsUsed / Mathf.Max(1, Tuning.ShotStock.Value);
                for (int i = 0; i < tail.Length; i++)
                {
                    float start = 1f - (i + 1f) / tail.Length;
                    float shrink = Mathf.Clamp01((used - start) * tail.Length);
                    if (tail[i])
                    {
                        tail[i].localScale = Vector3.Scale(tailScale[i], Vector3.one * Mathf.Lerp(1f, 0.35f, shrink));
                    }
                }
            }
        }

        // Seat calibration: sample the idle clip (awanut0) on both rigs and record where the
        // rider's pelvis sits relative to the saddle, then restore every transform.
        void Calibrate(CharVisual v, float s)
        {
            AnimationClip rc = v.Anim ? v.Anim.GetClip("awanut0") : null;
            AnimationClip dc = danim ? danim.GetClip("awanut0") : null;
            Transform rt = v.Bone("trall");
            if (!rc || !dc || !rt || !saddle || !pelvisT)
            {
                return;
            }
            // Every local transform of both hierarchies is saved here and written back at the end,
            // so sampling leaves no pose behind.
            Transform[] rks = v.Rig.GetComponentsInChildren<Transform>(true);
            Transform[] dks = dragon.GetComponentsInChildren<Transform>(true);
            Vector3[] rp = new Vector3[rks.Length];
            Quaternion[] rr = new Quaternion[rks.Length];
            Vector3[] rscl = new Vector3[rks.Length];
            for (int i = 0; i < rks.Length; i++)
            {
                rp[i] = rks[i].localPosition;
                rr[i] = rks[i].localRotation;
                rscl[i] = rks[i].localScale;
            }
            Vector3[] dp = new Vector3[dks.Length];
            Quaternion[] dr = new Quaternion[dks.Length];
            Vector3[] dscl = new Vector3[dks.Length];
            for (int i = 0; i < dks.Length; i++)
            {
                dp[i] = dks[i].localPosition;
                dr[i] = dks[i].localRotation;
                dscl[i] = dks[i].localScale;
            }
            int n = Mathf.Max(1, SeatSamples);
            Vector3[] seats = new Vector3[n];
            Quaternion[] srots = new Quaternion[n];
            Vector3 sum = Vector3.zero;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < n; i++)
            {
                // Sample times spread evenly over the rider clip, e.g. length 1.2 with n=12 gives
                // 0.0, 0.1 … 1.1; the creature's time is clamped to its own clip.
                float t = rc.length * i / n;
                rc.SampleAnimation(v.Rig.gameObject, t);
                dc.SampleAnimation(dragon, Mathf.Min(t, dc.length));
                Vector3 rel = rt.localPosition - restTrall;
                // Places both rigs as Tick would, but with no bank and at full scale s, matching
                // the fullOverNow correction in Seat.
                v.Rig.localRotation = Quaternion.identity;
                v.Rig.localPosition = -rel;
                dragon.transform.localRotation = Quaternion.identity;
                dragon.transform.localPosition = -rel * s;
                dragon.transform.localScale = Vector3.one * s;
                // The pelvis point and the rig rotation are both stored in saddle space, so they
                // follow the saddle as it animates.
                seats[i] = saddle.InverseTransformPoint(pelvisT.position);
                srots[i] = Quaternion.Inverse(saddle.rotation) * v.Rig.rotation;
                sum += seats[i];
                sb.Append(" t" + t.ToString("0.00") + "=" + seats[i].ToString("F3"));
            }
            sum /= n;
            // Finds the sample whose seat point lies nearest the mean.
            int best = 0;
            for (int i = 1; i < n; i++)
            {
                if ((seats[i] - sum).sqrMagnitude < (seats[best] - sum).sqrMagnitude)
                {
                    best = i;
                }
            }
            // Mode 1 uses the mean point with the nearest sample's rotation; mode 0 uses sample 0
            // for both.
            seatLocal = SeatMode == 0 ? seats[0] : sum;
            seatRot = SeatMode == 0 ? srots[0] : srots[best];
            seatKnown = true;
            SeatRef = seatLocal;
            SeatCalibrations++;
            Log.LogInfo("DEIDARA_RIDE seat samples" + sb.ToString());
            for (int i = 0; i < rks.Length; i++)
            {
                rks[i].localPosition = rp[i];
                rks[i].localRotation = rr[i];
                rks[i].localScale = rscl[i];
            }
            for (int i = 0; i < dks.Length; i++)
            {
                dks[i].localPosition = dp[i];
                dks[i].localRotation = dr[i];
                dks[i].localScale = dscl[i];
            }
            Log.LogInfo("DEIDARA_RIDE seat reference (awanut0 mean of " + n + ") local=" + seatLocal.ToString("F4") + " scale=" + s);
        }

        /// <summary>
        /// The saddle is the first creature transform whose name ends in "_spine1".
        /// </summary>
        void Seat(CharVisual v, float w)
        {
            if (!saddle)
            {
                foreach (Transform st in dragon.GetComponentsInChildren<Transform>(true))
                {
                    if (st.name.EndsWith("_spine1"))
                    {
                        saddle = st;
                        break;
                    }
                }
            }
            if (!pelvisT)
            {
                pelvisT = v.Bone("pelvis");
            }
            if (!saddle || !pelvisT)
            {
                return;
            }
            if (!seatKnown)
            {
                // If calibration cannot run because a clip or bone is missing, seatKnown stays
                // false and the next frame tries again.
                Calibrate(v, Tuning.RideScale.Value);
                if (!seatKnown)
                {
                    return;
                }
            }
            Quaternion fromRot = v.Rig.rotation;
            Vector3 fromPos = v.Rig.position;
            Quaternion want = saddle.rotation * seatRot;
            // Rotates the rig to the saddle rotation times seatRot around the pelvis, so the
            // pelvis does not move while turning.
            Quaternion delta = want * Quaternion.Inverse(v.Rig.rotation);
            Vector3 pivot = pelvisT.position;
            v.Rig.rotation = want;
            v.Rig.position = pivot + delta * (v.Rig.position - pivot);
            Vector3 target = saddle.TransformPoint(seatLocal);
            // The saddle is still at the grown-in scale s1 but seatLocal was recorded at s. The
            // rider does not shrink, so the target's offset from the Presentation origin is scaled
            // by s/s1.
            if (fullOverNow != 1f)
            {
                target = v.Presentation.position + (target - v.Presentation.position) * fullOverNow;
            }
            Vector3 err = target - pelvisT.position;
            LastSeatErr = err.magnitude;
            v.Rig.position += err;
            // During the grow-in, blends from the unpinned pose with smoothstep: w=0.5 gives
            // k=0.5, w=0.25 gives k=0.156.
            if (w < 1f)
            {
                float k = w * w * (3f - 2f * w);
                v.Rig.rotation = Quaternion.Slerp(fromRot, v.Rig.rotation, k);
                v.Rig.position = Vector3.Lerp(fromPos, v.Rig.position, k);
            }
        }

        void Build(CharVisual v, float s)
        {
            // Every state loops because Tick drives each state's time directly; builtAt starts
            // both the scale ramp and the camera-hide window.
            dragon = Rigs.Creature("Dragon", v.Presentation, s);
            if (!dragon)
            {
                return;
            }
            danim = dragon.GetComponent<Animation>();
            builtAt = Time.time;
            rends = dragon.GetComponentsInChildren<Renderer>(true);
            if (danim)
            {
                foreach (AnimationState state in danim)
                {
                    state.wrapMode = WrapMode.Loop;
                }
            }
            foreach (Transform st in dragon.GetComponentsInChildren<Transform>(true))
            {
                string n = st.name;
                // The last transform ending "_head" wins, while the jaw keeps the first match.
                if (n.EndsWith("_head"))
                {
                    dhead = st;
                }
                else if (n.Contains("jaw") || n.EndsWith("_kuti"))
                {
                    djaw = djaw ? djaw : st;
                }
            }
            List<Transform> tails = new List<Transform>();
            foreach (Transform st in dragon.GetComponentsInChildren<Transform>(true))
            {
                if (st.name.Contains("tail"))
                {
                    tails.Add(st);
                }
            }
            // Tail bones are ordered by ordinal name, and their starting scales are saved as the
            // base for the shrink in Tick.
            tails.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            tail = tails.ToArray();
            tailScale = new Vector3[tail.Length];
            for (int i = 0; i < tail.Length; i++)
            {
                tailScale[i] = tail[i].localScale;
            }
            Log.LogInfo("DEIDARA_RIDE dragon built scale=" + s + " tail=" + tail.Length + " head=" + (dhead ? dhead.name : "none") + " jaw=" + (djaw ? djaw.name : "none"));
        }
    }
}
