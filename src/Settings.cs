/*
 * Declares one static ConfigEntry field for each tunable of the mod and fills them all in a single
 * Bind call against a BepInEx ConfigFile. The entries are grouped into the Blast, Crater, Launch,
 * Summon, Visual and Performance sections. Three helpers decide how most entries are bound: the
 * float Server helper adds a min–max range and the IsAdminOnly attribute, the generic Server
 * helper adds only the attribute, and Client adds only a range. A few entries call file.Bind
 * directly, either for an int range or for a plain per-machine choice. Bind has to run before any
 * field is read, because every field is null until then.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Every run time setting.  The server values are bound and pushed to every client over Jotunn's
    /// synced configuration, so the whole party gets the same blast.
    /// </summary>
    public static class Settings
    {
        // Server wide and synced.

        public static ConfigEntry<float> BlastRadius;
        /// <summary>
        /// Read as a multiple of BlastRadius, per its description. For example, 1.5 against the
        /// default 200 m keeps a landing at least 300 m away. The default of 0 is also the bottom
        /// of its range, so out of the box there is no floor at all.
        /// </summary>
        public static ConfigEntry<float> MinSafeDistanceFactor;
        /// <summary>
        /// A range of 3 to 20 m. This is the distance from the player at which the rocket appears,
        /// not how far it flies.
        /// </summary>
        public static ConfigEntry<float> SpawnDistance;
        /// <summary>
        /// PadHold and FlightTime add up to the whole wait from the rocket standing on the pad to
        /// impact. At the defaults that is 3 s + 14 s = 17 s, and at their maxima it is 10 s + 30 s
        /// = 40 s.
        /// </summary>
        public static ConfigEntry<float> PadHold;
        public static ConfigEntry<float> FlightTime;
        /// <summary>
        /// Together with ArcTallness this sets the top of the arc. ApexHeight is only a ceiling
        /// measured above the higher of the two end points, not a fixed height.
        /// </summary>
        public static ConfigEntry<float> ApexHeight;
        /// <summary>
        /// The default of 0 is the bottom of the range, so a launch costs no eitr until an admin
        /// raises it. The most it can cost is 500.
        /// </summary>
        public static ConfigEntry<float> EitrCost;
        /// <summary>
        /// Per its description, the top of the arc is ArcTallness times the distance flown, capped
        /// at ApexHeight. At 1.75 and 250 m, any flight longer than about 143 m (250 / 1.75)
        /// reaches the cap. A 100 m shot peaks at 175 m.
        /// </summary>
        public static ConfigEntry<float> ArcTallness;
        /// <summary>
        /// Limited to 0.15–1. The floor keeps the start from being infinitely slow, and 1 is the
        /// leap-off end.
        /// </summary>
        public static ConfigEntry<float> LiftOffSoftness;
        /// <summary>
        /// A share between 0 and 1: 0 means no flame over the top of the arc, and 1 means the
        /// engine never cuts out.
        /// </summary>
        public static ConfigEntry<float> FlameOverTheTop;
        /// <summary>
        /// At the default 30 m/s, the wave of a default 200 m blast takes 200 / 30 ≈ 6.7 s to reach
        /// its edge. At the 10 m/s floor it takes 20 s, and at 120 m/s under 2 s.
        /// </summary>
        public static ConfigEntry<float> ShockSpeed;
        /// <summary>
        /// Damage falls to nothing at the blast radius, per its description. Its range starts at 0,
        /// which turns object damage off completely.
        /// </summary>
        public static ConfigEntry<float> ObjectDamage;
        /// <summary>
        /// Shares the 0 to 1,000,000 range of ObjectDamage, but the two are bound separately, so
        /// creatures and objects can be tuned apart.
        /// </summary>
        public static ConfigEntry<float> CreatureDamage;
        /// <summary>
        /// The default of 60 is also the top of the range, so this setting can only make craters
        /// shallower than out of the box. 0 means no crater.
        /// </summary>
        public static ConfigEntry<float> CraterDepth;
        /// <summary>
        /// A share of BlastRadius. At the extremes, 0.8 of a 600 m blast gives a 480 m crater
        /// radius, and a rim a third further out reaches 640 m, beyond the blast radius itself.
        /// 0.05 of a 10 m blast gives a 0.5 m crater.
        /// </summary>
        public static ConfigEntry<float> CraterRadiusFactor;
        /// <summary>
        /// Used only when FarLoading does not apply. Its range of 1–2 means the rocket can never
        /// land beyond twice the distance that is always loaded.
        /// </summary>
        public static ConfigEntry<float> ReachFactor;
        /// <summary>
        /// Applies only when the target area can be loaded (see FarLoading). A value below
        /// BlastRadius puts every possible landing within blast reach of the shooter.
        /// </summary>
        public static ConfigEntry<float> MaxRange;
        /// <summary>
        /// A count of logs, but bound through the float Server helper, so it is stored as a float
        /// between 0 and 400.
        /// </summary>
        public static ConfigEntry<float> FallenTrees;
        /// <summary>
        /// A depth of water in metres, from 0 to 60. Its description uses 0.5 as the value that
        /// limits digging to dry ground and shallows.
        /// </summary>
        public static ConfigEntry<float> CraterUnderWater;
        /// <summary>
        /// The enum settings from here to ScorchPaint go through the generic Server helper. They
        /// carry no acceptable-value range, so only the enum's own members limit what the file may
        /// hold.
        /// </summary>
        public static ConfigEntry<StructureDamageMode> StructureDamage;
        public static ConfigEntry<SparedPlacesMode> SparedPlaces;
        public static ConfigEntry<PlayerDamageMode> PlayerDamage;
        public static ConfigEntry<HurtPlayersMode> HurtOtherPlayers;
        public static ConfigEntry<DropsMode> Drops;
        public static ConfigEntry<ScorchMode> ScorchPaint;
        /// <summary>
        /// Only matters together with StructureDamage, per its description: tamed animals count as
        /// buildings for the ward test.
        /// </summary>
        public static ConfigEntry<bool> SpareTamed;
        /// <summary>
        /// Switches where MaxRange or ReachFactor bounds a launch. When it is on (and the game is
        /// single player or hosted), MaxRange applies. Otherwise ReachFactor and the loaded area
        /// apply.
        /// </summary>
        public static ConfigEntry<bool> FarLoading;

        // The summon.
        public static ConfigEntry<bool> SummonEnabled;
        /// <summary>
        /// The Enabled switches are stored under keys that differ from these field names: Enabled,
        /// BigTroll, Submarine and Titan in the Summon section.
        /// </summary>
        public static ConfigEntry<bool> BigEnabled;
        public static ConfigEntry<bool> SubEnabled;
        public static ConfigEntry<bool> TitanEnabled;
        public static ConfigEntry<bool> TitanOpens;
        /// <summary>
        /// Stored under the key CooldownMinutes, so the value is in minutes. 0 turns the wait off,
        /// and 1440 is a full day.
        /// </summary>
        public static ConfigEntry<float> SummonCooldown;
        /// <summary>
        /// Stored under TitanWaitMinutes, with a range of 0.5 to 30 minutes, so the Titan always
        /// waits at least 30 s.
        /// </summary>
        public static ConfigEntry<float> TitanWait;
        /// <summary>
        /// Capped at 2900 m, just short of the 3000 m that its description names as the height
        /// where the ground is hidden.
        /// </summary>
        public static ConfigEntry<float> TitanOrbitHeight;
        public static ConfigEntry<float> TitanGunRadius;
        /// <summary>
        /// At the default 0.25 s, four small trolls leave each second. The default TitanGunMost of
        /// 20 is reached after 5 s of holding if none land before then.
        /// </summary>
        public static ConfigEntry<float> TitanGunInterval;
        public static ConfigEntry<float> TitanBeamRadius;
        /// <summary>
        /// An int with its own 1–40 range. It is bound straight with file.Bind because the Server
        /// helpers only offer a float range.
        /// </summary>
        public static ConfigEntry<int> TitanGunMost;
        /// <summary>
        /// Declared among the summon fields, but its key is written to the Launch section of the
        /// file.
        /// </summary>
        public static ConfigEntry<int> TitanTrollsAtOnce;

        // What belongs to the game on this machine.
        public static ConfigEntry<RocketStyle> RocketLook;
        /// <summary>
        /// A file name without its extension. It is only used when RocketLook is set to Blueprint.
        /// </summary>
        public static ConfigEntry<string> RocketBlueprint;
        /// <summary>
        /// Stored under the key TrollCam in the Visual section, not under the field's name.
        /// </summary>
        public static ConfigEntry<TrollCamSide> TrollCamWindow;
        /// <summary>
        /// A share of screen height. On a 1080-pixel-tall screen, the default 0.26 gives a window
        /// about 281 pixels high.
        /// </summary>
        public static ConfigEntry<float> TrollCamSize;
        public static ConfigEntry<float> TrollCamDistance;
        public static ConfigEntry<float> TrollCamSplitGrow;
        /// <summary>
        /// Like RocketLook, this enum is bound with a plain ConfigDescription, with no range and no
        /// admin attribute, so each machine keeps its own choice.
        /// </summary>
        public static ConfigEntry<TitanView> TitanCamera;
        /// <summary>
        /// The two key bindings default to C and N. They are per-machine like the other directly
        /// bound Visual entries.
        /// </summary>
        public static ConfigEntry<KeyCode> TitanCameraKey;
        public static ConfigEntry<KeyCode> TitanModeKey;
        public static ConfigEntry<bool> TitanSideShot;
        public static ConfigEntry<bool> TitanCinematic;
        public static ConfigEntry<bool> TitanRideToGround;
        /// <summary>
        /// A share of the game's own fog: 0 means none and 1 means the game's fog unchanged.
        /// </summary>
        public static ConfigEntry<float> TitanFog;
        public static ConfigEntry<float> TitanCamDistance;
        /// <summary>
        /// The default of 990 degrees a second is 2.75 turns a second. 0 stops the hands.
        /// </summary>
        public static ConfigEntry<float> TitanHandSpin;
        public static ConfigEntry<float> TitanSideShotDistance;
        /// <summary>
        /// Per its description, the beam's shots outlast the beam by 10 s, so the default of 8 s
        /// gives 18 s of shots. Only values from 6.4 s up add the two extra shots.
        /// </summary>
        public static ConfigEntry<float> TitanBeamSeconds;
        /// <summary>
        /// A multiplier on the beam's extra effects: 0 leaves the plain dome and 2 doubles them.
        /// </summary>
        public static ConfigEntry<float> TitanBeamEffects;
        /// <summary>
        /// The phrases are strings bound through the generic Server helper. They carry the admin
        /// attribute but no constraint, so any text, including an empty string, is accepted.
        /// </summary>
        public static ConfigEntry<string> SummonPhrase;
        public static ConfigEntry<string> BigPhrase;
        public static ConfigEntry<string> SubPhrase;
        public static ConfigEntry<string> TitanPhrase;
        public static ConfigEntry<float> SubCamDistance;
        public static ConfigEntry<float> SubSize;
        /// <summary>
        /// Measured in metres of a troll at real size, so it scales with SubSize. At SubSize 3.5, a
        /// value of 1 gives a 3.5 m neck.
        /// </summary>
        public static ConfigEntry<float> SubNeck;
        /// <summary>
        /// For the Troll and Blueprint styles, this scales against 6 as real size. The range of
        /// 2–20 runs from one third of real size to about 3.3 times it.
        /// </summary>
        public static ConfigEntry<float> RocketLength;
        public static ConfigEntry<float> PlumeScale;
        public static ConfigEntry<float> CameraShake;
        public static ConfigEntry<float> FlashStrength;
        public static ConfigEntry<float> TrailSeconds;
        /// <summary>
        /// At 60 frames a second, a frame lasts about 16.7 ms. The default of 4 ms is roughly a
        /// quarter of that, and the 16 ms ceiling is nearly the whole frame.
        /// </summary>
        public static ConfigEntry<float> BlastBudgetMs;
        /// <summary>
        /// 0 is allowed, which leaves every destroyed thing with no break effect or sound of its
        /// own.
        /// </summary>
        public static ConfigEntry<float> BlastEffectsPerSecond;
        /// <summary>
        /// A multiple of BlastRadius that only changes the picture. At the defaults, 2.5 × 200 m
        /// gives an explosion that looks 500 m in size while destruction still stops at 200 m.
        /// </summary>
        public static ConfigEntry<float> ExplosionSize;
        /// <summary>
        /// Multiplies on top of ExplosionSize for height only, so 1.25 makes the fireball a quarter
        /// taller than it is wide.
        /// </summary>
        public static ConfigEntry<float> ExplosionHeight;
        /// <summary>
        /// Stored under the key KeepBlastSiteSeconds. 0 releases the site as soon as the blast is
        /// over, and 900 keeps it for 15 minutes.
        /// </summary>
        public static ConfigEntry<float> KeepBlastSite;

        /// <summary>
        /// These fields are declared apart from their groups, but they are bound in the Launch and
        /// Visual sections like the rest.
        /// </summary>
        public static ConfigEntry<float> SubRange;
        /// <summary>
        /// A range of 5 to 20 s. Its description ties the floor of 5 s to the time one troll needs
        /// before lift-off.
        /// </summary>
        public static ConfigEntry<float> SubLaunchGap;
        /// <summary>
        /// An int from 1 to 4, bound directly with the admin attribute because the Server helpers
        /// have no int range.
        /// </summary>
        public static ConfigEntry<int> SubTrollsAtOnce;
        /// <summary>
        /// A range of 10 to 180 s. It is separate from TrailSeconds, which covers the single
        /// rocket's trail.
        /// </summary>
        public static ConfigEntry<float> StackTrailSeconds;
        /// <summary>
        /// A plain per-machine bool, bound with no attribute, so each player decides whether they
        /// see the cloud.
        /// </summary>
        public static ConfigEntry<bool> MushroomCloud;
        /// <summary>
        /// A range of 20 to 180 s. Its description says the thinning happens only over the last
        /// part of this time.
        /// </summary>
        public static ConfigEntry<float> CloudSeconds;
        /// <summary>
        /// A file name without its extension, like RocketBlueprint. Its description names a plain
        /// wall as what is shown without the file.
        /// </summary>
        public static ConfigEntry<string> ShieldBlueprint;
        /// <summary>
        /// Limited to −180 to 180 degrees, which covers one full turn. Its description names 180 as
        /// the value for flipping a build that comes up back to front.
        /// </summary>
        public static ConfigEntry<float> ShieldTurn;

        /// <summary>
        /// Each file.Bind reads the key's saved value from the file if it is there, or uses the
        /// default given here otherwise. Keys are matched by section and key string, so renaming a
        /// field is harmless, but changing a key or section string leaves the old saved value
        /// behind and starts again from the default.
        /// </summary>
        public static void Bind(ConfigFile file)
        {
            // Much of the rest is read against this value: MinSafeDistanceFactor,
            // CraterRadiusFactor and ExplosionSize are all multiples of it. At the default 200 m
            // with the default factors, the crater radius is 120 m and the explosion looks 500 m
            // in size.
            BlastRadius = Server(file, "Blast", "BlastRadius", 200f, 10f, 600f,
                "Radius of the blast in metres: how far from where the rocket lands things are destroyed, "
                + "the shooter included. Everything standing on the crater and its rim is gone; around "
                + "that, trees fall and buildings break out to this distance. Up to 200 m all of it is "
                + "loaded and seen being destroyed. Of a wider blast the part beyond 200 m is wiped from "
                + "the world's records, so that it is bare when you get there (single player and the "
                + "host only). Where the target area cannot be loaded for the blast (see FarLoading), a "
                + "launch uses the largest radius that fits inside what the game has loaded, about 64 m.");
            ShockSpeed = Server(file, "Blast", "ShockSpeed", 30f, 10f, 120f,
                "How fast the shockwave travels outward, in metres per second. The bang, the camera "
                + "jolt and the destruction reach a place when the wave does. Higher = a shorter wait "
                + "after the flash.");
            ObjectDamage = Server(file, "Blast", "ObjectDamage", 50000f, 0f, 1000000f,
                "Damage to trees, rocks and buildings at the edge of the fireball, falling to nothing "
                + "at the blast radius. At 50000 nearly everything within 85 % of the radius is "
                + "destroyed. 0 = the blast breaks no objects.");
            CreatureDamage = Server(file, "Blast", "CreatureDamage", 50000f, 0f, 1000000f,
                "Damage to creatures and players in the fireball, falling to nothing at the blast "
                + "radius. Creatures take it whatever they resist or are immune to; for a player, "
                + "armour and resistances count. At 50000 every creature of the game dies in the "
                + "fireball, bosses included, and a troll of the Deep North dies within about 85 m of "
                + "a 100 m blast.");
            StructureDamage = Server(file, "Blast", "StructureDamage", StructureDamageMode.OutsideWards,
                "What the blast does to buildings. None = nothing built is touched. WorldOnly = ruins "
                + "and camps only. OutsideWards = everything except what stands inside an active ward. "
                + "Everything = wards do not help.");
            SparedPlaces = Server(file, "Blast", "SparedPlaces", SparedPlacesMode.Unique,
                "Which places of the world the blast leaves standing. Unique = only what a world has "
                + "one of: the start temple and the traders' camps. Boss altars, dungeon entrances and "
                + "rune stones are destroyed like everything else, and a place whose middle lies on the "
                + "crater or its rim is removed from the world for good. Special = boss altars, "
                + "vegvisirs, rune stones and dungeon entrances are left alone too, and wards, portals "
                + "and beds are kept wherever they stand.");
            SpareTamed = Server(file, "Blast", "SpareTamed", true,
                "Tamed animals are treated like buildings: with StructureDamage at OutsideWards they "
                + "are safe inside a ward.");
            PlayerDamage = Server(file, "Blast", "PlayerDamage", PlayerDamageMode.Full,
                "What the blast does to a player caught in it. Full = it can kill. NeverKill = it stops "
                + "at 1 health. None = a shove only.");
            HurtOtherPlayers = Server(file, "Blast", "HurtOtherPlayers", HurtPlayersMode.PvpOnly,
                "Whether your blast hurts other players. Always, PvpOnly (only players who have PvP "
                + "switched on), or Never. The shooter is always subject to PlayerDamage.");
            FallenTrees = Server(file, "Blast", "FallenTrees", 200f, 0f, 400f,
                "The most trees one blast leaves lying as logs, the outermost first. The trees beyond "
                + "that number burn away, and leave their wood by the Drops setting. Every log is a "
                + "moving object that stays in the world: hundreds more of them slow the game down.");
            Drops = Server(file, "Blast", "Drops", DropsMode.Sparse,
                "What destroyed things leave behind. None = nothing. Sparse = about one in four leaves "
                + "its resources. Vanilla = every one does. What breaks drops where it stood. What is "
                + "removed whole (everything standing on the crater and its rim, and the trees beyond "
                + "FallenTrees) leaves its wood, stone and materials as full stacks in a ring around "
                + "the crater, 400 stacks at most.");

            // The default of 60 sits at the top of the 0–60 range, so an admin can only lessen it.
            CraterDepth = Server(file, "Crater", "CraterDepth", 60f, 0f, 60f,
                "The deepest one blast digs, in metres. 0 = no crater. A crater is never deeper than "
                + "half its own radius, and never more than 60 m below the natural ground. Ground below "
                + "sea level fills with water. Craters are permanent.");
            CraterRadiusFactor = Server(file, "Crater", "CraterRadiusFactor", 0.6f, 0.05f, 0.8f,
                "Radius of the crater as a share of BlastRadius: 0.6 of a 200 m blast is a crater 240 m "
                + "across. Its raised rim reaches a third further out, and everything standing on the "
                + "crater or its rim is removed.");
            CraterUnderWater = Server(file, "Crater", "CraterUnderWater", 10f, 0f, 60f,
                "How deep under water ground can lie and still be dug, in metres. A swamp, a river or a "
                + "shallow shore gets its crater (it fills with water: a deep round lake with its rim "
                + "standing out of the water). A blast whose ground zero lies under more water than "
                + "this digs no crater, and the sea bed beyond this depth is left as it is. 0.5 = "
                + "dry ground and the shallows only.");
            ScorchPaint = Server(file, "Crater", "ScorchPaint", ScorchMode.DirtAndBurnt,
                "The ground in and around the crater. Off = left as it is. Dirt = bare dirt. "
                + "DirtAndBurnt = bare dirt with burnt patches around it.");

            MinSafeDistanceFactor = Server(file, "Launch", "MinSafeDistanceFactor", 0f, 0f, 4f,
                "The closest the rocket may land to the shooter, as a multiple of BlastRadius. "
                + "0 = anywhere, also at your own feet: the blast does not spare whoever fired it. "
                + "1.5 keeps the shooter out of the blast and at the edge of its push.");
            FarLoading = Server(file, "Launch", "FarLoading", true,
                "Load the target area for the blast when it lies beyond what the game keeps loaded "
                + "around you. It works in single player and for the host of a game. Off, or for a "
                + "player who joined somebody else's game: the rocket only lands inside the loaded "
                + "area and the blast is held to the size that fits there.");
            SubRange = Server(file, "Launch", "SubRange", 1800f, 300f, 3000f,
                "The furthest the troll submarine fires, in metres. A spot picked further off on the "
                + "map is pulled in to this. Beyond 600 m its trolls fly higher and longer: 400 m high "
                + "and 24 s at 1800 m.");
            SubLaunchGap = Server(file, "Launch", "SubLaunchGap", 8f, 5f, 20f,
                "Seconds between two trolls fired from the troll submarine, one after another. Never "
                + "less than one troll stands in his butt before he lifts off (about 7 s): two cannot "
                + "stand in one hatch.");
            // Bound directly to get an int range of 1–4 while keeping the same admin attribute
            // that the float Server helper adds.
            SubTrollsAtOnce = file.Bind("Launch", "SubTrollsAtOnce", 1,
                new ConfigDescription(
                    "How many trolls the troll submarine may have lined up or in the air at once "
                    + "(1 to 4). 1 = one at a time: the next spot can be picked once he has landed, and "
                    + "the troll cam shows his face beside a view from behind him. 2 to 4 = spots "
                    + "picked one after another are fired one after another, and the troll cam shows a "
                    + "face for each.",
                    new AcceptableValueRange<int>(1, 4),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MaxRange = Server(file, "Launch", "MaxRange", 400f, 100f, 1200f,
                "The furthest the rocket may land from the shooter, in metres, when the target area can "
                + "be loaded for the blast (see FarLoading). Closer than BlastRadius the blast takes "
                + "whoever fired it. Fog hides a far blast: about 40 % of it shows through at 300 m on "
                + "a clear day, 12 % at 700 m, next to nothing at night or in rain.");
            ReachFactor = Server(file, "Launch", "ReachFactor", 1.5f, 1f, 2f,
                "Only where FarLoading does not apply: how far the rocket may land, as a multiple of "
                + "the distance that is always loaded around you. 1 = never further than that. 1.5 = "
                + "up to half as far again when the world is loaded that far in the direction you aim; "
                + "where it is not, the target is pulled in.");
            SpawnDistance = Server(file, "Launch", "SpawnDistance", 10f, 3f, 20f,
                "How far from the player the rocket appears, in metres.");
            PadHold = Server(file, "Launch", "PadHold", 3f, 0.5f, 10f,
                "Seconds the rocket stands on the ground with its engine lighting before it lifts off.");
            FlightTime = Server(file, "Launch", "FlightTime", 14f, 3f, 30f,
                "Seconds from lift-off to impact.");
            ApexHeight = Server(file, "Launch", "ApexHeight", 250f, 20f, 400f,
                "The tallest the arc may be, in metres above the higher of the launch point and the "
                + "target.");
            ArcTallness = Server(file, "Launch", "ArcTallness", 1.75f, 0.5f, 3f,
                "How tall the arc is for its length: the top is this many times the distance the "
                + "rocket covers, but never above ApexHeight.");
            LiftOffSoftness = Server(file, "Launch", "LiftOffSoftness", 0.35f, 0.15f, 1f,
                "How the rocket leaves the ground. Low = heavy, a slow start that builds. 1 = it "
                + "leaps off.");
            FlameOverTheTop = Server(file, "Launch", "FlameOverTheTop", 0.35f, 0f, 1f,
                "The flame between the engine cutting out on the way up and relighting on the way "
                + "down. 0 = out, 1 = the engine never cuts.");
            EitrCost = Server(file, "Launch", "EitrCost", 0f, 0f, 500f,
                "Eitr used by one launch. 0 while the mod is being tested.");

            // Stored under the key Enabled in the Summon section. The other switches in this group
            // also use short keys rather than their field names.
            SummonEnabled = Server(file, "Summon", "Enabled", true,
                "Whether shouting the phrase brings the Rocket Staff. Off: the staff only comes from its "
                + "recipe, or from wmd_give.");
            SummonPhrase = Server(file, "Summon", "Phrase", "Forgive me Allfather for I have sinned",
                "The words to shout (in the chat: /s and the words). Only letters and digits count: "
                + "capitals, spaces and punctuation do not matter. A troll flies in, lands in front of "
                + "you and leaves the staff standing there. Nobody who already carries a Rocket Staff "
                + "is answered: drop it first. A staff dropped in the Ocean is gone for good.");
            SummonCooldown = Server(file, "Summon", "CooldownMinutes", 1f, 0f, 1440f,
                "Minutes a character waits after one delivery before the next. 0 = no wait.");
            BigEnabled = Server(file, "Summon", "BigTroll", true,
                "Whether the second phrase brings the big troll's staff: a troll three times the size, "
                + "who flies three times as high and whose blast is three times BlastRadius (600 m by "
                + "default, with a crater 720 m across). Off: the phrase does nothing here.");
            BigPhrase = Server(file, "Summon", "BigPhrase",
                "Forgive me Allfather for what I am about to do|Forgive me Allfather for what I'm about to do",
                "The words to shout for the big troll's staff (in the chat: /s and the words). Several "
                + "ways of writing them may be given with a | between them: only letters and digits "
                + "count, so \"I am\" and \"I'm\" are not the same. A big troll flies in and leaves the "
                + "Big Rocket Staff; firing it raises a blast shield in front of you: stay behind it.");

            SubEnabled = Server(file, "Summon", "Submarine", true,
                "Whether the third phrase, shouted by deep water, brings the troll submarine: a giant "
                + "troll lying in the sea. Climb in at his back (use key), drive him with the move "
                + "keys, hold the right mouse button for the map and click on it to fire the stack of "
                + "four out of his butt. Whoever is in him is safe from the blast.");
            SubPhrase = Server(file, "Summon", "SubPhrase", "Curse you Allfather",
                "The words to shout for the troll submarine (in the chat: /s and the words), near water "
                + "at least 9 m deep. Only letters and digits count.");
            TitanEnabled = Server(file, "Summon", "Titan", true,
                "Whether the fourth phrase brings the Troll Titan: a troll five times the size who lands "
                + "in front of you and stares. Use him to open his belly: walk up the stair, climb the "
                + "spiral stair to the room behind his eyes and sit down.");
            TitanPhrase = Server(file, "Summon", "TitanPhrase", "Allfather take me to Valhalla",
                "The words to shout for the Troll Titan (in the chat: /s and the words), on open "
                + "ground. Only letters and digits count.");
            TitanWait = Server(file, "Summon", "TitanWaitMinutes", 3f, 0.5f, 30f,
                "How long the Troll Titan waits for you, in minutes, while nobody is inside him. Then "
                + "he closes up and flies off.");
            TitanOpens = Server(file, "Summon", "TitanOpensHimself", true,
                "Whether the Troll Titan opens his belly and lets his stair down by himself after he "
                + "lands and roars. Off: the use key at his shins opens him. Once you close him, only "
                + "the use key opens him again.");
            TitanOrbitHeight = Server(file, "Summon", "TitanOrbitHeight", 400f, 300f, 2900f,
                "How high the Troll Titan flies in orbit, in metres over the sea. Above 3000 m the game "
                + "hides the ground, so it stops short of that.");
            // Written to the Launch section, with an int range of 1–8 and the admin attribute. Its
            // default of 3 lies inside that range.
            TitanTrollsAtOnce = file.Bind("Launch", "TitanTrollsAtOnce", 3,
                new ConfigDescription(
                    "How many trolls the Troll Titan fires by the map in one burst, as fast as you click "
                    + "their spots. When that many are out, the next waits until every one of them has "
                    + "exploded.",
                    new AcceptableValueRange<int>(1, 8),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            TitanGunRadius = Server(file, "Launch", "TitanGunRadius", 20f, 10f, 60f,
                "The blast radius of each small troll the Troll Titan's troll gun fires, in metres. "
                + "Each digs a small crater.");
            // Written to the Launch section with an int range of 1–40. Together with
            // TitanGunInterval it sets how long a held attack can keep firing before this cap is
            // reached.
            TitanGunMost = file.Bind("Launch", "TitanGunMost", 20,
                new ConfigDescription(
                    "How many of the troll gun's small trolls may be in the air at once.",
                    new AcceptableValueRange<int>(1, 40),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            TitanGunInterval = Server(file, "Launch", "TitanGunInterval", 0.25f, 0.1f, 2f,
                "Seconds between two small trolls of the troll gun while the attack button is held.");
            TitanBeamRadius = Server(file, "Launch", "TitanBeamRadius", 200f, 50f, 300f,
                "The blast radius of the Troll Titan's beam, in metres. It leaves a deep pit with a ring "
                + "of broken, tilted plates.");
            // Stored under the key RocketStyle. It is bound with no attribute and no range, so
            // each machine picks its own look.
            RocketLook = file.Bind("Visual", "RocketStyle", RocketStyle.Troll,
                new ConfigDescription("What the rocket looks like on your screen. Troll = a troll, arms "
                    + "and head up, riding a green and orange flame. Classic = the built-in rocket. "
                    + "Blueprint = your own build, from the blueprint file named in RocketBlueprint."));
            // A per-machine string with no constraint. Its description names wmd_rocket, the
            // default, as the name to save the build under.
            RocketBlueprint = file.Bind("Visual", "RocketBlueprint", "wmd_rocket",
                new ConfigDescription("Name of the blueprint file for the Blueprint rocket style, "
                    + "without the ending. Save your build with Infinity Hammer: select it, then type "
                    + "hammer_save wmd_rocket in the console. Build it standing up; the mod adds the "
                    + "engine underneath."));
            RocketLength = Client(file, "Visual", "RocketLength", 6f, 2f, 20f,
                "Length of the built-in rocket in metres. For the Troll and Blueprint styles, 6 means "
                + "the troll or your build at its real size, 12 twice that.");
            PlumeScale = Client(file, "Visual", "PlumeScale", 1f, 0.2f, 4f,
                "Size of the booster flame.");
            TrailSeconds = Client(file, "Visual", "TrailSeconds", 16f, 3f, 30f,
                "How long the smoke trail hangs in the sky, in seconds.");
            StackTrailSeconds = Client(file, "Visual", "StackTrailSeconds", 60f, 10f, 180f,
                "How long the smoke trails of the stack of four hang in the sky, in seconds. They thin "
                + "out slowly over that time. Read when the stack lifts off.");
            ExplosionSize = Client(file, "Visual", "ExplosionSize", 2.5f, 0.5f, 4f,
                "How big the explosion looks: fireball, smoke, glow, as a multiple of BlastRadius. It "
                + "changes the picture only: what is destroyed is BlastRadius. When you stand close, it "
                + "is held back so that the fire ends in front of you.");
            ExplosionHeight = Client(file, "Visual", "ExplosionHeight", 1.25f, 0.5f, 3f,
                "How high the fireball and its smoke rise, on top of ExplosionSize. 1 = in proportion, "
                + "1.25 = a quarter higher.");
            // Stored under the key TrollCam, bound per machine with no attribute. Its description
            // limits the window to the Troll rocket style.
            TrollCamWindow = file.Bind("Visual", "TrollCam", TrollCamSide.Left,
                new ConfigDescription("A small window with a view of the troll's face while your own "
                    + "rocket flies. Left or Right = the side of the screen it slides in from; Off = no "
                    + "window. It goes to static when he lands. Only with the Troll rocket style. While "
                    + "it shows, the world is drawn a second time, small: it costs some frame rate."));
            TrollCamSize = Client(file, "Visual", "TrollCamSize", 0.26f, 0.15f, 0.5f,
                "Height of the troll cam's window as a share of the screen's height.");
            TrollCamDistance = Client(file, "Visual", "TrollCamDistance", 4.5f, 2f, 15f,
                "How far in front of the troll's face the troll cam sits, in metres. Lower = closer to "
                + "his face. It can be changed while he flies. The big troll's is further off and a "
                + "little to his side.");
            SubSize = Client(file, "Visual", "SubSize", 3.5f, 2f, 6f,
                "How big the troll submarine is, in times a troll's size (3.5 = a troll 37 m long). Read "
                + "when he is cursed up.");
            SubNeck = Client(file, "Visual", "SubNeck", 1f, 0f, 3f,
                "How long the troll submarine's neck is: his head stands up on it out of the water, "
                + "looking ahead. In metres of a troll of his real size (1 = 3.5 m at SubSize 3.5); 0 = "
                + "his head upright on his shoulders. Read when he is cursed up.");
            // Only the starting view. TitanCameraKey switches it while in orbit, per its
            // description.
            TitanCamera = file.Bind("Visual", "TitanCamera", TitanView.Behind,
                new ConfigDescription("The camera the Troll Titan starts his orbit with: Behind = behind "
                    + "and above him, Eyes = through his eyes. TitanCameraKey switches between them."));
            TitanCameraKey = file.Bind("Visual", "TitanCameraKey", KeyCode.C,
                new ConfigDescription("In orbit in the Troll Titan: switches the camera between behind "
                    + "him and his eyes."));
            TitanModeKey = file.Bind("Visual", "TitanModeKey", KeyCode.N,
                new ConfigDescription("In orbit in the Troll Titan: switches what he fires. The map "
                    + "(hold the right mouse button, click a spot: one troll), the troll gun (hold the "
                    + "attack button: small trolls onto the ground under him) and the beam (a camera "
                    + "straight down; the attack button)."));
            // The bools here are bound without an attribute, so each player chooses their own
            // cinematic options.
            TitanSideShot = file.Bind("Visual", "TitanSideShot", true,
                new ConfigDescription("Whether a window shows the whole Troll Titan from the side while "
                    + "he blasts off."));
            TitanSideShotDistance = Client(file, "Visual", "TitanSideShotDistance", 150f, 60f, 400f,
                "How far from the Troll Titan the side shot's camera rides with him while he blasts off, "
                + "in metres. It rises with him, clear of the trees. Read when he lifts off.");
            TitanHandSpin = Client(file, "Visual", "TitanHandSpin", 990f, 0f, 3600f,
                "How fast the Troll Titan's hands spin while he hovers in orbit, in degrees a second. "
                + "It can be changed while he flies.");
            TitanCinematic = file.Bind("Visual", "TitanCinematic", true,
                new ConfigDescription("Whether the Troll Titan's beam takes over the whole screen with "
                    + "its shots (Escape skips them)."));
            // Defaults to false, so the ride stops at the top of the stair unless a player turns
            // this on.
            TitanRideToGround = file.Bind("Visual", "TitanRideToGround", false,
                new ConfigDescription("After the Troll Titan lands you ride down his spiral by yourself "
                    + "and stop at the top of his stair. On: the ride goes on down his stair to the "
                    + "ground."));
            TitanBeamSeconds = Client(file, "Visual", "TitanBeamSeconds", 8f, 4f, 15f,
                "How long the Troll Titan's beam shines, in seconds. The explosion where it hits grows "
                + "for as long, and the beam's shots last 10 s more than this. From 6.4 s on there are "
                + "two more shots while it grows.");
            TitanBeamEffects = Client(file, "Visual", "TitanBeamEffects", 1f, 0f, 2f,
                "How much plays over the explosion of the Troll Titan's beam: the blue corona round its "
                + "white dome, the lightning crawling over it and out over the ground, the waves of "
                + "light running down it and the sparks flying off it. 1 = as made, 0 = the plain dome, "
                + "2 = twice as much. It can be changed while the beam shines.");
            TitanFog = Client(file, "Visual", "TitanFog", 0.15f, 0f, 1f,
                "How thick the fog is while you are in orbit in the Troll Titan, as a share of the "
                + "game's own (1 = the game's).");
            TitanCamDistance = Client(file, "Visual", "TitanCamDistance", 120f, 40f, 400f,
                "How far behind the Troll Titan the camera is in orbit, in metres. The mouse wheel moves "
                + "it.");
            SubCamDistance = Client(file, "Visual", "SubCamDistance", 48f, 6f, 200f,
                "How far behind the troll submarine the camera sits while you drive him, in metres. The "
                + "mouse wheel zooms it while you drive; moving this setting puts it here again.");
            TrollCamSplitGrow = Client(file, "Visual", "TrollCamSplitGrow", 1.2f, 1f, 2f,
                "When the stack of four comes apart, the troll cam grows this many times its size (1.2 = "
                + "a fifth bigger, 1 = not at all) and shows two pictures: the top troll's face, and a "
                + "wide shot of the four arcs. It can be changed while they fly.");
            ShieldBlueprint = file.Bind("Visual", "ShieldBlueprint", "wmd_shield",
                new ConfigDescription("Name of the blueprint file for the big troll's blast shield, "
                    + "without the ending. Save your build with Infinity Hammer: select it, then type "
                    + "hammer_save wmd_shield in the console. Without such a file a plain Grausten wall "
                    + "is shown. What the shield shelters is as wide as the build of whoever fires."));
            ShieldTurn = Client(file, "Visual", "ShieldTurn", 0f, -180f, 180f,
                "Turns the blast shield's build on the spot, in degrees. Its long side is put across the "
                + "line to the target by itself, and a build bent like a U with its open side toward "
                + "you; set 180 if your build comes up back to front.");
            // Bound per machine with no range, since it is a bool.
            MushroomCloud = file.Bind("Visual", "MushroomCloud", true,
                new ConfigDescription("A mushroom cloud over every blast: a rolling cap on a tall stem "
                    + "and a ring of dust on the ground. It takes no fog: it is seen from far off."));
            CloudSeconds = Client(file, "Visual", "CloudSeconds", 75f, 20f, 180f,
                "How long the mushroom cloud hangs, in seconds. It thins out over the last part of that "
                + "time.");

            // Both strengths run from 0 to 2. 0 turns the effect off and 1 is the default
            // strength.
            CameraShake = Client(file, "Visual", "CameraShake", 1f, 0f, 2f,
                "Strength of the camera shake at lift-off and impact. 0 = none.");
            FlashStrength = Client(file, "Visual", "FlashStrength", 1f, 0f, 2f,
                "Strength of the white flash on the screen at impact. 0 = none. The game's own Reduce "
                + "Flashing Lights setting softens it further.");

            // The two Performance budgets are per machine, so a slower machine can lower them
            // without changing anything for the rest of the party.
            BlastBudgetMs = Client(file, "Performance", "BlastBudgetMs", 4f, 1f, 16f,
                "Milliseconds of work per frame the blast may spend destroying things on your machine. "
                + "Higher = the destruction finishes sooner but the frame rate dips more.");
            BlastEffectsPerSecond = Client(file, "Performance", "BlastEffectsPerSecond", 30f, 0f, 200f,
                "How many destroyed things per second keep their own break effect and sound. The rest "
                + "vanish silently.");
            // Stored under KeepBlastSiteSeconds in the Performance section, even though the field
            // is declared among the Visual entries.
            KeepBlastSite = Client(file, "Performance", "KeepBlastSiteSeconds", 120f, 0f, 900f,
                "Seconds a far blast site stays loaded after the blast, so that you can look at the "
                + "crater from where you stand (a new launch lets the last site go after 20 seconds). "
                + "After that the game shows far ground the way it was made until you walk closer. "
                + "0 = let go as soon as the blast is over.");
        }

        /// <summary>
        /// A value every client takes from the server, which lets only admins change it.  The server's
        /// file on disk is the source of truth.
        /// </summary>
        private static ConfigEntry<float> Server(ConfigFile file, string group, string key, float value,
            float min, float max, string description)
        {
            // The range goes into the ConfigDescription and the IsAdminOnly attribute goes in as a
            // tag. The attribute is the only thing that sets this helper apart from Client.
            return file.Bind(group, key, value,
                new ConfigDescription(description,
                    new AcceptableValueRange<float>(min, max),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>A value every client takes from the server, over a choice rather than a range.</summary>
        private static ConfigEntry<T> Server<T>(ConfigFile file, string group, string key, T value,
            string description)
        {
            // Passes null for the acceptable values, so the entry has no range or list. T is
            // inferred from the default value, so an enum, bool or string default gives an entry
            // of that type.
            return file.Bind(group, key, value,
                new ConfigDescription(description, null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>A value each player sets for themselves.</summary>
        private static ConfigEntry<float> Client(ConfigFile file, string group, string key, float value,
            float min, float max, string description)
        {
            // No ConfigurationManagerAttributes are passed, so IsAdminOnly is never set here. Only
            // the min–max range constrains these entries.
            return file.Bind(group, key, value,
                new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
        }
    }
}
