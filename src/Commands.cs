/*
 * Registers console commands through Jotunn's CommandManager to give the rocket staff, launch,
 * summon, scan, blast, dig and refill craters, and dump settings and state. Each command is a
 * private Command object that hands the typed tokens and the Terminal to one static handler here.
 * The handlers share a few helpers: TryNumber reads finite numbers in invariant culture, Place
 * turns the crosshair into a ground point plus a reason text, and Say writes back when a Terminal
 * is present. The handlers that change the world first check Blast.SweepRunning, and Detonate also
 * checks for an interior, before calling Blast or Crater. Results go to the console and to the
 * plugin log.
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
    public static class Commands
    {
        /// <summary>
        /// Set before the try block, so a second Register call returns without adding the commands
        /// again, even when the first attempt threw partway.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Tab-completion words for wmd_boom, passed to Command as its options; TryParts reads the
        /// same four words, alone or joined by '+' or ','.
        /// </summary>
        private static readonly string[] PartWords =
        {
            "looks", "sweep", "crater", "all",
        };

        /// <summary>
        /// Completion word shared by wmd_give and wmd_summon; SaysBig finds it at any position
        /// among the arguments.
        /// </summary>
        private static readonly string[] BigWord =
        {
            "big",
        };

        /// <summary>
        /// Adds eight commands; the bool after each help text becomes IsCheat, so wmd_scan and
        /// wmd_dump are the only two registered with false.
        /// </summary>
        public static void Register()
        {
            if (_registered) return;
            _registered = true;
            // An exception here stops the remaining AddConsoleCommand calls; commands already
            // added stay registered, and the error is only written to the log.
            try
            {
                CommandManager console = CommandManager.Instance;
                console.AddConsoleCommand(new Command("wmd_give",
                    "[big] - puts a Rocket Staff in your inventory; with \"big\", the big troll's staff", true,
                    Give, BigWord));
                console.AddConsoleCommand(new Command("wmd_launch",
                    "[range] [big] - launches a rocket without the staff: at the crosshair, or that many metres along the look direction; with \"big\", the big troll",
                    true, Launch));
                console.AddConsoleCommand(new Command("wmd_scan",
                    "[radius] - what a blast of that radius under the crosshair would find and do. Changes nothing",
                    false, Scan));
                console.AddConsoleCommand(new Command("wmd_boom",
                    "[radius] [looks|sweep|crater|all] - the blast alone, under the crosshair, without a rocket. All of it unless you name a part. CHANGES THE WORLD for good",
                    true, Boom, PartWords));
                console.AddConsoleCommand(new Command("wmd_crater",
                    "[radius] - digs the crater of a blast of that radius under the crosshair and nothing else. CHANGES THE WORLD for good",
                    true, DigCrater));
                console.AddConsoleCommand(new Command("wmd_uncrater",
                    "[radius] - puts the ground of the crater under the crosshair back as it was. With a radius, where no crater is remembered: the ground within that many metres back to how the world was generated. Trees and buildings do not come back",
                    true, FillCrater));
                console.AddConsoleCommand(new Command("wmd_dump",
                    "prints the rocket and blast settings, ranges and state, and writes them to the log", false, Dump));
                console.AddConsoleCommand(new Command("wmd_summon",
                    "[big|sub|titan] - has the troll bring you a Rocket Staff as if you had shouted the phrase, without shouting and without the wait between two deliveries; with \"big\", the big troll and his staff; with \"sub\", the troll submarine (near deep water); with \"titan\", the Troll Titan (on open ground)",
                    true, Deliver, BigWord));
            }
            catch (Exception ex)
            {
                WeaponsOfMassDestructionPlugin.Log.LogError("[Cmd] console commands could not be registered: " + ex);
            }
        }

        // "wmd_give [big]": puts the staff in the player's inventory - the small one, or the big troll's.
        private static void Give(string[] args, Terminal console)
        {
            Player player = Player.m_localPlayer;
            // With no local player, for example at the main menu, the handler answers and stops
            // before touching the inventory.
            if (player == null) { Say(console, "wmd_give: enter a world first."); return; }

            bool big = SaysBig(args);
            // big selects both the item name looked up and the readiness flag checked below, so
            // the small and big staff are gated separately.
            string item = Content.NameOf(big);
            string which = big ? "Big Rocket Staff" : "Rocket Staff";
            // Refused unless the matching content reports ready and ObjectDB knows the prefab by
            // that name; the console text includes Content.Describe so the reason is visible
            // without opening the log.
            if (!(big ? Content.BigReady : Content.IsReady) || ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(item) == null)
            {
                Say(console, "wmd_give: the " + which + " is not available: " + Content.Describe());
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Cmd] wmd_give refused: " + Content.Describe());
                return;
            }
            // A null result from AddItem is taken to mean the staff did not fit; nothing is
            // dropped on the ground in that case.
            if (player.GetInventory().AddItem(item, 1, 1, 0, 0L, "", true, true) == null)
            {
                Say(console, "wmd_give: no room in your inventory.");
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Cmd] wmd_give: inventory full, nothing added.");
                return;
            }
            Say(console, "wmd_give: " + which + " added. Equip it, point somewhere far and use the primary attack.");
            WeaponsOfMassDestructionPlugin.Log.LogInfo("[Cmd] wmd_give: " + which + " added to the inventory.");
        }

        // True when any argument is "big", in any case, wherever it was put.
        private static bool SaysBig(string[] args)
        {
            // The null test sits in the loop condition, so a null array reads as no "big"; for
            // example ["300", "BIG"] gives true.
            for (int i = 0; args != null && i < args.Length; i++)
            {
                if (string.Equals(args[i], "big", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // "wmd_launch [range] [big]": fires a rocket without the staff, at the crosshair or that many metres
        // along the look direction. "big" flies the big troll's rocket instead.
        private static void Launch(string[] args, Terminal console)
        {
            // Left null when no distance is typed, which the help text describes as firing at the
            // crosshair.
            float? range = null;
            bool big = SaysBig(args);
            // Only the first token can be a range, and a leading "big" means there is none:
            // "wmd_launch 300 big" flies 300 m with the big troll, while "wmd_launch big 300"
            // fires at the crosshair and the 300 is not read.
            if (args.Length > 0 && !string.Equals(args[0], "big", StringComparison.OrdinalIgnoreCase))
            {
                float requested;
                if (!TryNumber(args[0], out requested))
                {
                    Say(console, "wmd_launch: \"" + args[0] + "\" is not a distance. Use: wmd_launch [range in metres] [big]");
                    return;
                }
                range = requested;
            }

            string status;
            bool fired = RocketLauncher.Fire(Player.m_localPlayer, range, 0, big ? "console, the big troll" : "console", big, out status);
            // Fire fills status whether it launches or not; "(nothing launched)" is appended only
            // when it returns false.
            Say(console, "wmd_launch: " + status + (fired ? "" : " (nothing launched)"));
        }

        // "wmd_summon [big|sub|titan]": has the troll bring the staff as if the phrase had been shouted -
        // the small one, the big one, the troll submarine that surfaces near deep water, or the Troll
        // Titan that rises on open ground.
        private static void Deliver(string[] args, Terminal console)
        {
            // Checked in order titan, then sub, then the staff troll, so "wmd_summon sub titan"
            // brings the titan only, and "big" is ignored whenever titan or sub is also typed.
            if (args != null && Array.Exists(args, a => string.Equals(a, "titan", StringComparison.OrdinalIgnoreCase)))
            {
                string ts;
                bool tgone = TrollTitan.TryBegin(Player.m_localPlayer, true, "console", out ts);
                Say(console, "wmd_summon titan: " + ts + (tgone ? "" : " (nothing comes)"));
                return;
            }
            if (args != null && Array.Exists(args, a => string.Equals(a, "sub", StringComparison.OrdinalIgnoreCase)))
            {
                string subStatus;
                bool subGone = TrollSub.TryBegin(Player.m_localPlayer, true, "console", out subStatus);
                Say(console, "wmd_summon sub: " + subStatus + (subGone ? "" : " (nothing comes)"));
                return;
            }

            bool big = SaysBig(args);
            string status;
            bool gone = Summon.TryBegin(Player.m_localPlayer, true, true, "console", big, out status);
            // The distance comes from TrollStackRules.Wider on SpawnDistance, as Summon looks for the
            // big one's spot, so the message follows whichever troll was sent.
            Say(console, "wmd_summon: " + status +
                (gone ? " He lands about " + (big ? TrollStackRules.Wider(Settings.SpawnDistance.Value) : Settings.SpawnDistance.Value).ToString("0", CultureInfo.InvariantCulture) + " m in front of you." : " (nothing sent)"));
        }

        // "wmd_scan [radius]": what a blast of that radius placed under the crosshair would find and do.
        // Changes nothing.
        private static void Scan(string[] args, Terminal console)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Say(console, "wmd_scan: enter a world first."); return; }

            // Starts from the configured BlastRadius; TryNumber overwrites radius even when
            // parsing fails, which is why a bad token returns instead of falling back to the
            // setting. Zero and negative radii are refused too.
            float radius = Settings.BlastRadius.Value;
            if (args.Length > 0 && (!TryNumber(args[0], out radius) || radius <= 0f))
            {
                Say(console, "wmd_scan: \"" + args[0] + "\" is not a radius. Use: wmd_scan [radius in metres]");
                return;
            }

            // Where a blast of this radius would go off: first placed as a launch would place it,
            // and where that is refused, simply under the crosshair.
            Spot spot = Place(player, radius, true);
            // refusal keeps the launch-rule reason so the report can say wmd_boom would refuse it,
            // while the rest of the scan still describes the plain crosshair spot.
            string refusal = null;
            if (!spot.Ok)
            {
                refusal = spot.How;
                spot = Place(player, radius, false);
            }

            var lines = new List<string>();
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "wmd_scan: a blast of radius {0:0.#} m {1} at {2} on {3}, {4:0.0} m from you. Nothing is changed.",
                radius, spot.How, RocketLauncher.Show(spot.Point), spot.Surface, spot.Away));
            if (refusal != null) lines.Add("wmd_boom would refuse it: " + refusal);
            // Blast.Describe is added directly; the next two descriptions go through Guarded, so
            // one of them throwing still leaves the others in the answer.
            lines.Add(Blast.Describe(spot.Point, radius));
            AddLines(lines, Guarded("scan", () => BlastScan.Describe(spot.Point, radius)));
            AddLines(lines, Guarded("crater", () => Crater.Describe(spot.Point, radius)));

            // Each line is written to the console on its own, while the log gets all of them
            // joined by " | " as a single entry.
            foreach (string line in lines) Say(console, line);
            WeaponsOfMassDestructionPlugin.Log.LogInfo("[Cmd] " + string.Join(" | ", lines));
        }

        // "wmd_boom [radius] [looks|sweep|crater|all]": the blast alone - no rocket - where the player is
        // looking, by default all of it. Changes the world.
        private static void Boom(string[] args, Terminal console)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Say(console, "wmd_boom: enter a world first."); return; }

            float radius = Settings.BlastRadius.Value;
            BlastParts parts = BlastParts.All;
            // Tokens may come in any order and later ones win: "wmd_boom 50 crater 80" digs with
            // radius 80, and any token that is neither a number nor a part word stops the command
            // before anything happens.
            foreach (string word in args)
            {
                float asNumber;
                if (TryNumber(word, out asNumber))
                {
                    // Zero or a negative number is refused outright instead of falling back to the
                    // configured radius.
                    if (asNumber <= 0f)
                    {
                        Say(console, "wmd_boom: the radius must be more than 0. Use: wmd_boom [radius in metres] [looks|sweep|crater|all]");
                        return;
                    }
                    radius = asNumber;
                    continue;
                }
                BlastParts asParts;
                // A failed TryParts sets asParts to All, but it is discarded here because the
                // token is then reported as invalid.
                if (TryParts(word, out asParts)) { parts = asParts; continue; }

                Say(console, "wmd_boom: \"" + word + "\" is neither a radius nor a part. Use: wmd_boom [radius in metres] [looks|sweep|crater|all]");
                return;
            }

            Detonate("wmd_boom", player, radius, parts, console);
        }

        // "wmd_crater [radius]": digs the crater of a blast and nothing else, where the player is looking.
        // Changes the world.
        private static void DigCrater(string[] args, Terminal console)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Say(console, "wmd_crater: enter a world first."); return; }

            float radius = Settings.BlastRadius.Value;
            if (args.Length > 0 && (!TryNumber(args[0], out radius) || radius <= 0f))
            {
                // The typed value is the blast radius, not the crater's; the help line shows
                // CraterRadiusFactor so the user can see how wide the dug crater comes out.
                Say(console, "wmd_crater: \"" + args[0] + "\" is not a radius. Use: wmd_crater [blast radius in metres] (the crater is " +
                    Settings.CraterRadiusFactor.Value.ToString("0.##", CultureInfo.InvariantCulture) + " of that wide)");
                return;
            }

            // Goes through Detonate with the crater part only, so it is placed without the launch
            // range rules and refused only while a sweep runs or from an interior.
            Detonate("wmd_crater", player, radius, BlastParts.Crater, console);
        }

        // Fires a blast for wmd_boom and wmd_crater where the player is looking. Parts that change the world
        // are refused while the last blast is still applied and from inside an interior.
        private static void Detonate(string name, Player player, float radius, BlastParts parts, Terminal console)
        {
            // Looks alone does not count as changing the world, so "wmd_boom 40 looks" still runs
            // while a sweep is applying and from inside an interior.
            bool worldChanges = (parts & (BlastParts.Sweep | BlastParts.Crater)) != 0;
            if (worldChanges && Blast.SweepRunning)
            {
                Say(console, name + ": the last blast is still being applied. Try again in a moment. (nothing done)");
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Cmd] " + name + " refused: the last blast is still being applied.");
                return;
            }
            if (worldChanges && player.InInterior())
            {
                Say(console, name + ": not from inside a dungeon. (nothing done)");
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Cmd] " + name + " refused: the player is in an interior.");
                return;
            }

            // Only a blast that includes the sweep is placed by the launch range rules; crater or
            // looks alone go straight under the crosshair with no minimum safe distance.
            Spot spot = Place(player, radius, (parts & BlastParts.Sweep) != 0);
            if (!spot.Ok)
            {
                Say(console, name + ": " + spot.How + " (nothing done)");
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Cmd] " + name + " refused: " + spot.How);
                return;
            }

            // TryNow can still decline after placement; its how text is shown either way, prefixed
            // with NOTHING DONE when it returns false.
            bool ok = Blast.TryNow(spot.Point, radius, parts, out string how);
            string line = string.Format(CultureInfo.InvariantCulture, "{0}: {1}, {2} at {3} on {4}, radius={5:0.#}m, {6:0.0}m from the player: ",
                    name, Blast.PartsName(parts), spot.How, RocketLauncher.Show(spot.Point), spot.Surface, radius, spot.Away) +
                (ok ? how : "NOTHING DONE, " + how);
            Say(console, line);
            WeaponsOfMassDestructionPlugin.Log.LogInfo("[Cmd] " + line);
        }

        // "wmd_uncrater [radius]": puts the ground of the crater under the crosshair back as it was; with a
        // radius, where no crater is remembered, the ground within that many metres back to how the world
        // was generated. Changes the world.
        private static void FillCrater(string[] args, Terminal console)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Say(console, "wmd_uncrater: enter a world first."); return; }

            // Zero stands for no radius typed; it is passed on to Crater.Undo as is, and the
            // report then says "no radius given".
            float radius = 0f;
            if (args.Length > 0 && (!TryNumber(args[0], out radius) || radius <= 0f))
            {
                Say(console, "wmd_uncrater: \"" + args[0] + "\" is not a radius. Use: wmd_uncrater [radius in metres]");
                return;
            }

            // Refused while the last blast is still being applied, as Detonate refuses its
            // world-changing parts.
            if (Blast.SweepRunning)
            {
                Say(console, "wmd_uncrater: the last blast is still being applied. Try again in a moment. (nothing done)");
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Cmd] wmd_uncrater refused: the last blast is still being applied.");
                return;
            }

            // Placed without launch rules, where the radius argument is not read: the spot is the
            // crosshair point, or, when nothing is hit, a minimum safe distance ahead worked out
            // from the configured BlastRadius.
            Spot spot = Place(player, radius, false);

            bool ok;
            string detail;
            // An exception from Undo becomes a failed result with its type and message in the
            // line, so the console still gets an answer and the full trace goes to the log.
            try
            {
                ok = Crater.Undo(spot.Point, radius, out detail);
            }
            catch (Exception ex)
            {
                ok = false;
                detail = "it failed: " + ex.GetType().Name + ": " + ex.Message;
                WeaponsOfMassDestructionPlugin.Log.LogError("[Cmd] wmd_uncrater failed: " + ex);
            }

            // The reason from Undo is appended after a colon only when it is non-empty.
            string line = string.Format(CultureInfo.InvariantCulture, "wmd_uncrater: {0} at {1} ({2}, {3:0.0}m from the player, {4})",
                    ok ? "ground put back" : "NOTHING DONE", RocketLauncher.Show(spot.Point), spot.How, spot.Away,
                    radius > 0f ? "radius " + radius.ToString("0.#", CultureInfo.InvariantCulture) + "m" : "no radius given") +
                (string.IsNullOrEmpty(detail) ? "" : ": " + detail);

            Say(console, line);
            WeaponsOfMassDestructionPlugin.Log.LogInfo("[Cmd] " + line);
        }

        /// <summary>
        /// Collects every report line into one list, then writes each to the console and the whole
        /// list, joined, to the log once.
        /// </summary>
        private static void Dump(string[] args, Terminal console)
        {
            var lines = new List<string>();
            lines.Add("Troll Nuke 1.1.1");
            // Each group is read straight from Settings when the command runs; the labels only
            // sort the values into shared blast-and-flight figures and local look-and-budget
            // figures.
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "settings (the server's): BlastRadius={0:0.##} ShockSpeed={1:0.##} MinSafeDistanceFactor={2:0.##} SpawnDistance={3:0.##} PadHold={4:0.##} FlightTime={5:0.##} ApexHeight={6:0.##} ArcTallness={7:0.##} LiftOffSoftness={8:0.##} FlameOverTheTop={9:0.##} EitrCost={10:0.##}",
                Settings.BlastRadius.Value, Settings.ShockSpeed.Value, Settings.MinSafeDistanceFactor.Value,
                Settings.SpawnDistance.Value, Settings.PadHold.Value,
                Settings.FlightTime.Value, Settings.ApexHeight.Value, Settings.ArcTallness.Value,
                Settings.LiftOffSoftness.Value, Settings.FlameOverTheTop.Value, Settings.EitrCost.Value));
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "settings (the server's, the blast): ObjectDamage={0:0.##} CreatureDamage={1:0.##} StructureDamage={2} SpareTamed={3} PlayerDamage={4} HurtOtherPlayers={5} Drops={6} FallenTrees={7:0.##} FarLoading={8} CraterDepth={9:0.##} CraterRadiusFactor={10:0.##} CraterUnderWater={11:0.##} ScorchPaint={12}",
                Settings.ObjectDamage.Value, Settings.CreatureDamage.Value, Settings.StructureDamage.Value,
                Settings.SpareTamed.Value, Settings.PlayerDamage.Value, Settings.HurtOtherPlayers.Value,
                Settings.Drops.Value, Settings.FallenTrees.Value, Settings.FarLoading.Value,
                Settings.CraterDepth.Value, Settings.CraterRadiusFactor.Value, Settings.CraterUnderWater.Value,
                Settings.ScorchPaint.Value));
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "settings (yours): RocketLength={0:0.##} PlumeScale={1:0.##} TrailSeconds={2:0.##} CameraShake={3:0.##} FlashStrength={4:0.##} ExplosionSize={5:0.##} ExplosionHeight={6:0.##} BlastBudgetMs={7:0.##} BlastEffectsPerSecond={8:0.##} KeepBlastSiteSeconds={9:0.##} RocketStyle={10}",
                Settings.RocketLength.Value, Settings.PlumeScale.Value, Settings.TrailSeconds.Value,
                Settings.CameraShake.Value, Settings.FlashStrength.Value,
                Settings.ExplosionSize.Value, Settings.ExplosionHeight.Value,
                Settings.BlastBudgetMs.Value, Settings.BlastEffectsPerSecond.Value, Settings.KeepBlastSite.Value,
                Settings.RocketLook.Value));

            // Range figures start from the configured BlastRadius; limits.Blast is the radius
            // actually used, and the line marks it "(held to fit)" when Held is set.
            LaunchLimits limits = RocketLauncher.Limits(Settings.BlastRadius.Value, true);
            int near = limits.Near;
            float radius = limits.Blast;
            float safeFactor = limits.SafeFactor;
            // The radius the game keeps loaded for this many near zones, shown beside
            // limits.Loaded, the distance used for the decision.
            float loadedRange = LaunchRules.LoadedRadius(near);
            float loadedSurely = limits.Loaded;
            // Decided as for a shot with nothing under the crosshair, so the line gives the
            // general minimum safe distance and maximum range for the setting, independent of the
            // current aim.
            LaunchDecision modeLogic = LaunchRules.Decide(false, 0f, radius, safeFactor, loadedSurely);
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "range: far loading {0}, MaxRange={1:0.##}m, blast used={2:0.#}m{3}; simulation near={4} zones{5}, loaded for certain={6:0}m, ReachFactor={7:0.##}; min safe={8:0.#}m, max range={9:0.#}m, launch {10}",
                limits.Far ? "ON" : "off (" + limits.FarWhy + ")", Settings.MaxRange.Value, radius,
                limits.Held ? " (held to fit)" : "", near, SimulationDetail(),
                loadedRange, Settings.ReachFactor.Value,
                modeLogic.MinSafe, modeLogic.MaxRange, modeLogic.Allowed ? "possible" : "REFUSED (" + LaunchRules.Tag(modeLogic.Note) + ")"));
            lines.Add(FarZones.Status());
            lines.Add(Summon.Status());

            ZNet world = ZNet.instance;
            // With no ZNet the world reads "none" and the clock part is left out; otherwise
            // IsServer picks between host or single player and client.
            lines.Add(string.Format(CultureInfo.InvariantCulture, "state: Content.IsReady={0} ({1}); RocketFlight.InFlight={2}; world={3}{4}",
                Content.IsReady, Content.Describe(), RocketFlight.InFlight,
                world == null ? "none" : (world.IsServer() ? "host or single player" : "client"),
                world == null ? "" : string.Format(CultureInfo.InvariantCulture, ", clock={0:0.00}s", world.GetTimeSeconds())));
            lines.Add(Blast.Status());
            lines.Add("last blast: " + (Blast.LastLine ?? "none yet in this game session"));
            // Read by reflection, so a line is added only when that static string property exists
            // and is non-empty; a missing property or any error adds nothing.
            AddKept(lines, "last sweep: ", typeof(BlastSweep), "LastReport");
            AddKept(lines, "last crater: ", typeof(Crater), "LastLine");

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                lines.Add("player: none (not in a world)");
            }
            else
            {
                Vector3 feet = player.transform.position;
                // The same aim Place uses, so the crosshair line here matches where wmd_scan or
                // wmd_boom would put a blast.
                Aim aim = Targeting.FindAim(player);
                lines.Add(string.Format(CultureInfo.InvariantCulture, "player: at {0}{1}, {2}; crosshair: {3}",
                    RocketLauncher.Show(feet), player.InInterior() ? " INSIDE AN INTERIOR (no launch)" : "", ZoneText(feet),
                    aim.Hit ? "on " + RocketLauncher.Show(aim.Point) + string.Format(CultureInfo.InvariantCulture, ", {0:0.0}m away", aim.Distance) : "on nothing (sky or not loaded)"));

                // The launch a shot at the crosshair would make now, planned the way a rocket plans it.
                LaunchDecision modeHere = LaunchRules.Decide(aim.Hit, aim.Distance, radius, safeFactor, loadedSurely);
                if (modeHere.Allowed)
                {
                    // Without far loading the decision is fitted to the loaded world from the
                    // feet, the same step Place takes, before the plan is built.
                    if (!limits.Far) modeHere = RocketLauncher.FitToLoaded(feet, aim, modeHere, radius);
                    LaunchPlan plan = RocketLauncher.Plan(player, aim, modeHere);
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "a launch now: lands {0:0.0}m away ({1}) at {2} on {3}; pad at {4} on {5}, {6}",
                        modeHere.Distance, LaunchRules.Tag(modeHere.Note), RocketLauncher.Show(plan.Target), plan.TargetSurface,
                        RocketLauncher.Show(plan.Pad.Point), plan.Pad.Surface, plan.Pad.Choice));
                    // Arms compares the pad-to-landing distance with ArmingDistance for this
                    // radius; a shorter flight is reported as a dud along with the distance it
                    // would need.
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "its flight: {0:0.0}m from pad to landing point ({1}), apex {2:0.#}m ({3}), ground known at {4} of {5} points under it; its blast area is {6}",
                        plan.Distance, Blast.Arms(plan.Distance, radius) ? "it arms" : "TOO SHORT TO ARM, it needs " + Blast.ArmingDistance(radius).ToString("0.#", CultureInfo.InvariantCulture) + "m: a dud",
                        plan.Apex, plan.ApexReason, plan.GroundKnown, plan.GroundAsked,
                        Blast.AreaLoaded(plan.Target, radius) ? "loaded" : (limits.Far ? "not loaded yet (a launch loads it)" : "NOT FULLY LOADED (explosion only)")));
                }
                else
                {
                    // When the decision is refused, LaunchRules.Message explains why, worded by
                    // whether far loading is on.
                    lines.Add("a launch now: " + LaunchRules.Message(modeHere, limits.Far));
                }
            }

            foreach (string line in lines) Say(console, line);
            WeaponsOfMassDestructionPlugin.Log.LogInfo("[Cmd] wmd_dump: " + string.Join(" | ", lines));
        }

        // Where a blast of this radius placed under the crosshair would go off, on the ground. forLaunch
        // applies the launch's range rules and refuses where a launch would be refused; otherwise it is
        // under the crosshair, or a safe distance ahead when nothing is hit.
        private static Spot Place(Player player, float blastRadius, bool forLaunch)
        {
            var spot = default(Spot);
            Aim aim = Targeting.FindAim(player);
            Vector3 feet = player.transform.position;

            if (forLaunch)
            {
                LaunchLimits limits = RocketLauncher.Limits(blastRadius, false);
                LaunchDecision logic = LaunchRules.Decide(aim.Hit, aim.Distance, blastRadius, limits.SafeFactor, limits.Loaded);
                if (!logic.Allowed)
                {
                    // NoRoom means the minimum safe distance lies beyond the allowed range, and
                    // the message names which limit applies; any other refusal is put down to an
                    // unusable radius or safety factor.
                    spot.How = logic.Note == RangeNote.NoRoom
                        ? string.Format(CultureInfo.InvariantCulture, "a blast of {0:0.#} m does not fit here: it has to be at least {1:0.#} m from you, and {2} {3:0.#} m. Use a smaller radius", blastRadius, logic.MinSafe, limits.Far ? "MaxRange only allows" : "the loaded world only has room for it out to", logic.MaxRange)
                        : "the radius or the MinSafeDistanceFactor setting is not a usable number";
                    return spot;
                }
                // Without far loading the distance may be shortened to keep the blast inside the
                // loaded world, before the point is computed from it.
                if (!limits.Far) logic = RocketLauncher.FitToLoaded(feet, aim, logic, blastRadius);
                // The point is Distance metres along aim.Direction from the feet, then dropped
                // onto the ground by Targeting.Ground, which also names the surface found.
                spot.Point = Targeting.Ground(feet + aim.Direction * logic.Distance, out spot.Surface);
                switch (logic.Note)
                {
                    case RangeNote.TooClose: spot.How = string.Format(CultureInfo.InvariantCulture, "too close, moved out to {0:0.#} m", logic.Distance); break;
                    case RangeNote.TooFar: spot.How = string.Format(CultureInfo.InvariantCulture, "too far, pulled in to {0:0.#} m", logic.Distance); break;
                    case RangeNote.Sky: spot.How = string.Format(CultureInfo.InvariantCulture, "nothing under the crosshair, placed {0:0.#} m ahead", logic.Distance); break;
                    default: spot.How = "under the crosshair"; break;
                }
            }
            else
            {
                // Without a hit the spot is a minimum safe distance along aim.Look, using the
                // configured BlastRadius rather than the requested one and a safety factor of at
                // least 1.5.
                Vector3 wanted = aim.Hit ? aim.Point : feet + aim.Look * LaunchRules.MinSafe(Settings.BlastRadius.Value, Mathf.Max(1.5f, Settings.MinSafeDistanceFactor.Value));
                spot.Point = Targeting.Ground(wanted, out spot.Surface);
                spot.How = aim.Hit ? "under the crosshair" : "nothing under the crosshair, placed ahead";
            }

            // Only the refused launch case above leaves Ok false; every path that reaches here
            // counts as placed.
            spot.Ok = true;
            // Away is the horizontal distance only: a point 30 m east, 40 m north and 20 m lower
            // reads 50 m.
            spot.Away = Flat(spot.Point - feet);
            return spot;
        }

        // Part names as wmd_boom reads them, "+" or "," between them - "sweep+crater" is the crater without the looks.
        private static bool TryParts(string text, out BlastParts parts)
        {
            // Each piece is ORed in: "sweep+crater" gives Sweep and Crater, "looks,all" gives All.
            // Any unknown or empty piece, such as the trailing one in "sweep+", sets All and
            // returns false.
            parts = BlastParts.None;
            foreach (string one in text.Split(new[] { '+', ',' }))
            {
                switch (one.Trim().ToLowerInvariant())
                {
                    case "looks": parts |= BlastParts.Looks; break;
                    case "sweep": parts |= BlastParts.Sweep; break;
                    case "crater": parts |= BlastParts.Crater; break;
                    case "all": parts |= BlastParts.All; break;
                    default: parts = BlastParts.All; return false;
                }
            }
            return parts != BlastParts.None;
        }

        // Which 64 m zone the feet are in, and where in it relative to its centre.
        private static string ZoneText(Vector3 feet)
        {
            // Zones are 64 m squares centred on multiples of 64, hence the +32 shift before
            // flooring: x = 40 gives column floor(72/64) = 1, and 40 - 64 = -24, so 24 m west of
            // that zone's centre.
            int column = Mathf.FloorToInt((feet.x + 32f) / 64f);
            int row = Mathf.FloorToInt((feet.z + 32f) / 64f);
            float x = feet.x - column * 64f;
            float z = feet.z - row * 64f;
            return string.Format(CultureInfo.InvariantCulture,
                "zone ({0},{1}), {2:0} m {3} and {4:0} m {5} of its centre (the edge is 32 m out)",
                column, row, Mathf.Abs(x), x >= 0f ? "east" : "west", Mathf.Abs(z), z >= 0f ? "north" : "south");
        }

        // A report section, so one section failing does not take the rest of the answer with it.
        private static string Guarded(string what, Func<string> text)
        {
            try
            {
                // A null description becomes "what: nothing to say", so the caller never gets a
                // null line.
                return text() ?? what + ": nothing to say";
            }
            catch (Exception ex)
            {
                // The full exception goes to the log while the returned line carries only its type
                // and message, keeping the console answer short.
                WeaponsOfMassDestructionPlugin.Log.LogError("[Cmd] the " + what + " description failed: " + ex);
                return what + ": could not be described (" + ex.GetType().Name + ": " + ex.Message + ")";
            }
        }

        // Adds the text a static property of the given type holds, if it exists and is not empty.
        private static void AddKept(List<string> lines, string label, Type holder, string property)
        {
            try
            {
                // Public and non-public statics are both searched; a value that is not a string
                // reads as null and is skipped.
                PropertyInfo remembered = holder.GetProperty(property, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                string text = remembered == null ? null : remembered.GetValue(null, null) as string;
                if (!string.IsNullOrEmpty(text)) lines.Add(label + text);
            }
            catch (Exception)
            {
            }
        }

        // A line per non-empty line in a report.
        private static void AddLines(List<string> lines, string text)
        {
            // Splits on '\n' and trims trailing '\r' and spaces, so Windows line endings and blank
            // lines leave no empty console rows.
            foreach (string one in text.Split('\n'))
            {
                string trimmed = one.TrimEnd('\r', ' ');
                if (trimmed.Length > 0) lines.Add(trimmed);
            }
        }

        // The simulation distance this world runs on, for the dump.
        private static string SimulationDetail()
        {
            try
            {
                // Each result starts with a space and sits in parentheses, as it is appended
                // straight after the near zone count in the range line.
                if (ZNet.instance == null) return " (no world: the game's default)";
                SimulationDistance got = ZNet.instance.GetSyncedSimulationDistance();
                return string.Format(CultureInfo.InvariantCulture, " (far={0}{1})",
                    got.FarSimulationDistance, got.IsClassic ? ", classic square" : ", disc");
            }
            catch (Exception)
            {
                return " (could not be read: the game's default)";
            }
        }

        /// <summary>
        /// Horizontal length of an offset with its height dropped: (3, 10, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 offset)
        {
            offset.y = 0f;
            return offset.magnitude;
        }

        /// <summary>
        /// Invariant culture, so "2.5" reads the same on every locale and "2,5" fails; NaN and
        /// infinities that parse from text are rejected as well.
        /// </summary>
        private static bool TryNumber(string text, out float value)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static void Say(Terminal console, string line)
        {
            // A null Terminal drops the line; the handlers still write their own log entries.
            if (console != null) console.AddString(line);
        }

        // The commands' shared shape for Jotunn's CommandManager: a name, help text, cheat flag,
        // the tokens typed after the name and a Terminal to write back to.
        private sealed class Command : ConsoleCommand
        {
            /// <summary>
            /// The handler the command runs; it receives the typed tokens and the Terminal to
            /// answer on.
            /// </summary>
            private readonly Action<string[], Terminal> _run;
            private readonly string[] _options;

            /// <summary>
            /// options defaults to null, which makes CommandOptionList return null for commands
            /// built without completion words.
            /// </summary>
            public Command(string name, string help, bool cheat, Action<string[], Terminal> run, string[] options = null)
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
                // Returns a new list on each call, so changes to it do not touch the shared word
                // arrays.
                return _options == null ? null : new List<string>(_options);
            }

            /// <summary>
            /// Null args become an empty array, so handlers read args.Length without a null test;
            /// any exception is shown by name and message on the console and in full in the log.
            /// </summary>
            public override void Run(string[] args, Terminal context)
            {
                try
                {
                    _run(args ?? new string[0], context);
                }
                catch (Exception ex)
                {
                    Say(context, Name + " failed: " + ex.Message);
                    WeaponsOfMassDestructionPlugin.Log.LogError("[Cmd] " + Name + " failed: " + ex);
                }
            }
        }

        /// <summary>
        /// Result of Place: when Ok is false only How is set, holding the refusal reason; otherwise
        /// Point is on the ground, Surface names what was found there, How says how the spot was
        /// chosen and Away is the flat distance from the feet.
        /// </summary>
        private struct Spot
        {
            public bool Ok;
            public Vector3 Point;
            public string Surface;
            public string How;
            public float Away;
        }
    }
}
