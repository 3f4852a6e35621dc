// The start: plays the loader's part (creates the plug-in) and the game's part (loads content, then
// runs typed commands against the stand-in host, one a line).
using System;
using System.Globalization;
using System.IO;
using DeidaraMod;
using RoR2;
using UnityEngine;

static class Program
{
    const string Help = "commands: lobby | pick <survivor> [skin] [voice 0|1] | stage | spawn | enemy <x> <y> <z> [boss|elite|<master>] | hold <button> | release <button> | move <x> <z> | aim <x> <y> <z> | wait <seconds> | bind <extra1|extra2> <key> | life | kill | status | quit\n"
        + "buttons: primary secondary utility special extra1 extra2 jump sprint";

    static void Main(string[] args)
    {
        // The first argument chooses the config folder, and a temporary folder is used without
        // one; it has to be set before the plug-in is added, because BaseUnityPlugin's constructor
        // builds its config file path from Paths.ConfigPath.
        BepInEx.Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "deidara-example");
        var loader = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        loader.AddComponent<Plugin>();
        GameHost.LoadContent();
        Console.WriteLine(Help);
        string line;
        int heard = 0;
        // The loop ends at the end of input, when ReadLine gives null, or on "quit".
        while ((line = Console.ReadLine()) != null)
        {
            // Runs of spaces count as one, so "enemy  1 0  2" still gives four words.
            var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            if (w[0] == "quit") break;
            // A failing command prints its message and the loop goes on. For example, "pick" with
            // no survivor fails on the index of w[1], and "wait abc" fails in float.Parse.
            try { Run(w); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            // What the sound engine was asked to play meanwhile.
            for (; heard < AkSoundEngine.Posted.Count; heard++)
            {
                var sound = AkSoundEngine.Posted[heard];
                Console.WriteLine("sound " + sound.eventName + " on " + (sound.gameObject ? sound.gameObject.name : "-"));
            }
        }
    }

    /// <summary>
    /// The invariant culture makes "1.5" read as one and a half under every locale.
    /// </summary>
    static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

    static void Run(string[] w)
    {
        // This is looked up before the command runs, and it is null when there is no master or no
        // live body. So "kill" gets the body that existed before the command, and "status" skips
        // the charge count without one.
        CharacterBody player = GameHost.PlayerMaster ? GameHost.PlayerMaster.GetBody() : null;
        switch (w[0])
        {
            case "lobby": GameHost.EnterLobby(); break;
            // The skin defaults to 0. A fourth word also picks the "DeidaraVoice" voice with that
            // index; without it, the voice is null and 0. For example, "pick X 2 1" gives skin 2
            // and voice 1.
            case "pick": GameHost.Choose(w[1], w.Length > 2 ? int.Parse(w[2]) : 0, w.Length > 3 ? "DeidaraVoice" : null, w.Length > 3 ? uint.Parse(w[3]) : 0); break;
            case "stage": GameHost.StartStage(); break;
            case "spawn": GameHost.SpawnPlayer(); break;
            case "enemy":
                var at = new Vector3(F(w[1]), F(w[2]), F(w[3]));
                string kind = w.Length > 4 ? w[4] : "";
                // With no fifth word, or with "boss" or "elite", a plain enemy is spawned with
                // those flags; any other word is taken as a master name.
                if (kind == "" || kind == "boss" || kind == "elite") GameHost.SpawnEnemy(at, kind == "boss", kind == "elite");
                else GameHost.SpawnMaster(kind, at);
                break;
            // Both commands share one call, which is true for hold and false for release.
            case "hold": case "release": GameHost.Hold(w[1], w[0] == "hold"); break;
            // Movement is flat, so the y component is always 0.
            case "move": GameHost.Move(new Vector3(F(w[1]), 0f, F(w[2]))); break;
            case "aim": GameHost.AimAt(new Vector3(F(w[1]), F(w[2]), F(w[3]))); break;
            case "wait": GameHost.Wait(F(w[1])); break;
            case "bind":
                // Only extra1 and extra2 map to an action; any other name throws, and the error is
                // printed. The key name is parsed without regard to case.
                var action = w[1] == "extra1" ? ExtraSkillSlots.RewiredAction.FirstExtraSkill : w[1] == "extra2" ? ExtraSkillSlots.RewiredAction.SecondExtraSkill : null;
                if (action == null) throw new ArgumentException("no action " + w[1]);
                GameHost.Bind(action.ActionId, Enum.Parse<KeyCode>(w[2], true));
                break;
            case "life": GameHost.PlayerMaster.extraLives++; break;
            case "kill": GameHost.Kill(player); break;
            case "status":
                foreach (var s in GameHost.Status()) Console.WriteLine(s);
                if (player) Console.WriteLine("armed charges=" + ClayOwner.ArmedCount(player));
                break;
            default: Console.WriteLine("error: unknown command " + w[0] + "\n" + Help); break;
        }
    }
}
