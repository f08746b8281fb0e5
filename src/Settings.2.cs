/*
 * Declares the mod's settings as static BepInEx config entries and registers each one in a
 * ConfigFile under a section and key. Bind must run once before any other code reads these fields,
 * since every field is null until then. Float settings carry a min and max range, which BepInEx
 * uses to clamp out-of-range values. Entries made through the Server helpers are also tagged
 * IsAdminOnly, the flag Jotunn uses for settings that come from the server and that only admins
 * may change. Entries made through Client, or bound directly, carry no such tag and stay with each
 * player.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using WeaponsOfMassDestruction;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// A static holder for settings that the rest of the mod reads as shared global state; it has
    /// no instance data and no constructor logic, so Bind alone fills it.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Each field stays null until Bind assigns it, so reading one earlier throws a
        /// NullReferenceException; reading .Value afterwards always gives the value already clamped
        /// to its range.
        /// </summary>
        public static ConfigEntry<float> BlastRadius;
        public static ConfigEntry<float> MinSafeDistanceFactor;
        public static ConfigEntry<float> SpawnDistance;
        public static ConfigEntry<float> PadHold;
        public static ConfigEntry<float> FlightTime;
        public static ConfigEntry<float> ApexHeight;
        public static ConfigEntry<float> EitrCost;
        public static ConfigEntry<float> ArcTallness;
        public static ConfigEntry<float> LiftOffSoftness;
        public static ConfigEntry<float> FlameOverTheTop;
        public static ConfigEntry<float> ShockSpeed;
        public static ConfigEntry<float> ObjectDamage;
        public static ConfigEntry<float> CreatureDamage;
        public static ConfigEntry<float> CraterDepth;
        public static ConfigEntry<float> CraterRadiusFactor;
        public static ConfigEntry<float> ReachFactor;
        public static ConfigEntry<float> MaxRange;
        public static ConfigEntry<float> FallenTrees;
        /// <summary>
        /// The enum, bool and string entries from here down go through the generic Server overload,
        /// so they get the admin tag but no acceptable-value range.
        /// </summary>
        public static ConfigEntry<StructureDamageMode> StructureDamage;
        public static ConfigEntry<SparedPlacesMode> SparedPlaces;
        public static ConfigEntry<PlayerDamageMode> PlayerDamage;
        public static ConfigEntry<HurtPlayersMode> HurtOtherPlayers;
        public static ConfigEntry<DropsMode> Drops;
        public static ConfigEntry<ScorchMode> ScorchPaint;
        public static ConfigEntry<bool> SpareTamed;
        public static ConfigEntry<bool> FarLoading;
        public static ConfigEntry<bool> SummonEnabled;
        public static ConfigEntry<float> SummonCooldown;
        /// <summary>
        /// The phrase is stored exactly as typed; nothing here strips the case, spaces or
        /// punctuation that its description says do not count.
        /// </summary>
        public static ConfigEntry<string> SummonPhrase;
        public static ConfigEntry<float> RocketLength;
        public static ConfigEntry<float> PlumeScale;
        public static ConfigEntry<float> CameraShake;
        public static ConfigEntry<float> FlashStrength;
        public static ConfigEntry<float> TrailSeconds;
        public static ConfigEntry<float> BlastBudgetMs;
        public static ConfigEntry<float> BlastEffectsPerSecond;
        public static ConfigEntry<float> ExplosionSize;
        public static ConfigEntry<float> ExplosionHeight;
        public static ConfigEntry<float> KeepBlastSite;
        /// <summary>
        /// These three entries and RocketBlueprint are bound without the admin tag, unlike the rest
        /// of the enum and string entries, so each player chooses them locally.
        /// </summary>
        public static ConfigEntry<RocketStyle> RocketLook;
        public static ConfigEntry<string> RocketBlueprint;
        public static ConfigEntry<TrollCamSide> TrollCamWindow;
        public static ConfigEntry<float> TrollCamSize;
        public static ConfigEntry<float> TrollCamDistance;

        /// <summary>
        /// Assigns every field in one pass; the section and key strings, not the field names, are
        /// what the config file stores, so renaming a field is harmless but changing a key starts
        /// that setting over from its default. Binding an existing key again with the same type
        /// hands back the entry already registered, so a repeat call reassigns the same objects.
        /// </summary>
        public static void Bind(ConfigFile file)
        {
            // The range clamps whatever the file holds: a BlastRadius of 800 written by hand is
            // read back as 600, and 5 as 10.
            BlastRadius = Server(file, "Blast", "BlastRadius", 200f, 10f, 600f,
                "Radius of the blast in metres: how far from where the rocket lands things are destroyed, " +
                "the shooter included. Everything standing on the crater and its rim is gone; around that, trees fall " +
                "and buildings break out to this distance. Up to 200 m all of it is loaded and seen being destroyed. " +
                "Of a wider blast the part beyond 200 m is wiped from the world's records, so that it is bare when you " +
                "get there (single player and the host only). Where the target area cannot be loaded for the blast " +
                "(see FarLoading), a launch uses the largest radius that fits inside what the game has loaded, " +
                "about 64 m.");
            ShockSpeed = Server(file, "Blast", "ShockSpeed", 30f, 10f, 120f,
                "How fast the shockwave travels outward, in metres per second. The bang, the camera jolt and the " +
                "destruction reach a place when the wave does. Higher = a shorter wait after the flash.");
            // The range reaches 1000000 so the damage can go far above the 50000 default; 0 sits
            // at the bottom of the range and is therefore a valid setting.
            ObjectDamage = Server(file, "Blast", "ObjectDamage", 50000f, 0f, 1000000f,
                "Damage to trees, rocks and buildings at the edge of the fireball, falling to nothing at the blast " +
                "radius. At 50000 nearly everything within 85 % of the radius is destroyed. 0 = the blast breaks " +
                "no objects.");
            CreatureDamage = Server(file, "Blast", "CreatureDamage", 50000f, 0f, 1000000f,
                "Damage to creatures and players in the fireball, falling to nothing at the blast radius. " +
                "Creatures take it whatever they resist or are immune to; for a player, armour and resistances " +
                "count. At 50000 every creature of the game dies in the fireball, bosses included, and a troll " +
                "of the Deep North dies within about 85 m of a 100 m blast.");
            // Enum values are written to the file by name, so renaming or removing a member of
            // StructureDamageMode changes which names an existing file can hold.
            StructureDamage = Server(file, "Blast", "StructureDamage", StructureDamageMode.OutsideWards,
                "What the blast does to buildings. None = nothing built is touched. WorldOnly = ruins and camps " +
                "only. OutsideWards = everything except what stands inside an active ward. Everything = wards " +
                "do not help.");
            SparedPlaces = Server(file, "Blast", "SparedPlaces", SparedPlacesMode.Unique,
                "Which places of the world the blast leaves standing. " +
                "Unique = only what a world has one of: the start temple and the traders' camps. " +
                "Boss altars, dungeon entrances and rune stones are destroyed like everything else, " +
                "and a place whose middle lies on the crater or its rim is removed from the world for good. " +
                "Special = boss altars, vegvisirs, rune stones and dungeon entrances are left alone too, and " +
                "wards, portals and beds are kept wherever they stand.");
            SpareTamed = Server(file, "Blast", "SpareTamed", true,
                "Tamed animals are treated like buildings: with StructureDamage at OutsideWards they are safe " +
                "inside a ward.");
            PlayerDamage = Server(file, "Blast", "PlayerDamage", PlayerDamageMode.Full,
                "What the blast does to a player caught in it. Full = it can kill. NeverKill = it stops at " +
                "1 health. None = a shove only.");
            HurtOtherPlayers = Server(file, "Blast", "HurtOtherPlayers", HurtPlayersMode.PvpOnly,
                "Whether your blast hurts other players. Always, PvpOnly (only players who have PvP switched " +
                "on), or Never. The shooter is always subject to PlayerDamage.");
            // A count kept as a float; the range of 0 to 400 is the only limit applied here.
            FallenTrees = Server(file, "Blast", "FallenTrees", 200f, 0f, 400f,
                "The most trees one blast leaves lying as logs, the outermost first. The trees beyond that " +
                "number burn away, and leave their wood by the Drops setting. Every log is a moving object that " +
                "stays in the world: hundreds more of them slow the game down.");
            Drops = Server(file, "Blast", "Drops", DropsMode.Sparse,
                "What destroyed things leave behind. None = nothing. Sparse = about one in four leaves its " +
                "resources. Vanilla = every one does. What breaks drops where it stood. What is removed whole " +
                "(everything standing on the crater and its rim, and the trees beyond FallenTrees) leaves its " +
                "wood, stone and materials as full stacks in a ring around the crater, 400 stacks at most.");

            // The default equals the range's maximum, so the depth can only be lowered from the
            // default, never raised past 60.
            CraterDepth = Server(file, "Crater", "CraterDepth", 60f, 0f, 60f,
                "The deepest one blast digs, in metres. 0 = no crater. A crater is never deeper than half its " +
                "own radius, and never more than 60 m below the natural ground. Ground below sea level fills " +
                "with water. Craters are permanent.");
            // The factor multiplies BlastRadius elsewhere; at the range's top, 0.8 of a 600 m
            // blast gives a 480 m crater radius, and at the bottom 0.05 of a 10 m blast gives 0.5
            // m.
            CraterRadiusFactor = Server(file, "Crater", "CraterRadiusFactor", 0.6f, 0.05f, 0.8f,
                "Radius of the crater as a share of BlastRadius: 0.6 of a 200 m blast is a crater 240 m across. " +
                "Its raised rim reaches a third further out, and everything standing on the crater or its rim is " +
                "removed.");
            ScorchPaint = Server(file, "Crater", "ScorchPaint", ScorchMode.DirtAndBurnt,
                "The ground in and around the crater. Off = left as it is. Dirt = bare dirt. " +
                "DirtAndBurnt = bare dirt with burnt patches around it.");

            // As a multiple of BlastRadius, 1.5 with a 200 m blast keeps the rocket at least 300 m
            // away; with the range's maximum of 4 and a 600 m blast that minimum reaches 2400 m.
            MinSafeDistanceFactor = Server(file, "Launch", "MinSafeDistanceFactor", 0f, 0f, 4f,
                "The closest the rocket may land to the shooter, as a multiple of BlastRadius. 0 = anywhere, " +
                "also at your own feet: the blast does not spare whoever fired it. 1.5 keeps the shooter out " +
                "of the blast and at the edge of its push.");
            FarLoading = Server(file, "Launch", "FarLoading", true,
                "Load the target area for the blast when it lies beyond what the game keeps loaded around you. " +
                "It works in single player and for the host of a game. Off, or for a player who joined somebody " +
                "else's game: the rocket only lands inside the loaded area and the blast is held to the size " +
                "that fits there.");
            // The ranges of MaxRange and BlastRadius are independent, so nothing here keeps
            // MaxRange above BlastRadius; 100 m with a 200 m blast is an accepted pair.
            MaxRange = Server(file, "Launch", "MaxRange", 400f, 100f, 1200f,
                "The furthest the rocket may land from the shooter, in metres, when the target area can be " +
                "loaded for the blast (see FarLoading). Closer than BlastRadius the blast takes whoever fired " +
                "it. " +
                "Fog hides a far blast: about 40 % of it shows through at 300 m on a clear day, 12 % at 700 m, " +
                "next to nothing at night or in rain.");
            // The range of 1 to 2 keeps this a multiplier that never shrinks the always-loaded
            // distance.
            ReachFactor = Server(file, "Launch", "ReachFactor", 1.5f, 1f, 2f,
                "Only where FarLoading does not apply: how far the rocket may land, as a multiple of the " +
                "distance that is always loaded around you. 1 = never further than that. 1.5 = up to half as " +
                "far again when the world is loaded that far in the direction you aim; where it is not, the " +
                "target is pulled in.");
            SpawnDistance = Server(file, "Launch", "SpawnDistance", 10f, 3f, 20f,
                "How far from the player the rocket appears, in metres.");
            PadHold = Server(file, "Launch", "PadHold", 3f, 0.5f, 10f,
                "Seconds the rocket stands on the ground with its engine lighting before it lifts off.");
            FlightTime = Server(file, "Launch", "FlightTime", 14f, 3f, 30f,
                "Seconds from lift-off to impact.");
            // ApexHeight and ArcTallness are bound separately; the cap that one places on the
            // other is described in their text and applied outside this method.
            ApexHeight = Server(file, "Launch", "ApexHeight", 250f, 20f, 400f,
                "The tallest the arc may be, in metres above the higher of the launch point and the target.");
            ArcTallness = Server(file, "Launch", "ArcTallness", 1.75f, 0.5f, 3f,
                "How tall the arc is for its length: the top is this many times the distance the rocket " +
                "covers, but never above ApexHeight.");
            LiftOffSoftness = Server(file, "Launch", "LiftOffSoftness", 0.35f, 0.15f, 1f,
                "How the rocket leaves the ground. Low = heavy, a slow start that builds. 1 = it leaps off.");
            FlameOverTheTop = Server(file, "Launch", "FlameOverTheTop", 0.35f, 0f, 1f,
                "The flame between the engine cutting out on the way up and relighting on the way down. " +
                "0 = out, 1 = the engine never cuts.");
            // The default of 0 is also the range's minimum, so a launch costs no Eitr until the
            // value is raised.
            EitrCost = Server(file, "Launch", "EitrCost", 0f, 0f, 500f,
                "Eitr used by one launch. 0 while the mod is being tested.");

            // The Summon entries use the keys Enabled, Phrase and CooldownMinutes rather than
            // their field names, so lookups by key in the file must use these strings.
            SummonEnabled = Server(file, "Summon", "Enabled", true,
                "Whether shouting the phrase brings the Rocket Staff. Off: the staff only comes from its recipe, or from wmd_give.");
            SummonPhrase = Server(file, "Summon", "Phrase", "Forgive me Allfather for I have sinned",
                "The words to shout (in the chat: /s and the words). Only letters and digits count: capitals, spaces and punctuation do not matter. " +
                "A troll flies in, lands in front of you and leaves the staff standing there. Nobody who already carries a Rocket Staff is answered: drop it first. " +
                "A staff dropped in the Ocean is gone for good.");
            // Stored in minutes, up to 1440; any conversion to seconds has to happen where the
            // value is read.
            SummonCooldown = Server(file, "Summon", "CooldownMinutes", 1f, 0f, 1440f,
                "Minutes a character waits after one delivery before the next. 0 = no wait.");

            // The key is RocketStyle while the field is RocketLook; the enum value is written by
            // name.
            RocketLook = file.Bind("Visual", "RocketStyle", RocketStyle.Troll,
                new ConfigDescription("What the rocket looks like on your screen. Troll = a troll, arms and head up, riding a green and orange flame. " +
                "Classic = the built-in rocket. Blueprint = your own build, from the blueprint file named in RocketBlueprint."));
            // A plain string without a range or a tag; the name is stored as typed, and the text
            // says it carries no file ending.
            RocketBlueprint = file.Bind("Visual", "RocketBlueprint", "wmd_rocket",
                new ConfigDescription("Name of the blueprint file for the Blueprint rocket style, without the ending. " +
                "Save your build with Infinity Hammer: select it, then type hammer_save wmd_rocket in the console. Build it standing up; the mod adds the engine underneath."));
            // A float range still applies here, but the Client helper leaves out the admin tag, so
            // each player sets the rocket's size for their own screen.
            RocketLength = Client(file, "Visual", "RocketLength", 6f, 2f, 20f,
                "Length of the built-in rocket in metres. For the Troll and Blueprint styles, 6 means the troll or your build at its real size, 12 twice that.");
            PlumeScale = Client(file, "Visual", "PlumeScale", 1f, 0.2f, 4f,
                "Size of the booster flame.");
            TrailSeconds = Client(file, "Visual", "TrailSeconds", 16f, 3f, 30f,
                "How long the smoke trail hangs in the sky, in seconds.");
            // A visual multiplier only; it sits apart from BlastRadius in its own range of 0.5 to
            // 4.
            ExplosionSize = Client(file, "Visual", "ExplosionSize", 2.5f, 0.5f, 4f,
                "How big the explosion looks: fireball, smoke, glow, as a multiple of BlastRadius. " +
                "It changes the picture only: what is destroyed is BlastRadius. When you stand close, " +
                "it is held back so that the fire ends in front of you.");
            ExplosionHeight = Client(file, "Visual", "ExplosionHeight", 1.25f, 0.5f, 3f,
                "How high the fireball and its smoke rise, on top of ExplosionSize. 1 = in proportion, " +
                "1.25 = a quarter higher.");
            // The key is TrollCam while the field is TrollCamWindow; bound directly, so it has
            // neither a range nor an admin tag.
            TrollCamWindow = file.Bind("Visual", "TrollCam", TrollCamSide.Left,
                new ConfigDescription("A small window with a view of the troll's face while your own rocket flies. " +
                "Left or Right = the side of the screen it slides in from; Off = no window. It goes to static when " +
                "he lands. Only with the Troll rocket style. While it shows, the world is drawn a second time, " +
                "small: it costs some frame rate."));
            TrollCamSize = Client(file, "Visual", "TrollCamSize", 0.26f, 0.15f, 0.5f,
                "Height of the troll cam's window as a share of the screen's height.");
            TrollCamDistance = Client(file, "Visual", "TrollCamDistance", 4.5f, 2f, 15f,
                "How far in front of the troll's face the troll cam sits, in metres. " +
                "Lower = closer to his face. It can be changed while he flies.");
            CameraShake = Client(file, "Visual", "CameraShake", 1f, 0f, 2f,
                "Strength of the camera shake at lift-off and impact. 0 = none.");
            FlashStrength = Client(file, "Visual", "FlashStrength", 1f, 0f, 2f,
                "Strength of the white flash on the screen at impact. 0 = none. " +
                "The game's own Reduce Flashing Lights setting softens it further.");

            // The Performance entries are client-side because they only set how hard the local
            // machine works on a blast.
            BlastBudgetMs = Client(file, "Performance", "BlastBudgetMs", 4f, 1f, 16f,
                "Milliseconds of work per frame the blast may spend destroying things on your machine. " +
                "Higher = the destruction finishes sooner but the frame rate dips more.");
            // A value of 0 is allowed by the range and, going by the description, means no
            // destroyed thing keeps its own effect.
            BlastEffectsPerSecond = Client(file, "Performance", "BlastEffectsPerSecond", 30f, 0f, 200f,
                "How many destroyed things per second keep their own break effect and sound. The rest vanish " +
                "silently.");
            // The key carries the unit, KeepBlastSiteSeconds, while the field is KeepBlastSite.
            KeepBlastSite = Client(file, "Performance", "KeepBlastSiteSeconds", 120f, 0f, 900f,
                "Seconds a far blast site stays loaded after the blast, so that you can look at the crater from " +
                "where you stand (a new launch lets the last site go after 20 seconds). After that the game " +
                "shows far ground the way it was made until you walk closer. 0 = let go as soon as the blast is " +
                "over.");
        }

        /// <summary>
        /// Overload for floats: wraps the description with an AcceptableValueRange, which BepInEx
        /// clamps values into, and with a ConfigurationManagerAttributes tag marked IsAdminOnly.
        /// Calls that pass a min and max resolve here rather than to the generic overload.
        /// </summary>
        private static ConfigEntry<float> Server(ConfigFile file, string group, string key, float value,
            float min, float max, string description)
        {
            return file.Bind(group, key, value, new ConfigDescription(description,
                new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Generic overload for enums, bools and strings: it passes null as the acceptable values,
        /// so nothing is clamped or limited, and keeps only the IsAdminOnly tag.
        /// </summary>
        private static ConfigEntry<T> Server<T>(ConfigFile file, string group, string key, T value, string description)
        {
            return file.Bind(group, key, value, new ConfigDescription(description,
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Same range and clamping as the float Server overload, but with no tags, so the entry is
        /// neither marked admin-only nor set apart for Jotunn.
        /// </summary>
        private static ConfigEntry<float> Client(ConfigFile file, string group, string key, float value,
            float min, float max, string description)
        {
            return file.Bind(group, key, value, new ConfigDescription(description,
                new AcceptableValueRange<float>(min, max)));
        }
    }
}
