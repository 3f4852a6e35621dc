/*
 * Checks voice lines by counting events in AkSoundEngine.Posted and Stopped after driven inputs.
 * It covers kill lines by chance, the boss and elite rules, the chatter gap, priority cuts between
 * lines, the lobby language choice and once-per-string combo grunts. Chances and gaps on Lines and
 * Tuning are shared state, so each case that changes them restores them in finally. Most checks
 * count only events posted after a saved index, so earlier lines stay out of the totals.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace DeidaraMod.Tests
{
    public class VoiceTests
    {
        // Events posted since `from` whose name ends with one of the keys.
        static int Count(int from, params string[] keys) =>
            AkSoundEngine.Posted.Skip(from).Count(p => keys.Any(k => p.eventName.EndsWith("_" + k)));

        // One combo string: three presses, then the chain window runs out.
        static void ComboString()
        {
            // A full string takes 2.8 s: three presses 0.6 s apart plus the 1 s wait.
            for (int i = 0; i < 3; i++) { Game.Press("primary"); GameHost.Wait(0.6f); }
            GameHost.Wait(1f);
        }

        [Fact]
        public void KillsByDeidaraAreVoicedOnceBossesAlwaysOthersByChanceAndGap()
        {
            Game.Load();
            float kill = Lines.KillChance, elite = Lines.EliteKillChance, grunt = Tuning.PrimaryVoiceChance.Value;
            try
            {
                // Grunts are muted, so the only voice events here can come from kills.
                Tuning.PrimaryVoiceChance.Value = 0f;
                Lines.KillChance = 0f;
                CharacterBody me = Game.Stage();
                var foe = GameHost.SpawnEnemy(new Vector3(0f, 1f, 3f), false);
                GameHost.AimAt(foe.corePosition);
                GameHost.Wait(1f);
                int at = AkSoundEngine.Posted.Count;
                ComboString();
                Assert.False(foe.healthComponent.alive);
                Assert.Equal(0, Count(at, "Useless", "NoUse", "Masterpiece"));

                // A boss kill speaks even at chance 0, once for all the hits that land on it.
                var boss = GameHost.SpawnEnemy(new Vector3(0f, 4f, 3.5f), true);
                // Lowered to 60 so that one combo string kills the boss.
                boss.healthComponent.health = 60f;
                GameHost.AimAt(boss.corePosition);
                at = AkSoundEngine.Posted.Count;
                ComboString();
                Assert.False(boss.healthComponent.alive);
                Assert.Equal(1, Count(at, "Masterpiece"));
                // The line must be posted on the player's own object, and the string's several
                // hits still yield a single line.
                Assert.Equal(1, AkSoundEngine.Posted.Skip(at).Count(p => p.eventName == "Play_Deidara_V_Masterpiece" && p.gameObject == me.gameObject));

                // At chance 1 a kill inside the chatter gap stays quiet, one after it speaks.
                Lines.KillChance = 1f;
                // Each call kills a fresh enemy at the same spot and returns how many plain kill
                // lines followed.
                int KillOne(bool isElite = false)
                {
                    CharacterBody next = GameHost.SpawnEnemy(new Vector3(0f, 1f, 3f), false, isElite);
                    GameHost.AimAt(next.corePosition);
                    int from = AkSoundEngine.Posted.Count;
                    ComboString();
                    Assert.False(next.healthComponent.alive);
                    return Count(from, "Useless", "NoUse");
                }
                // Coming soon after the boss line, this kill falls inside the chatter gap, so even
                // chance 1 gives silence.
                Assert.Equal(0, KillOne());
                GameHost.Wait(Lines.ChatterGap);
                Assert.Equal(1, KillOne());

                // An elite kill speaks by its own chance.
                Lines.KillChance = 0f; Lines.EliteKillChance = 1f;
                GameHost.Wait(Lines.ChatterGap);
                Assert.Equal(1, KillOne(true));
            }
            finally { Lines.KillChance = kill; Lines.EliteKillChance = elite; Tuning.PrimaryVoiceChance.Value = grunt; }
        }

        [Fact]
        public void AHigherLineCutsALowerOneAndAnEqualOneWaitsForItsEnd()
        {
            CharacterBody me = Game.Stage();
            // Lines.C4 speaks at priority 1 for 1.5 s.
            Game.Press("special");
            var c4 = AkSoundEngine.Posted.Last(p => p.eventName == "Play_Deidara_V_Specialty");
            Assert.Equal(me.gameObject, c4.gameObject);
            // While the priority 1 line plays, calls at equal or lower priority return false and
            // leave it running.
            Assert.False(Snd.Voice(me, "Test", 1f, false, 1, false));
            Assert.False(Snd.Voice(me, "Test", 1f, false, 0, false));
            Assert.DoesNotContain(c4.id, AkSoundEngine.Stopped);
            Assert.True(Snd.Voice(me, "Cut", 1f, false, 2, false));
            Assert.Contains(c4.id, AkSoundEngine.Stopped);
            // The 1.05 s wait runs just past the 1 s passed with the Cut line, so a priority 0
            // line is then accepted without stopping it.
            uint cut = AkSoundEngine.Posted.Last().id;
            GameHost.Wait(1.05f);
            Assert.True(Snd.Voice(me, "After", 1f, false, 0, false));
            Assert.DoesNotContain(cut, AkSoundEngine.Stopped);
            // Death (priority 3) cuts the line playing.
            uint after = AkSoundEngine.Posted.Last().id;
            GameHost.Kill(me);
            GameHost.Wait(0.1f);
            Assert.Contains(after, AkSoundEngine.Stopped);
            // The id > after check relies on later posts getting larger ids.
            Assert.Contains(AkSoundEngine.Posted, p => p.eventName == "Play_Deidara_V_Death" && p.id > after);
        }

        [Fact]
        public void TheLobbyVoiceChoiceSetsTheLanguageOfTheSelectLineAndTheBody()
        {
            Game.Load();
            GameHost.Reset();
            GameHost.EnterLobby();
            int at = AkSoundEngine.Posted.Count;
            // Variant 1 gives VE_ events and variant 0 gives V_ events, and the select line is the
            // only event posted.
            GameHost.Choose("Deidara", 0, "DeidaraVoice", 1);
            GameHost.Wait(0.3f);
            Assert.Equal(new[] { "Play_Deidara_VE_Select" }, AkSoundEngine.Posted.Skip(at).Select(p => p.eventName));
            GameHost.Choose("Deidara", 0, "DeidaraVoice", 0);
            GameHost.Wait(0.3f);
            Assert.Equal("Play_Deidara_V_Select", AkSoundEngine.Posted.Last().eventName);
            // A switch to another survivor stops the line and plays nothing.
            uint line = AkSoundEngine.Posted.Last().id;
            at = AkSoundEngine.Posted.Count;
            GameHost.Choose("Commando");
            GameHost.Wait(0.3f);
            Assert.Contains(line, AkSoundEngine.Stopped);
            // An unchanged count shows that nothing new was posted.
            Assert.Equal(at, AkSoundEngine.Posted.Count);

            foreach (var (voice, prefix) in new[] { (1u, "Play_Deidara_VE_"), (0u, "Play_Deidara_V_") })
            {
                CharacterBody me = Game.Stage(voice: voice);
                at = AkSoundEngine.Posted.Count;
                Game.Press("special");
                Assert.Contains(AkSoundEngine.Posted.Skip(at), p => p.eventName == prefix + "Specialty");
                // Any voice event of the other language contains _V but lacks the prefix; VE_
                // names don't start with the V_ prefix, since E follows the V.
                Assert.DoesNotContain(AkSoundEngine.Posted.Skip(at), p => p.eventName.Contains("_V") && !p.eventName.StartsWith(prefix));
            }
        }

        [Fact]
        public void ComboGruntsOncePerStringAndKeepTheirGap()
        {
            Game.Load();
            float chance = Tuning.PrimaryVoiceChance.Value, gap = Tuning.PrimaryVoiceCooldown.Value;
            try
            {
                Tuning.PrimaryVoiceChance.Value = 1f;
                Tuning.PrimaryVoiceCooldown.Value = 0f;
                Game.Stage();
                GameHost.Wait(1f);
                int at = AkSoundEngine.Posted.Count;
                ComboString();
                // Chance 1 and a gap of 0 still give one grunt for three presses, so the limit is
                // per string.
                Assert.Equal(1, Count(at, "Atk1", "Atk3"));
                // With the gap back on, the next string inside it stays quiet.
                Tuning.PrimaryVoiceCooldown.Value = gap;
                ComboString();
                // Counts run from the same index, so an unchanged total means the string inside
                // the gap stayed quiet.
                Assert.Equal(1, Count(at, "Atk1", "Atk3"));
                GameHost.Wait(gap);
                ComboString();
                Assert.Equal(2, Count(at, "Atk1", "Atk3"));
                // At chance 0 a string past the gap stays quiet.
                Tuning.PrimaryVoiceChance.Value = 0f;
                // Waiting out the gap first shows that the silence comes from chance 0, not from
                // the gap.
                GameHost.Wait(gap);
                ComboString();
                Assert.Equal(2, Count(at, "Atk1", "Atk3"));
            }
            finally { Tuning.PrimaryVoiceChance.Value = chance; Tuning.PrimaryVoiceCooldown.Value = gap; }
        }
    }
}
