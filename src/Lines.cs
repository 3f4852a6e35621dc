/*
 * Plays voice lines for a body from named pools, and each pool rotates per body instance. Say
 * enforces an optional minimum gap per pool, while Chatter applies a chance roll and one gap
 * shared by all chatter for that body. Say also stamps that shared gap when it plays.
 * OnDamageNotified records victims hit by the plugin's body and creates a persistent Runner on
 * first use. The Runner watches each victim for half a second and speaks a kill or boss-kill line
 * if it dies. All state lives in static dictionaries keyed by pool name and body instance ID.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeidaraMod
{
    // Voice lines: rotating pools per body, per-pool gaps and a shared chatter gap.
    public static class Lines
    {
        /// <summary>
        /// Each line's length in seconds is passed to Snd.Voice with its key.
        /// </summary>
        public static readonly Line[] KatsuSmall = { new Line("Katsu", 0.9f) };
        public static readonly Line[] KatsuBig =
        {
            new Line("KatsuLong", 2.2f), new Line("ArtExplosion", 2.2f), new Line("KatsuLong", 2.2f), new Line("WhatExplosion", 1.3f)
        };
        public static readonly Line[] ClayLines = { new Line("Clay", 1.6f), new Line("TakeThis", 1f), new Line("Gotcha", 0.9f) };
        public static readonly Line[] MountLines = { new Line("HereGoes", 1f), new Line("NoEscape", 1.3f) };
        public static readonly Line[] C3Line = { new Line("Explosive", 1.4f) };
        public static readonly Line[] C4Line = { new Line("Specialty", 1.5f) };
        public static readonly Line[] Kill = { new Line("Useless", 1.7f), new Line("NoUse", 1f) };
        public static readonly Line[] BossKill = { new Line("Masterpiece", 2.6f) };

        /// <summary>
        /// Gaps are in seconds, and chances run from 0 to 1, compared against a roll.
        /// </summary>
        public static float ChatterGap = 12f;
        public static float EliteKillChance = 0.5f;
        public static float KillChance = 0.08f;
        public static float ClayChance = 0.3f;

        private static Runner runner;
        private static readonly Dictionary<int, float> lastChatter = new Dictionary<int, float>();
        /// <summary>
        /// Keys join the pool name and the body's instance ID, so each body keeps its own timing
        /// and rotation per pool.
        /// </summary>
        private static readonly Dictionary<string, float> lastPool = new Dictionary<string, float>();
        private static readonly Dictionary<string, int> turn = new Dictionary<string, int>();
        private static readonly List<Pending> pending = new List<Pending>();

        /// <summary>
        /// Plain round robin: KatsuBig cycles 0, 1, 2, 3, 0 and so on, so KatsuLong, listed twice,
        /// plays every other time. The turn advances even when the line then fails to play.
        /// </summary>
        private static Line Next(CharacterBody body, string pool, Line[] lines)
        {
            string key = pool + body.GetInstanceID();
            int count;
            turn.TryGetValue(key, out count);
            turn[key] = count + 1;
            return lines[count % lines.Length];
        }

        public static bool Say(CharacterBody body, string pool, Line[] lines, int prio = 1, float poolGap = 0f)
        {
            if (!body) return false;
            string key = pool + body.GetInstanceID();
            float last;
            // The pool gap applies only when it is positive and the pool has played before.
            if (poolGap > 0f && lastPool.TryGetValue(key, out last) && Time.time - last < poolGap) return false;
            Line line = Next(body, pool, lines);
            bool played = Snd.Voice(body, line.key, line.len, false, prio, Tuning.Verbose.Value);
            // Timestamps are set only when the voice actually played, so a refused line starts no
            // gap.
            if (played)
            {
                lastChatter[body.GetInstanceID()] = Time.time;
                lastPool[key] = Time.time;
            }
            return played;
        }

        public static bool Chatter(CharacterBody body, string pool, Line[] lines, float chance, float roll, float gap)
        {
            // A roll at or above the chance fails, so a chance of 1 with a roll of 0 always
            // passes.
            if (!body || roll >= chance) return false;
            int id = body.GetInstanceID();
            float last;
            // One gap covers every chatter pool for the body.
            if (lastChatter.TryGetValue(id, out last) && Time.time - last < gap) return false;
            Line line = Next(body, pool, lines);
            bool played = Snd.Voice(body, line.key, line.len, false, 1, Tuning.Verbose.Value);
            if (played) lastChatter[id] = Time.time;
            return played;
        }

        // Deterministic 0..1 roll from a seed, so every peer agrees on it.
        public static float Roll(uint a, uint b = 0u)
        {
            // A pure hash of the inputs. The result runs from 0 to 0.9999 in steps of 0.0001 and
            // is the same for the same seeds.
            uint h = a * 2654435761u ^ (b + 2654435769u) * 2246822519u;
            uint m = (h ^ h >> 15) * 2246822519u;
            return (m ^ m >> 13) % 10000u / 10000f;
        }

        public static void Katsu(CharacterBody body, int armed)
        {
            // Twelve or more armed charges switch to the long pool with a 6 s gap; fewer use the
            // short line with a 1.2 s gap.
            if (armed >= 12)
            {
                Say(body, "katsubig", KatsuBig, 2, 6f);
                return;
            }
            Say(body, "katsu", KatsuSmall, 2, 1.2f);
        }

        public static void Clay(CharacterBody body, bool birds)
        {
            // This roll uses local Random.value, unlike kill lines, which use the seeded Roll.
            Chatter(body, "clay", ClayLines, ClayChance, Random.value, ChatterGap);
        }

        public static void Mount(CharacterBody body)
        {
            Say(body, "mount", MountLines, 1, 8f);
        }

        public static void C3(CharacterBody body)
        {
            Say(body, "c3", C3Line, 2, 4f);
        }

        public static void C4(CharacterBody body)
        {
            Say(body, "c4", C4Line, 1, 6f);
        }

        // A hit by this character on a victim: watch it for half a second and speak on the kill.
        public static void OnDamageNotified(DamageDealtMessage message)
        {
            if (message == null || !message.attacker || !message.victim || !Plugin.Body) return;
            CharacterBody attacker = message.attacker.GetComponent<CharacterBody>();
            // Only hits dealt by the plugin's own body are tracked.
            if (!attacker || attacker.bodyIndex != BodyCatalog.FindBodyIndex(Plugin.Body)) return;
            HealthComponent health = message.victim.GetComponent<HealthComponent>();
            if (!health || !health.body) return;
            // A victim already being watched is left alone, and its half-second window is not
            // extended by later hits.
            foreach (Pending entry in pending)
                if (entry.health == health) return;
            NetworkIdentity identity = message.victim.GetComponent<NetworkIdentity>();
            // The netId seed lets peers get the same kill roll, and it falls back to 0 without a
            // NetworkIdentity.
            uint seed = identity ? identity.netId.Value : 0u;
            pending.Add(new Pending { who = attacker, health = health, until = Time.time + 0.5f, seed = seed });
            // The runner is made on first use and survives scene loads.
            if (!runner)
            {
                GameObject host = new GameObject("DeidaraLines");
                Object.DontDestroyOnLoad(host);
                runner = host.AddComponent<Runner>();
            }
        }

        public struct Line
        {
            public string key;
            public float len;

            public Line(string key, float len)
            {
                this.key = key;
                this.len = len;
            }
        }

        private sealed class Pending
        {
            public CharacterBody who;
            public HealthComponent health;
            public float until;
            public uint seed;
        }

        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    Pending entry = pending[i];
                    // Entries whose victim or speaker object is gone are dropped silently.
                    if (!entry.health || !entry.who)
                    {
                        pending.RemoveAt(i);
                    }
                    else if (!entry.health.alive)
                    {
                        pending.RemoveAt(i);
                        CharacterBody victim = entry.health.body;
                        if (victim && (victim.isChampion || victim.isBoss))
                        {
                            // Boss and champion kills pass the roll automatically but still
                            // respect a 3 s gap of their own.
                            Chatter(entry.who, "bosskill", BossKill, 1f, 0f, 3f);
                            continue;
                        }
                        // Elites use EliteKillChance, which is 0.5 by default, and others use
                        // KillChance, which is 0.08. The roll comes from the victim's seed.
                        Chatter(entry.who, "kill", Kill, victim && victim.isElite ? EliteKillChance : KillChance,
                            Roll(entry.seed, 17u), ChatterGap);
                    }
                    else if (Time.time > entry.until)
                    {
                        // Victims still alive after their window stop being watched.
                        pending.RemoveAt(i);
                    }
                }
            }
        }
    }
}
