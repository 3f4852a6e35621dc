using System.Collections.Generic;
using System.IO;
using R2API;
using RoR2;
using UnityEngine;

namespace DeidaraMod
{
    // The mod's sounds: one bank, plain effect events and voice lines that respect each other.
    public static class Snd
    {
        sealed class Playing
        {
            public uint id;
            public int priority;
            public float until;
        }

        // The line each body is speaking, keyed by body instance ID.
        static readonly Dictionary<int, Playing> voices = new Dictionary<int, Playing>();

        public static void Init()
        {
            // The bank ships in Assets beside the DLL; the sound API loads it into the engine.
            SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Media.Assets, "Deidara.bnk")));
        }

        public static void Sfx(string key, GameObject at)
        {
            AkSoundEngine.PostEvent("Play_Deidara_" + key, at);
        }

        /// <summary>
        /// While a line plays on a body, an equal or lower priority is refused and a higher one
        /// cuts it; force skips that rule.
        /// </summary>
        public static bool Voice(CharacterBody body, string key, float seconds, bool force, int priority, bool log)
        {
            int id = body.GetInstanceID();
            Playing cur;
            if (voices.TryGetValue(id, out cur) && Time.time < cur.until)
            {
                if (!force && priority <= cur.priority)
                {
                    if (log) Plugin.Log.LogInfo("DEIDARA_VOICE refused " + key + " prio=" + priority + " playing prio=" + cur.priority);
                    return false;
                }
                AkSoundEngine.StopPlayingID(cur.id, 100);
            }
            string ev = (VoiceLoadout.Get(body) == VoiceLoadout.Lang.English ? "Play_Deidara_VE_" : "Play_Deidara_V_") + key;
            uint playing = AkSoundEngine.PostEvent(ev, body.gameObject);
            // Playing ID 0 means the engine did not start the event.
            if (playing == 0) return false;
            voices[id] = new Playing { id = playing, priority = priority, until = Time.time + seconds };
            if (log) Plugin.Log.LogInfo("DEIDARA_VOICE " + ev + " prio=" + priority + " id=" + playing);
            return true;
        }
    }

    // Combo grunts: at most one per combo string, by chance, and a gap between grunts.
    public static class PrimaryVoice
    {
        // Per body: the stage of the current string that grunts (-1 for none) and the last grunt.
        static readonly Dictionary<int, int> pick = new Dictionary<int, int>();
        static readonly Dictionary<int, float> last = new Dictionary<int, float>();

        public static void Swing(CharacterBody body, int stage, int lastStage, string key, float seconds)
        {
            int id = body.GetInstanceID();
            // A string starts at stage 0: one roll decides whether it grunts, and on which swing.
            if (stage == 0) pick[id] = Random.value < Tuning.PrimaryVoiceChance.Value ? Random.Range(0, lastStage + 1) : -1;
            int p; float t;
            if (!pick.TryGetValue(id, out p) || p != stage) return;
            if (last.TryGetValue(id, out t) && Time.time - t < Tuning.PrimaryVoiceCooldown.Value) return;
            // Priority 0, below every other line, so a grunt never cuts one.
            if (Snd.Voice(body, key, seconds, false, 0, Tuning.Verbose.Value)) last[id] = Time.time;
        }
    }
}
