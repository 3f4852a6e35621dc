/*
 * Binds Tuning to throwaway config files and checks how the schema is handled. A new file, or an
 * older schema other than 6, is rewritten to defaults with a logged reset. Schema 6 is migrated to
 * 7 by raising the C4 cooldown, with no reset. Values out of range are clamped. Resets and
 * migrations are counted in the shared log, so each test compares counts before and after rather
 * than absolute numbers.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace DeidaraMod.Tests
{
    // Tuning.Bind on fresh config files; the plug-in's own config is bound back afterwards.
    public class ConfigTests
    {
        static string NewPath()
        {
            // A new GUID-named directory per call means each launch starts from a file that no
            // earlier test has written.
            return Path.Combine(Path.GetTempPath(), "deidara-cfg-" + System.Guid.NewGuid().ToString("N"), "t.cfg");
        }

        // Writes the file text first (if given) and binds a fresh ConfigFile on it, as a launch does.
        static void Launch(string path, string text = null)
        {
            if (text != null) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); }
            // The true argument asks BepInEx's ConfigFile to save on creation, so the file exists
            // for the reads that follow.
            Tuning.Bind(new ConfigFile(path, true));
        }

        /// <summary>
        /// Counts log lines containing the text, so messages already logged by earlier tests become
        /// part of the baseline.
        /// </summary>
        static int Count(string what) { return Game.Log.Count(l => l.Contains(what)); }

        [Fact]
        public void NewFileGetsDefaultsAndSchema7Once()
        {
            Game.Load();
            try
            {
                string path = NewPath();
                // This is the baseline count; the launch below must add exactly one reset.
                int resets = Count("DEIDARA_CONFIG reset to current defaults (schema 7)");
                Launch(path);
                Assert.Equal(40f, Tuning.C4Cooldown.Value);
                Assert.Equal(9f, Tuning.WallSpeed.Value);
                Assert.Equal(110f, Tuning.BaseHealth.Value);
                string text = File.ReadAllText(path);
                Assert.Contains("Config schema = 7", text);
                Assert.Contains("Base health = 110", text);
                Assert.Equal(resets + 1, Count("DEIDARA_CONFIG reset to current defaults (schema 7)"));

                // The next launch keeps a custom value: the reset ran once.
                File.WriteAllText(path, text.Replace("Base health = 110", "Base health = 200"));
                Launch(path);
                Assert.Equal(200f, Tuning.BaseHealth.Value);
                Assert.Equal(resets + 1, Count("DEIDARA_CONFIG reset to current defaults (schema 7)"));

                // An older schema (not 6) goes back to the defaults.
                Launch(NewPath(), "[Meta]\nConfig schema = 5\n[Body]\nBase health = 200\n");
                // A schema 5 file with a custom health of 200 still ends at the default of 110.
                Assert.Equal(110f, Tuning.BaseHealth.Value);
            }
            finally { Tuning.Bind(Plugin.Instance.Config); }
        }

        [Fact]
        public void Schema6RaisesC4CooldownBy15WithoutReset()
        {
            Game.Load();
            try
            {
                string path = NewPath();
                int resets = Count("DEIDARA_CONFIG reset");
                Launch(path, "[Meta]\nConfig schema = 6\n[R C4 Karura]\nCooldown = 30\n[Body]\nBase health = 200\n");
                // A schema 6 file with a cooldown of 30 gains 15 in the migration, giving 45, and
                // keeps the custom health of 200. The reset count does not change.
                Assert.Equal(45f, Tuning.C4Cooldown.Value);
                Assert.Equal(200f, Tuning.BaseHealth.Value);
                Assert.Contains(Game.Log, l => l.Contains("DEIDARA_CONFIG schema 6 -> 7: C4 cooldown 30 -> 45"));
                Assert.Equal(resets, Count("DEIDARA_CONFIG reset"));
                // After a single launch the file already says schema 7, so the migration was
                // written back.
                Assert.Contains("Config schema = 7", File.ReadAllText(path));

                // Saved at once: the next launch neither bumps again nor resets.
                Launch(path);
                Assert.Equal(45f, Tuning.C4Cooldown.Value);
                Assert.Equal(200f, Tuning.BaseHealth.Value);
            }
            finally { Tuning.Bind(Plugin.Instance.Config); }
        }

        [Fact]
        public void ValuesOutsideARangeAreClamped()
        {
            Game.Load();
            try
            {
                Launch(NewPath(), "[Meta]\nConfig schema = 7\n[Wall Run]\nSpeed at base movement = 100\nMinimum travel angle = -90\n");
                // A wall speed of 100 is clamped down to 25, and an angle of -90 is clamped up to
                // -30.
                Assert.Equal(25f, Tuning.WallSpeed.Value);
                Assert.Equal(-30f, Tuning.WallMinimumAngle.Value);
            }
            finally { Tuning.Bind(Plugin.Instance.Config); }
        }
    }
}
