/*
 * Registers eight Valheim console commands through Jotunn's CommandManager: they hand out the
 * Rocket Staff, launch a rocket without it, have the troll deliver one, and scan, fire, dig, undo
 * or report on the blast. Each command is a Command whose Run catches whatever its action throws
 * and prints it, so the actions themselves can return early on bad input and let deeper failures
 * fall through. The manual blast commands share Place, which picks the point either as a rocket
 * launch would (LaunchRules.Decide, then RocketLauncher.FitToLoaded) or plainly under the
 * crosshair. Detonate adds the refusals before calling Blast.TryNow. Output goes to the terminal
 * through Say, and most commands also write the same text to the log as one line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Console commands, for checking the mod without playing through a fight.
    /// </summary>
    public static class Commands
    {
        /// <summary>
        /// Set before anything is registered, so a second Register call returns at once even if the
        /// first threw partway; commands added before such a throw stay registered, and the rest
        /// are never retried.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// The bool passed to each Command marks it as a cheat command: every command is marked
        /// except wmd_scan and wmd_dump, the two that change nothing.
        /// </summary>
        public static void Register()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;

            // A throw from the manager is logged, not rethrown, so the plugin keeps running with
            // whichever commands were added before it.
            try
            {
                CommandManager cm = CommandManager.Instance;
                cm.AddConsoleCommand(new Command("wmd_give",
                    "puts a Rocket Staff in your inventory",
                    true, Give));
                cm.AddConsoleCommand(new Command("wmd_launch",
                    "[range] - launches a rocket without the staff: at the crosshair, or that"
                    + " many metres along the look direction",
                    true, Launch));
                cm.AddConsoleCommand(new Command("wmd_scan",
                    "[radius] - what a blast of that radius under the crosshair would find and"
                    + " do. Changes nothing",
                    false, Scan));
                // PartWords is passed as the option list, so the console can offer the part names
                // as completions for wmd_boom.
                cm.AddConsoleCommand(new Command("wmd_boom",
                    "[radius] [looks|sweep|crater|all] - the blast alone, under the crosshair,"
                    + " without a rocket. All of it unless you name a part. CHANGES THE WORLD"
                    + " for good",
                    true, Boom, PartWords));
                cm.AddConsoleCommand(new Command("wmd_crater",
                    "[radius] - digs the crater of a blast of that radius under the crosshair and"
                    + " nothing else. CHANGES THE WORLD for good",
                    true, DigCrater));
                cm.AddConsoleCommand(new Command("wmd_uncrater",
                    "[radius] - puts the ground of the crater under the crosshair back as it"
                    + " was. With a radius, where no crater is remembered: the ground within"
                    + " that many metres back to how the world was generated. Trees and"
                    + " buildings do not come back",
                    true, FillCrater));
                cm.AddConsoleCommand(new Command("wmd_dump",
                    "prints the rocket and blast settings, ranges and state, and writes them"
                    + " to the log",
                    false, Dump));
                cm.AddConsoleCommand(new Command("wmd_summon",
                    "has the troll bring you a Rocket Staff as if you had shouted the phrase,"
                    + " without shouting and without the wait between two deliveries",
                    true, Deliver));
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogError("[Cmd] console commands could not be registered: " + e);
            }
        }

        /// <summary>
        /// The part names TryParts accepts, shown to the console as wmd_boom's options.
        /// </summary>
        private static readonly string[] PartWords = { "looks", "sweep", "crater", "all" };

        /// <summary>
        /// A console command whose Run goes through once more, so nothing an action throws is
        /// left to whatever Jotunn and Valheim do with a throw from a command.
        /// </summary>
        private sealed class Command : ConsoleCommand
        {
            /// <summary>
            /// The method that does the command's work; Run calls it with the console arguments and
            /// the terminal.
            /// </summary>
            private readonly Action<string[], Terminal> _run;
            /// <summary>
            /// Null for commands without completions, which CommandOptionList then reports as null.
            /// </summary>
            private readonly string[] _options;

            public Command(string name, string help, bool cheat, Action<string[], Terminal> run,
                string[] options = null)
            {
                Name = name;
                Help = help;
                IsCheat = cheat;
                _run = run;
                _options = options;
            }

            public override string Name { get; }
            public override string Help { get; }
            public override bool IsCheat { get; }

            public override List<string> CommandOptionList()
            {
                // A new list each call, so whatever the caller does with it cannot alter
                // PartWords.
                return _options == null ? null : new List<string>(_options);
            }

            /// <summary>
            /// Null arguments become an empty array, so every action may test args.Length without a
            /// null check. A throw shows only its message in the console, while the log gets the
            /// whole exception with its stack.
            /// </summary>
            public override void Run(string[] args, Terminal context)
            {
                try
                {
                    _run(args ?? Array.Empty<string>(), context);
                }
                catch (Exception e)
                {
                    Say(context, Name + " failed: " + e.Message);
                    WeaponsOfMassDestructionPlugin.Log.LogError("[Cmd] " + Name + " failed: " + e);
                }
            }
        }

        /// <summary>
        /// Adds one Rocket Staff and ignores its arguments. It refuses with no local player, and
        /// when Content is not ready or ObjectDB has no WMD_RocketStaff prefab; in that case the
        /// reason from Content.Describe goes to the console and the log.
        /// </summary>
        private static void Give(string[] args, Terminal console)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Say(console, "wmd_give: enter a world first.");
                return;
            }

            if (!Content.IsReady || ObjectDB.instance == null
                || ObjectDB.instance.GetItemPrefab("WMD_RocketStaff") == null)
            {
                Say(console, "wmd_give: the Rocket Staff is not available: " + Content.Describe());
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Cmd] wmd_give refused: " + Content.Describe());
                return;
            }

            // AddItem returning null is taken to mean there was no room, and nothing else is
            // tried.
            ItemDrop.ItemData item = player.GetInventory().AddItem("WMD_RocketStaff", 1, 1, 0, 0L, "", true, true);
            if (item == null)
            {
                Say(console, "wmd_give: no room in your inventory.");
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Cmd] wmd_give: inventory full, nothing added.");
                return;
            }

            Say(console, "wmd_give: Rocket Staff added. Equip it, point somewhere far and use the primary attack.");
            WeaponsOfMassDestructionPlugin.Log.LogInfo(
                "[Cmd] wmd_give: Rocket Staff added to the inventory.");
        }

        private static void Launch(string[] args, Terminal console)
        {
            // Null tells RocketLauncher.Fire that no range was typed, so it aims at the crosshair.
            float? range = null;
            if (args.Length > 0)
            {
                // Only the first argument is read; any further ones are ignored.
                if (!TryNumber(args[0], out float numeric))
                {
                    Say(console, "wmd_launch: \"" + args[0] + "\" is not a distance. Use: wmd_launch [range in metres]");
                    return;
                }
                range = numeric;
            }

            // Fire reports in how what it did or why it refused; a refusal gets "(nothing
            // launched)" appended.
            bool ok = RocketLauncher.Fire(Player.m_localPlayer, range, 0L, "console", out string how);
            Say(console, "wmd_launch: " + how + (ok ? "" : " (nothing launched)"));
        }

        /// <summary>
        /// Has the troll deliver a Rocket Staff as if the phrase had been shouted: no shout
        /// and no wait.
        /// </summary>
        private static void Deliver(string[] args, Terminal console)
        {
            // The distance printed is the SpawnDistance setting rounded to whole metres (12.4
            // shows as "12"), not a measured landing point.
            bool done = Summon.TryBegin(Player.m_localPlayer, true, true, "console", out string how);
            Say(console, "wmd_summon: " + how
                + (done ? " He lands about " + Settings.SpawnDistance.Value.ToString("0", CultureInfo.InvariantCulture) + " m in front of you." : " (nothing sent)"));
        }

        // -- the blast checks ----------------------------------------------------------------

        /// <summary>
        /// What a blast at the crosshair would find and do, printed to the console and written
        /// to the log. Changes nothing.
        /// </summary>
        private static void Scan(string[] args, Terminal console)
        {
            // The scan first places the point as a launch would. If that is refused, the reason is
            // kept and the point is placed plainly instead, so the scan still has something to
            // describe.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Say(console, "wmd_scan: enter a world first.");
                return;
            }

            float radius = Settings.BlastRadius.Value;
            if (args.Length > 0)
            {
                // The out parameter overwrites radius even when parsing fails, but the method
                // returns in that case; zero and negative radii are refused.
                if (!TryNumber(args[0], out radius) || radius <= 0f)
                {
                    Say(console, "wmd_scan: \"" + args[0] + "\" is not a radius. Use: wmd_scan [radius in metres]");
                    return;
                }
            }

            // Launch-style placement, the same rule Detonate uses whenever the sweep is among the
            // parts.
            Spot spot = Place(player, radius, true);

            // Where the point cannot be placed as a launch would place it, say why and place
            // it under the crosshair, or ahead of the player, instead.
            string howItWouldGo = null;
            if (!spot.Ok)
            {
                howItWouldGo = spot.How;
                spot = Place(player, radius, false);
            }

            var lines = new List<string>();
            // "0.#" keeps at most one decimal, so 40 prints as "40" and 12.34 as "12.3".
            lines.Add("wmd_scan: a blast of radius " + radius.ToString("0.#", CultureInfo.InvariantCulture) + " m " + spot.How + " at "
                + RocketLauncher.Show(spot.Point) + " on " + spot.Surface + ", "
                + spot.Away.ToString("0.0", CultureInfo.InvariantCulture) + " m from you. Nothing is changed.");
            if (howItWouldGo != null)
            {
                lines.Add("wmd_boom would refuse it: " + howItWouldGo);
            }
            // Blast.Describe is called directly, so a throw there ends the command through
            // Command.Run. The two lines after it go through Guarded, so a throw in either becomes
            // one line and the rest still prints.
            lines.Add(Blast.Describe(spot.Point, radius));
            AddLines(lines, Guarded("scan", () => BlastScan.Describe(spot.Point, radius)));
            AddLines(lines, Guarded("crater", () => Crater.Describe(spot.Point, radius)));

            foreach (string line in lines)
            {
                Say(console, line);
            }
            // The whole report is written to the log as one line, joined with " | ".
            WeaponsOfMassDestructionPlugin.Log.LogInfo("[Cmd] " + string.Join(" | ", lines));
        }

        /// <summary>
        /// The blast on its own, under the crosshair, without a rocket: all of it, or the part
        /// named on the command line. Case does not matter; parts may be joined with plus signs
        /// or commas.
        /// </summary>
        private static void Boom(string[] args, Terminal console)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Say(console, "wmd_boom: enter a world first.");
                return;
            }

            // Arguments may come in any order: each number sets the radius and each other word
            // sets the parts, and the last of each kind wins. For example, "wmd_boom crater 20 40"
            // digs only the crater, with radius 40.
            float radius = Settings.BlastRadius.Value;
            BlastParts parts = BlastParts.All;
            for (int i = 0; i < args.Length; i++)
            {
                // Numbers are tried first, so a word is only read as a part name when it does not
                // parse as a number.
                if (TryNumber(args[i], out float asNumber))
                {
                    // Zero or a negative number stops the command here rather than being skipped.
                    if (asNumber <= 0f)
                    {
                        Say(console, "wmd_boom: the radius must be more than 0. Use: wmd_boom [radius in metres] [looks|sweep|crater|all]");
                        return;
                    }
                    radius = asNumber;
                    continue;
                }

                // On failure TryParts leaves parts at All, but the method returns at once, so that
                // value is never used.
                if (!TryParts(args[i], out parts))
                {
                    Say(console, "wmd_boom: \"" + args[i] + "\" is neither a radius nor a part. Use: wmd_boom [radius in metres] [looks|sweep|crater|all]");
                    return;
                }
            }

            Detonate("wmd_boom", player, radius, parts, console);
        }

        /// <summary>
        /// The dig on its own, with this blast's own settings and none of the explosion. Same
        /// as wmd_boom crater.
        /// </summary>
        private static void DigCrater(string[] args, Terminal console)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Say(console, "wmd_crater: enter a world first.");
                return;
            }

            // The argument is the blast radius, not the crater's; the refusal message shows the
            // CraterRadiusFactor that scales it down to the crater width.
            float radius = Settings.BlastRadius.Value;
            if (args.Length > 0)
            {
                if (!TryNumber(args[0], out radius) || radius <= 0f)
                {
                    Say(console, "wmd_crater: \"" + args[0] + "\" is not a radius. Use: wmd_crater [blast radius in metres] (the crater is "
                        + Settings.CraterRadiusFactor.Value.ToString("0.##", CultureInfo.InvariantCulture) + " of that wide)");
                    return;
                }
            }

            // The same path as wmd_boom with only the crater part, so it gets the same refusals
            // and the same log line.
            Detonate("wmd_crater", player, radius, BlastParts.Crater, console);
        }

        /// <summary>
        /// The shared detonation of the two manual blast commands: the usual refusals, the blast
        /// itself, and one line of the log saying exactly what happened.
        /// </summary>
        private static void Detonate(string name, Player player, float radius, BlastParts parts, Terminal console)
        {
            // A blast digs when Sweep or Crater is among its parts. A looks-only blast skips both
            // refusals, so it can be fired while a sweep is still running or from inside an
            // interior.
            bool digs = (parts & (BlastParts.Sweep | BlastParts.Crater)) != 0;
            if (digs && Blast.SweepRunning)
            {
                Say(console, name + ": the last blast is still being applied. Try again in a moment. (nothing done)");
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Cmd] " + name + " refused: the last blast is still being applied.");
                return;
            }
            if (digs && player.InInterior())
            {
                Say(console, name + ": not from inside a dungeon. (nothing done)");
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Cmd] " + name + " refused: the player is in an interior.");
                return;
            }

            // Launch-style placement is used only when the sweep is included. Plain placement
            // never refuses, so spot.Ok can be false here only for parts that include Sweep.
            Spot spot = Place(player, radius, (parts & BlastParts.Sweep) != 0);
            if (!spot.Ok)
            {
                Say(console, name + ": " + spot.How + " (nothing done)");
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Cmd] " + name + " refused: " + spot.How);
                return;
            }

            // TryNow can still decline after every check here has passed; its explanation in what
            // is then printed after "NOTHING DONE".
            bool done = Blast.TryNow(spot.Point, radius, parts, out string what);
            string line = name + ": " + Blast.PartsName(parts) + ", " + spot.How + " at "
                + RocketLauncher.Show(spot.Point) + " on " + spot.Surface
                + ", radius=" + radius.ToString("0.#", CultureInfo.InvariantCulture) + "m, "
                + spot.Away.ToString("0.0", CultureInfo.InvariantCulture) + "m from the player: "
                + (done ? what : "NOTHING DONE, " + what);
            Say(console, line);
            WeaponsOfMassDestructionPlugin.Log.LogInfo("[Cmd] " + line);
        }

        /// <summary>
        /// Puts the ground of the crater under the crosshair back as it was. With a radius,
        /// where no crater is remembered, the ground within that many metres goes back to how
        /// the world was generated. Trees and buildings do not come back.
        /// </summary>
        private static void FillCrater(string[] args, Terminal console)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Say(console, "wmd_uncrater: enter a world first.");
                return;
            }

            // Zero means no radius was given, and it is passed to Crater.Undo as zero in that
            // case.
            float radius = 0f;
            if (args.Length > 0)
            {
                if (!TryNumber(args[0], out radius) || radius <= 0f)
                {
                    Say(console, "wmd_uncrater: \"" + args[0] + "\" is not a radius. Use: wmd_uncrater [radius in metres]");
                    return;
                }
            }

            // Refused while a sweep is still running, as with the digging blasts.
            if (Blast.SweepRunning)
            {
                Say(console, "wmd_uncrater: the last blast is still being applied. Try again in a moment. (nothing done)");
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Cmd] wmd_uncrater refused: the last blast is still being applied.");
                return;
            }

            // Always plain placement: under the crosshair, or ahead of the player when the
            // crosshair hits nothing.
            Spot spot = Place(player, radius, false);
            bool done;
            string what;
            try
            {
                // A throw from Undo is caught here rather than in Command.Run, so the usual
                // summary line is still printed, carrying the exception's type and message.
                done = Crater.Undo(spot.Point, radius, out what);
            }
            catch (Exception e)
            {
                done = false;
                what = "it failed: " + e.GetType().Name + ": " + e.Message;
                WeaponsOfMassDestructionPlugin.Log.LogError("[Cmd] wmd_uncrater failed: " + e);
            }

            string line = "wmd_uncrater: " + (done ? "ground put back" : "NOTHING DONE")
                + " at " + RocketLauncher.Show(spot.Point) + " (" + spot.How + ", "
                + spot.Away.ToString("0.0", CultureInfo.InvariantCulture) + "m from the player, "
                + (radius > 0f ? "radius " + radius.ToString("0.#", CultureInfo.InvariantCulture) + "m" : "no radius given") + ")"
                + (string.IsNullOrEmpty(what) ? "" : ": " + what);
            Say(console, line);
            WeaponsOfMassDestructionPlugin.Log.LogInfo("[Cmd] " + line);
        }

        /// <summary>
        /// Where a manual blast goes, how it was placed, and how far that is from the player.
        /// </summary>
        private struct Spot
        {
            public bool Ok;
            public Vector3 Point;
            public string Surface;
            public string How;
            /// <summary>
            /// Distance from the player's feet measured across the map, ignoring height (see Flat).
            /// </summary>
            public float Away;
        }

        /// <summary>
        /// Where a blast goes for one of the commands: under the crosshair, wherever that
        /// lands (a long way along the look direction when it hits nothing), or, labelled as
        /// a rocket would do it, ahead, through the rocket's own minimums.
        /// </summary>
        private static Spot Place(Player player, float radius, bool asALaunch)
        {
            var spot = new Spot();
            // A single aim is taken, and both branches below work from it.
            Aim aim = Targeting.FindAim(player);
            Vector3 feet = player.transform.position;

            if (asALaunch)
            {
                LaunchLimits maths = RocketLauncher.Limits(radius, false);
                // Decide gets whether the crosshair hit something and how far away, plus the
                // radius and the launch limits, and returns the allowed distance together with a
                // note saying whether it moved the point.
                LaunchDecision decision = LaunchRules.Decide(
                    aim.Hit, aim.Distance, radius, maths.SafeFactor, maths.Loaded);
                if (!decision.Allowed)
                {
                    // A NoRoom refusal explains that the minimum safe distance exceeds the room
                    // available. Any other refusal is reported as an unusable radius or
                    // MinSafeDistanceFactor.
                    spot.How = decision.Note == RangeNote.NoRoom
                        ? "a blast of " + radius.ToString("0.#", CultureInfo.InvariantCulture) + " m does not fit here: it has to be at"
                          + " least " + decision.MinSafe.ToString("0.#", CultureInfo.InvariantCulture) + " m from you, and "
                          + (maths.Far ? "MaxRange only allows" : "the loaded world only has room for it out to")
                          + " " + decision.MaxRange.ToString("0.#", CultureInfo.InvariantCulture) + " m. Use a smaller radius"
                        : "the radius or the MinSafeDistanceFactor setting is not a usable number";
                    // Returned with Ok still false and no point.
                    return spot;
                }

                // fit the spot to the loaded world, as the real launch does, so the two
                // checks decide on the same point (far loading has no loaded world to fit
                // to)
                if (!maths.Far)
                {
                    decision = RocketLauncher.FitToLoaded(feet, aim, decision, radius);
                }

                // The distance is taken along the look direction from the feet and then dropped to
                // the ground, which also reports what surface is there.
                spot.Point = Targeting.Ground(feet + aim.Direction * decision.Distance, out spot.Surface);
                spot.How = decision.Note == RangeNote.TooClose ? "too close, moved out to " + decision.Distance.ToString("0.#", CultureInfo.InvariantCulture) + " m"
                         : decision.Note == RangeNote.TooFar ? "too far, pulled in to " + decision.Distance.ToString("0.#", CultureInfo.InvariantCulture) + " m"
                         : decision.Note == RangeNote.Sky ? "nothing under the crosshair, placed " + decision.Distance.ToString("0.#", CultureInfo.InvariantCulture) + " m ahead"
                         : "under the crosshair";
            }
            else
            {
                // With no hit, the point is the minimum safe distance ahead for the configured
                // BlastRadius, not the radius passed in. The factor is raised to at least 1.5, so
                // a setting of 1.2 is used as 1.5.
                Vector3 raw = aim.Hit ? aim.Point : feet + aim.Look * LaunchRules.MinSafe(
                    Settings.BlastRadius.Value, Mathf.Max(1.5f, Settings.MinSafeDistanceFactor.Value));
                spot.Point = Targeting.Ground(raw, out spot.Surface);
                spot.How = aim.Hit ? "under the crosshair" : "nothing under the crosshair, placed ahead";
            }

            // Both successful branches reach this point; only a refused launch-style placement
            // returns early.
            spot.Ok = true;
            spot.Away = Flat(spot.Point - feet);
            return spot;
        }

        /// <summary>
        /// Pieces may be joined with plus signs or commas, and the flags add up: "Looks+crater"
        /// gives Looks and Crater. Each piece is trimmed and lower-cased, so an empty piece such as
        /// the end of "looks," is an unknown word and fails the whole text.
        /// </summary>
        private static bool TryParts(string text, out BlastParts parts)
        {
            parts = BlastParts.None;
            foreach (string word in text.Split('+', ','))
            {
                switch (word.Trim().ToLowerInvariant())
                {
                    case "looks": parts |= BlastParts.Looks; break;
                    case "sweep": parts |= BlastParts.Sweep; break;
                    case "crater": parts |= BlastParts.Crater; break;
                    case "all": parts |= BlastParts.All; break;
                    // Any unknown piece sets parts to All and returns false at once, dropping the
                    // pieces already read.
                    default: parts = BlastParts.All; return false;
                }
            }
            return parts != BlastParts.None;
        }

        private static void Dump(string[] args, Terminal console)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            var lines = new List<string>();
            lines.Add("Troll Nuke 0.6.6");
            lines.Add("settings (the server's): BlastRadius=" + Settings.BlastRadius.Value.ToString("0.##", inv)
                + " ShockSpeed=" + Settings.ShockSpeed.Value.ToString("0.##", inv)
                + " MinSafeDistanceFactor=" + Settings.MinSafeDistanceFactor.Value.ToString("0.##", inv)
                + " SpawnDistance=" + Settings.SpawnDistance.Value.ToString("0.##", inv)
                + " PadHold=" + Settings.PadHold.Value.ToString("0.##", inv)
                + " FlightTime=" + Settings.FlightTime.Value.ToString("0.##", inv)
                + " ApexHeight=" + Settings.ApexHeight.Value.ToString("0.##", inv)
                + " ArcTallness=" + Settings.ArcTallness.Value.ToString("0.##", inv)
                + " LiftOffSoftness=" + Settings.LiftOffSoftness.Value.ToString("0.##", inv)
                + " FlameOverTheTop=" + Settings.FlameOverTheTop.Value.ToString("0.##", inv)
                + " EitrCost=" + Settings.EitrCost.Value.ToString("0.##", inv));
            lines.Add("settings (the server's, the blast): ObjectDamage=" + Settings.ObjectDamage.Value.ToString("0.##", inv)
                + " CreatureDamage=" + Settings.CreatureDamage.Value.ToString("0.##", inv)
                + " StructureDamage=" + Settings.StructureDamage.Value
                + " SpareTamed=" + Settings.SpareTamed.Value
                + " PlayerDamage=" + Settings.PlayerDamage.Value
                + " HurtOtherPlayers=" + Settings.HurtOtherPlayers.Value
                + " Drops=" + Settings.Drops.Value
                + " FallenTrees=" + Settings.FallenTrees.Value.ToString("0.##", inv)
                + " FarLoading=" + Settings.FarLoading.Value
                + " CraterDepth=" + Settings.CraterDepth.Value.ToString("0.##", inv)
                + " CraterRadiusFactor=" + Settings.CraterRadiusFactor.Value.ToString("0.##", inv)
                + " ScorchPaint=" + Settings.ScorchPaint.Value);
            lines.Add("settings (yours): RocketLength=" + Settings.RocketLength.Value.ToString("0.##", inv)
                + " PlumeScale=" + Settings.PlumeScale.Value.ToString("0.##", inv)
                + " TrailSeconds=" + Settings.TrailSeconds.Value.ToString("0.##", inv)
                + " CameraShake=" + Settings.CameraShake.Value.ToString("0.##", inv)
                + " FlashStrength=" + Settings.FlashStrength.Value.ToString("0.##", inv)
                + " ExplosionSize=" + Settings.ExplosionSize.Value.ToString("0.##", inv)
                + " ExplosionHeight=" + Settings.ExplosionHeight.Value.ToString("0.##", inv)
                + " BlastBudgetMs=" + Settings.BlastBudgetMs.Value.ToString("0.##", inv)
                + " BlastEffectsPerSecond=" + Settings.BlastEffectsPerSecond.Value.ToString("0.##", inv)
                + " KeepBlastSiteSeconds=" + Settings.KeepBlastSite.Value.ToString("0.##", inv)
                + " RocketStyle=" + Settings.RocketLook.Value);

            // The same limits a launch would use, computed for the configured BlastRadius, which
            // feeds every range figure below.
            LaunchLimits maths = RocketLauncher.Limits(Settings.BlastRadius.Value, true);
            int near = maths.Near;
            float resolution = maths.Blast;
            float safeFactor = maths.SafeFactor;
            float loadedRadius = LaunchRules.LoadedRadius(near);
            float loaded = maths.Loaded;
            // Deciding with no hit at distance zero gives the general minimum safe distance and
            // maximum range for this radius, whatever the crosshair is on.
            LaunchDecision what = LaunchRules.Decide(false, 0f, resolution, safeFactor, loaded);
            // "held to fit" appears when the limits report that the blast radius in use was held
            // down, and FarWhy explains why far loading is off.
            lines.Add("range: far loading " + (maths.Far ? "ON" : "off (" + maths.FarWhy + ")")
                + ", MaxRange=" + Settings.MaxRange.Value.ToString("0.##", inv) + "m, blast used="
                + resolution.ToString("0.#", inv) + "m" + (maths.Held ? " (held to fit)" : "") + "; simulation near=" + near + " zones"
                + SimulationDetail() + ", loaded for certain=" + loadedRadius.ToString("0", inv) + "m, ReachFactor="
                + Settings.ReachFactor.Value.ToString("0.##", inv) + "; min safe=" + what.MinSafe.ToString("0.#", inv)
                + "m, max range=" + what.MaxRange.ToString("0.#", inv) + "m, launch "
                + (what.Allowed ? "possible" : "REFUSED (" + LaunchRules.Tag(what.Note) + ")"));
            lines.Add(FarZones.Status());
            lines.Add(Summon.Status());
            lines.Add("state: Content.IsReady=" + Content.IsReady + " (" + Content.Describe()
                + "); RocketFlight.InFlight=" + RocketFlight.InFlight + "; world="
                + (ZNet.instance == null ? "none" : (ZNet.instance.IsServer() ? "host or single player" : "client"))
                + (ZNet.instance == null ? "" : ", clock=" + ZNet.instance.GetTimeSeconds().ToString("0.00", inv) + "s"));
            lines.Add(Blast.Status());
            lines.Add("last blast: " + (Blast.LastLine ?? "none yet in this game session"));
            // These two lines are read through reflection, so they are left out when either class
            // has no such property or keeps no text.
            AddKept(lines, "last sweep: ", typeof(BlastSweep), "LastReport");
            AddKept(lines, "last crater: ", typeof(Crater), "LastLine");

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                lines.Add("player: none (not in a world)");
            }
            else
            {
                Aim aim = Targeting.FindAim(player);
                Vector3 feet = player.transform.position;
                lines.Add("player: at " + RocketLauncher.Show(feet) + (player.InInterior() ? " INSIDE AN INTERIOR (no launch)" : "")
                    + ", " + ZoneText(feet) + "; crosshair: " + (aim.Hit ? "on " + RocketLauncher.Show(aim.Point)
                    + ", " + aim.Distance.ToString("0.0", inv) + "m away" : "on nothing (sky or not loaded)"));
                // Follows the same steps a real launch and Place take: Decide, FitToLoaded unless
                // far loading is on, then Plan, so the figures describe the launch the staff would
                // make now.
                LaunchDecision launch = LaunchRules.Decide(aim.Hit, aim.Distance, resolution, safeFactor, loaded);
                if (launch.Allowed)
                {
                    if (!maths.Far)
                    {
                        launch = RocketLauncher.FitToLoaded(feet, aim, launch, resolution);
                    }

                    LaunchPlan plan = RocketLauncher.Plan(player, aim, launch);
                    lines.Add("a launch now: lands " + launch.Distance.ToString("0.0", inv) + "m away ("
                        + LaunchRules.Tag(launch.Note) + ") at " + RocketLauncher.Show(plan.Target)
                        + " on " + plan.TargetSurface + "; pad at " + RocketLauncher.Show(plan.Pad.Point)
                        + " on " + plan.Pad.Surface + ", " + plan.Pad.Choice);
                    // A flight shorter than Blast.ArmingDistance does not arm, which is reported
                    // as a dud together with the distance it would need.
                    lines.Add("its flight: " + plan.Distance.ToString("0.0", inv) + "m from pad to landing point ("
                        + (Blast.Arms(plan.Distance, resolution) ? "it arms" : "TOO SHORT TO ARM, it needs "
                            + Blast.ArmingDistance(resolution).ToString("0.#", inv) + "m: a dud")
                        + "), apex " + plan.Apex.ToString("0.#", inv) + "m (" + plan.ApexReason
                        + "), ground known at " + plan.GroundKnown + " of " + plan.GroundAsked
                        + " points under it; its blast area is " + (Blast.AreaLoaded(plan.Target, resolution)
                            ? "loaded" : maths.Far ? "not loaded yet (a launch loads it)" : "NOT FULLY LOADED (explosion only)"));
                }
                else
                {
                    lines.Add("a launch now: " + LaunchRules.Message(launch, maths.Far));
                }
            }

            foreach (string line in lines)
            {
                Say(console, line);
            }
            WeaponsOfMassDestructionPlugin.Log.LogInfo("[Cmd] wmd_dump: " + string.Join(" | ", lines));
        }

        /// <summary>
        /// Whatever a section of a diagnostic throws is reported in a line and nothing else
        /// stops.
        /// </summary>
        private static string Guarded(string what, Func<string> text)
        {
            try
            {
                // A null result becomes "<what>: nothing to say", so the caller always gets a
                // string to split.
                return text() ?? what + ": nothing to say";
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogError("[Cmd] the " + what + " description failed: " + e);
                return what + ": could not be described (" + e.GetType().Name + ": " + e.Message + ")";
            }
        }

        /// <summary>
        /// The line a diagnostic class keeps about its own last work, read through reflection:
        /// a missing property or an empty line is simply left out.
        /// </summary>
        private static void AddKept(List<string> lines, string label, System.Type holder, string property)
        {
            try
            {
                // Both public and non-public static properties are found; GetValue(null) reads the
                // static value. A value that is not a string, or is empty, is skipped.
                PropertyInfo info = holder.GetProperty(property,
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                if (info != null && info.GetValue(null) is string kept && kept.Length > 0)
                {
                    lines.Add(label + kept);
                }
            }
            catch (Exception)
            {
                // optional; never let this break the dump
            }
        }

        /// <summary>
        /// Adds a text of several lines one line at a time, leaving out empty ones.
        /// </summary>
        private static void AddLines(List<string> lines, string text)
        {
            // Splitting on newlines and trimming trailing carriage returns and spaces handles text
            // with either line ending; leading spaces are kept.
            foreach (string part in text.Split('\n'))
            {
                string line = part.TrimEnd('\r', ' ');
                if (line.Length > 0)
                {
                    lines.Add(line);
                }
            }
        }

        private static string SimulationDetail()
        {
            // Reading the synced simulation distance is guarded, so the dump still prints its
            // range line if the read throws.
            try
            {
                if (ZNet.instance == null)
                {
                    return " (no world: the game's default)";
                }

                SimulationDistance detail = ZNet.instance.GetSyncedSimulationDistance();
                return " (far=" + detail.FarSimulationDistance + (detail.IsClassic ? ", classic square" : ", disc") + ")";
            }
            catch (Exception)
            {
                return " (could not be read: the game's default)";
            }
        }

        /// <summary>
        /// Where the player's own feet are, by the game's zone grid: zones stand side by side,
        /// 64 m apart, and the edge of a zone is 32 m from its middle.
        /// </summary>
        private static string ZoneText(Vector3 feet)
        {
            // Zone centres sit on multiples of 64, and adding 32 before flooring puts each zone's
            // edges halfway between them. For example, x = 100 gives floor(132/64) = 2, and dx =
            // 100 - 128 = -28, printed as "28 m west"; z = -40 gives floor(-8/64) = -1, and dy =
            // -40 + 64 = 24, printed as "24 m north".
            int zx = Mathf.FloorToInt((feet.x + 32f) / 64f);
            int zy = Mathf.FloorToInt((feet.z + 32f) / 64f);
            float dx = feet.x - zx * 64f;
            float dy = feet.z - zy * 64f;
            return "zone (" + zx + "," + zy + "), " + Mathf.Abs(dx).ToString("0", CultureInfo.InvariantCulture) + " m "
                + (dx >= 0f ? "east" : "west") + " and " + Mathf.Abs(dy).ToString("0", CultureInfo.InvariantCulture) + " m "
                + (dy >= 0f ? "north" : "south") + " of its centre (the edge is 32 m out)";
        }

        /// <summary>
        /// Metres on the map only: height is discarded before the length is taken, so a vector
        /// with any height still measures across it.
        /// </summary>
        private static float Flat(Vector3 offset)
        {
            // For example, an offset of (3, 5, 4) measures 5.
            offset.y = 0f;
            return offset.magnitude;
        }

        private static bool TryNumber(string text, out float value)
        {
            // Parsing uses the invariant culture with NumberStyles.Float, so "2.5" and "1e3"
            // parse, while "2,5" does not, since thousands separators are not allowed. NaN,
            // infinities and values too large for a float are rejected.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static void Say(Terminal console, string line)
        {
            // With a null terminal nothing is printed, and only the log lines written by the
            // caller remain.
            if (console != null)
            {
                console.AddString(line);
            }
        }
    }
}
