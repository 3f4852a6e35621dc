// Shared start for the tests: the plug-in is created and content loaded once per run, as the
// example does; each test then gets a fresh lobby, stage and player through the host.
using System.Collections.Generic;
using System.IO;
using DeidaraMod;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeidaraMod.Tests
{
    public static class Game
    {
        public static readonly List<string> Log = new List<string>();
        // Every hit the game reports, since the last Stage.
        public static readonly List<DamageDealtMessage> Hits = new List<DamageDealtMessage>();
        static bool loaded;

        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "deidara-tests-" + System.Guid.NewGuid().ToString("N"));
            BepInEx.Logging.ManualLogSource.Logged += Log.Add;
            GlobalEventManager.onClientDamageNotified += Hits.Add;
            var loader = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(loader);
            loader.AddComponent<Plugin>();
            GameHost.LoadContent();
        }

        // A fresh world with Deidara spawned on the ground at the origin, with no crit chance so
        // that damage is exact.
        public static CharacterBody Stage(int skin = 0, uint voice = 0)
        {
            Load();
            GameHost.Reset();
            UnityEngine.Random.InitState(7);
            GameHost.EnterLobby();
            GameHost.Choose("Deidara", skin, "DeidaraVoice", voice);
            GameHost.StartStage();
            CharacterBody body = GameHost.SpawnPlayer();
            body.baseCrit = 0f; body.RecalculateStats();
            GameHost.Wait(0.2f);
            Hits.Clear();
            return body;
        }

        public static void Press(string button, float hold = 0.05f)
        {
            GameHost.Hold(button, true);
            GameHost.Wait(hold);
            GameHost.Hold(button, false);
        }

        public static string State(CharacterBody body, string machine)
        {
            var m = EntityStateMachine.FindByCustomName(body.gameObject, machine);
            return m.state == null ? null : m.state.GetType().Name;
        }
    }
}
