/*
 * Declares every tunable as a static BepInEx ConfigEntry. Bind attaches each one to a section and
 * key of the given config file, with a default and a description, then runs a schema-based
 * migration. The fields stay null until Bind runs, which is why ComboSlow's stat hook checks for
 * null and falls back to a literal. The reset loop walks only entries already bound to the file,
 * so the migration must come after every Bind call. An entry's identity in the file is its section
 * string plus its key string, not the C# field name or the comment group it is declared under.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace DeidaraMod
{
    /// <summary>
    /// Every balance knob in one place, bound to the plugin's config file.
    /// </summary>
    public static class Tuning
    {
        public static ConfigEntry<bool> Verbose;
        public static ConfigEntry<float> WallSpeed, WallMinimumAngle;

        // body
        public static ConfigEntry<float> BaseHealth, BaseArmor, BaseDamage, MoveSpeed, SprintMultiplier;
        public static ConfigEntry<float> Acceleration, JumpPower, AirControl;
        public static ConfigEntry<int> JumpCount;

        // primary
        public static ConfigEntry<float> PrimaryVoiceChance, PrimaryVoiceCooldown;

        // M1
        public static ConfigEntry<float> M1Hit1, M1Hit2, M1Hit3, M1Proc, M1Speed, M1MoveFraction, M1Reach, M1Shove;

        // M2 = C1 clay menagerie
        public static ConfigEntry<float> C1Cooldown, C1Lifetime, C1SpiderSpeed, C1BirdSpeed, C1SpiderSeek, C1HoldTime;
        public static ConfigEntry<int> C1PerVolley, C1Stock, C1MaxCharges;

        // Katsu
        public static ConfigEntry<float> KatsuDamage, KatsuRadius, KatsuProc, KatsuCooldown,
            KatsuRepeatFalloff, KatsuRepeatFloor, KatsuForce, KatsuRepeatProc;
        public static ConfigEntry<float> C1SpiderAirDrift;
        public static ConfigEntry<int> KatsuProcHits;

        // C2 / shift
        public static ConfigEntry<float> RideSpeed, RideSprint, RideClimb, RideDescend, RideCooldown, RideScale,
            ShotDamage, ShotCooldown, SnakeSeek, SnakeSpeed;
        public static ConfigEntry<int> ShotStock, SnakesPerDrop;

        // C3
        public static ConfigEntry<float> C3MinHeight, C3Radius, C3Damage, C3Cooldown, C3Gravity, C3Scale;

        // C4 / R
        public static ConfigEntry<float> C4Cooldown, C4Radius, C4CloudSeconds, C4Damage, C4BossCapFraction;

        // C0 / Z
        public static ConfigEntry<float> C0Radius, C0Damage, C0BossCapFraction, C0Delay;

        /// <summary>
        /// Must run before any code dereferences these fields. Binding an existing section and key
        /// again returns the existing entry, and the migration re-reads the stored schema on every
        /// call.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            Verbose = c.Bind("Debug", "Verbose log", false, "Extra log lines.");

            // Only the two wall-run entries carry an AcceptableValueRange, so BepInEx clamps just
            // these into range. Every other entry accepts any value of its type.
            WallSpeed = c.Bind("Wall Run", "Speed at base movement", 9f,
                new ConfigDescription("Wall-run speed (m/s) at base movement speed; scales with movement speed.",
                    new AcceptableValueRange<float>(2f, 25f)));
            // The range runs from -30 to 0, so the stored angle can only be level or point
            // downward.
            WallMinimumAngle = c.Bind("Wall Run", "Minimum travel angle", -12f,
                new ConfigDescription("Most downward diagonal (degrees) that keeps him on the wall " +
                    "(sideways and diagonal runs allowed; steeper downward input lets go).", new AcceptableValueRange<float>(-30f, 0f)));

            // A changed default reaches only new config files. Existing files keep their stored
            // values until the schema below is raised, and raising it resets every entry.
            BaseHealth = c.Bind("Body", "Base health", 110f, "Base max health (+30% per level like vanilla).");
            BaseArmor = c.Bind("Body", "Base armor", 0f, "Base armor.");
            BaseDamage = c.Bind("Body", "Base damage", 12f, "Base damage (+2.4/level).");
            MoveSpeed = c.Bind("Body", "Move speed", 7f, "Base move speed (m/s).");
            SprintMultiplier = c.Bind("Body", "Sprint multiplier", 1.45f, "Sprint speed multiplier.");
            Acceleration = c.Bind("Body", "Acceleration", 80f, "Ground acceleration.");
            JumpPower = c.Bind("Body", "Jump power", 16f, "Jump power.");
            JumpCount = c.Bind("Body", "Jump count", 2, "Jumps (2 = one air jump).");
            AirControl = c.Bind("Body", "Air control", 0.3f, "Air control (0-1).");

            PrimaryVoiceChance = c.Bind("Voice", "Primary voice chance per combo", 0.3f, "Chance that one combo string gets one grunt.");
            PrimaryVoiceCooldown = c.Bind("Voice", "Primary voice cooldown", 8f, "Seconds between primary grunts.");

            M1Hit1 = c.Bind("M1 Detonating Combo", "Hit 1 damage", 2.2f, "Palm strike (220%).");
            M1Hit2 = c.Bind("M1 Detonating Combo", "Hit 2 damage", 2.4f, "Kick (240%).");
            M1Hit3 = c.Bind("M1 Detonating Combo", "Hit 3 damage", 3.4f, "Finisher shove (340%), plants a C1 beetle on a grounded hit.");
            M1Proc = c.Bind("M1 Detonating Combo", "Proc coefficient", 1f, "Proc coefficient of every M1 hit.");
            M1Speed = c.Bind("M1 Detonating Combo", "Speed scale", 1f, "Multiplier on strike duration (lower = faster).");
            // Nothing bounds this in the file. ComboSlow.Hook clamps it to 0.05..1, so 0 acts as
            // 0.05 and 2 acts as 1. At the default 0.75 the hook adds 1/0.75 - 1, about 0.333, to
            // the move-speed reduction.
            M1MoveFraction = c.Bind("M1 Detonating Combo", "Move speed while attacking", 0.75f, "Fraction of move speed kept during a strike.");
            M1Reach = c.Bind("M1 Detonating Combo", "Reach", 3.2f, "Melee reach (m).");
            M1Shove = c.Bind("M1 Detonating Combo", "Finisher shove force", 3400f, "Knockback force of the finisher (light enemies stumble away).");

            // The three C1 count entries are ints, so their stored values must be whole numbers.
            C1PerVolley = c.Bind("M2 C1 Clay Menagerie", "Figures per volley", 4, "Clay figures per cast.");
            C1Stock = c.Bind("M2 C1 Clay Menagerie", "Stock", 2, "Volleys stored.");
            C1Cooldown = c.Bind("M2 C1 Clay Menagerie", "Recharge", 2.2f, "Seconds per volley.");
            C1Lifetime = c.Bind("M2 C1 Clay Menagerie", "Charge lifetime", 45f, "Seconds a placed clay charge stays armed.");
            C1MaxCharges = c.Bind("M2 C1 Clay Menagerie", "Max active charges", 100, "Oldest charge crumbles beyond this.");
            C1SpiderSpeed = c.Bind("M2 C1 Clay Menagerie", "Spider speed", 15f, "Spider ground speed (m/s).");
            C1SpiderSeek = c.Bind("M2 C1 Clay Menagerie", "Spider seek range", 22f, "Spiders pick targets within this range of their path.");
            // This entry is declared among the Katsu fields but bound under the C1 section; the
            // section string decides where it appears in the file.
            C1SpiderAirDrift = c.Bind("M2 C1 Clay Menagerie", "Spider air drift", 2.5f,
                "Horizontal speed (m/s) a falling spider steers toward an enemy it found (thrown mid-jump or from the " +
                "dragon: on top of its short forward toss), or drifts off a ledge; gravity does the rest.");
            C1BirdSpeed = c.Bind("M2 C1 Clay Menagerie", "Bird speed", 34f, "Bird flight speed (m/s).");
            C1HoldTime = c.Bind("M2 C1 Clay Menagerie", "Hold for birds (s)", 0.2f, "Holding M2 at least this long throws birds instead of spiders.");

            KatsuDamage = c.Bind("X Katsu", "Damage per charge", 3.2f, "Blast damage per C1 charge (320%).");
            KatsuRadius = c.Bind("X Katsu", "Blast radius", 6f, "Blast radius per charge (m).");
            // The key "Proc coefficient" is also used in the M1 section; the different section
            // strings keep the two entries apart.
            KatsuProc = c.Bind("X Katsu", "Proc coefficient", 1f, "Proc coefficient of a charge's first hits on a victim.");
            KatsuProcHits = c.Bind("X Katsu", "Procs per victim", 3, "Blasts per victim per Katsu at the full proc coefficient; later ones use the repeat proc floor.");
            KatsuRepeatProc = c.Bind("X Katsu", "Repeat proc floor", 0.1f, "Proc coefficient of a victim's later blasts in one Katsu (Katsu charges and C4 crushes/pulses).");
            KatsuRepeatFalloff = c.Bind("X Katsu", "Repeat falloff", 0.85f, "Each further blast on the same victim in one Katsu deals this x the previous.");
            KatsuRepeatFloor = c.Bind("X Katsu", "Repeat floor", 0.35f, "Repeat damage never drops below this fraction.");
            KatsuForce = c.Bind("X Katsu", "Force", 900f, "Blast force.");
            KatsuCooldown = c.Bind("X Katsu", "Cooldown", 1.5f, "Seconds.");

            // Renaming a section or key, such as this one, creates a fresh entry at its default.
            // The old line stays in the file unread.
            RideSpeed = c.Bind("Shift C2 Clay Dragon", "Cruise speed", 15f, "Forward flight speed (m/s).");
            RideSprint = c.Bind("Shift C2 Clay Dragon", "Sprint speed", 25f, "Bombing-pass speed while sprinting (m/s).");
            RideClimb = c.Bind("Shift C2 Clay Dragon", "Climb speed", 11f, "Wingbeat climb speed holding Jump (m/s).");
            RideDescend = c.Bind("Shift C2 Clay Dragon", "Descend speed", 11f, "Descent speed holding Sprint (m/s). Jump wins over Sprint.");
            RideCooldown = c.Bind("Shift C2 Clay Dragon", "Cooldown after dismount", 6f, "Seconds.");
            RideScale = c.Bind("Shift C2 Clay Dragon", "Dragon scale", 0.75f, "Storm dragon (22 m wingspan) scale.");
            ShotDamage = c.Bind("Shift C2 Clay Dragon", "Snake bite damage", 0.6f, "Mounted M1 clay snake bite when it latches on (60%); its real work is the armed charge.");
            // SnakesPerDrop and ShotStock are int entries, unlike the float speeds around them.
            SnakesPerDrop = c.Bind("Shift C2 Clay Dragon", "Snakes per drop", 2, "Clay snakes per mounted M1 press.");
            ShotStock = c.Bind("Shift C2 Clay Dragon", "Snake drops per volley", 4, "Mounted M1 presses before the tail needs to regrow.");
            ShotCooldown = c.Bind("Shift C2 Clay Dragon", "Snake regrow", 1.1f, "Seconds per drop.");
            SnakeSeek = c.Bind("Shift C2 Clay Dragon", "Snake seek range", 16f, "Snakes home on enemies (flyers included) within this range of their fall path (m).");
            SnakeSpeed = c.Bind("Shift C2 Clay Dragon", "Snake slither speed", 13f, "m/s on the ground.");

            C3MinHeight = c.Bind("C C3", "Minimum height", 15f, "Height above the ground under the dragon needed to drop C3 (m).");
            C3Radius = c.Bind("C C3", "Blast radius", 45f, "Damage radius (m); the visible blast front reaches it.");
            C3Damage = c.Bind("C C3", "Damage", 22f, "Coefficient (2200%).");
            C3Cooldown = c.Bind("C C3", "Cooldown", 36f, "Seconds.");
            C3Gravity = c.Bind("C C3", "Fall gravity", 24f, "m/s2.");
            C3Scale = c.Bind("C C3", "Doll size at impact", 1.5f, "Scale of Storm's 11 m doll at impact.");

            C4Cooldown = c.Bind("R C4 Karura", "Cooldown", 40f, "Seconds.");
            C4Radius = c.Bind("R C4 Karura", "Cloud radius", 24.4f, "m. Anything that passes through the cloud stays armed until Katsu or death.");
            C4CloudSeconds = c.Bind("R C4 Karura", "Cloud seconds", 9f, "How long the cloud lingers.");
            C4Damage = c.Bind("R C4 Karura", "Katsu damage", 6f, "Coefficient when Katsu crushes a marked enemy (600%).");
            C4BossCapFraction = c.Bind("R C4 Karura", "Boss cap", 0.12f, "Max fraction of a boss's max health per crush.");

            C0Radius = c.Bind("C0 Ultimate Art", "Radius", 90f, "m.");
            C0Damage = c.Bind("C0 Ultimate Art", "Damage", 40f, "Coefficient (4000%), enemies only.");
            C0BossCapFraction = c.Bind("C0 Ultimate Art", "Boss cap", 0.25f, "Max fraction of a boss's max health.");
            C0Delay = c.Bind("C0 Ultimate Art", "Silence before", 0.5f, "Seconds of silence before the blast.");

            // One-time config migration: schema decides what changed, never a value comparison.
            ConfigEntry<int> schema = c.Bind("Meta", "Config schema", 0, "Internal. Configs older than the current schema are reset to the current defaults once.");
            if (schema.Value == 6) // schema 6 only gets the C4 cooldown bump, no reset
            {
                // This check must run before the general one below. If it ran after, a schema 6
                // file would first be fully reset. Example: a stored cooldown of 40 becomes 55.
                float was = C4Cooldown.Value;
                C4Cooldown.Value = was + 15f;
                // Writing 7 here makes the later schema < 7 test false, so the bumped value
                // survives.
                schema.Value = 7;
                // Saving right away persists both the bump and the new schema, so the next launch
                // sees 7 and skips both blocks.
                c.Save();
                Plugin.Log?.LogInfo("DEIDARA_CONFIG schema 6 -> 7: C4 cooldown " + was + " -> " + C4Cooldown.Value);
            }
            // A file whose schema is above 7 falls through both checks untouched.
            const int schemaVersion = 7;
            // A brand new file binds schema at its default 0, so the first launch also lands here.
            // Its entries already hold their defaults, so the only visible effect is writing
            // schema 7. Files at schemas 0 to 5 lose every user edit.
            if (schema.Value < schemaVersion)
            {
                // every entry except the schema itself goes back to its default
                foreach (System.Collections.Generic.KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in c)
                    if (entry.Value != schema) entry.Value.BoxedValue = entry.Value.DefaultValue;
                // The loop skips schema by reference, so it is not reset to its default 0; it is
                // set here instead.
                schema.Value = schemaVersion;
                c.Save();
                // The ?. skips this log line when Plugin.Log is null.
                Plugin.Log?.LogInfo("DEIDARA_CONFIG reset to current defaults (schema " + schemaVersion + ")");
            }
        }
    }
}
