using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The records a wide blast is taking out, beyond what is loaded around it.
    ///
    /// The trees, rocks, creatures and pieces on the map that nobody has loaded exist only as records in
    /// ZDOMan, and the record is what the game saves. So they are judged and removed as records, a few
    /// milliseconds per frame, even though nobody is anywhere near them. Every removal is checked against
    /// the blast settings through BlastRules, the same rules the loaded part of the blast uses.
    /// </summary>
    internal static class RecordSweep
    {
        const int Trees = 0, Logs = 1, Small = 2, Rocks = 3, Pickables = 4, Pieces = 5, Creatures = 6, Kinds = 7;
        static readonly string[] KindNames = { "trees", "logs", "bushes and small things", "rocks",
            "pickables", "building pieces", "creatures" };

        const float BudgetMs = 2f;                 // on the server's frame
        const int ClockEvery = 48;
        const float Limit = 90f;
        const float WardReach = 64f;                // the biggest ward radius
        const float BareInside = 16f;              // zones this close to the rim are left to be generated
        const float ShipRoom = 40f;                 // a ship is never taken from under a player this near
        const float ZoneSize = 64f;

        // Cached by prefab hash: tens of thousands of records, a few hundred kinds.
        static readonly Dictionary<int, Known> s_known = new Dictionary<int, Known>();

        sealed class Known
        {
            public RecordKind Kind;
            public PrefabInfo Info;
            public bool Holds;
            public bool Ship;
        }

        // ------------------------------------------------------------------------------------------ run

        static ZNetScene s_knownFor;        // which scene the map is for: one per session
        static RecordSweepRunner s_runner;
        static ZNetScene s_scene;
        static Vector3 s_center;
        static float s_radius;
        static float s_started;
        static long s_id;
        static bool s_interior;
        static bool s_wardsCount;
        static BlastSettings s_settings;

        static readonly List<ZoneJob> s_zones = new List<ZoneJob>();
        struct ZoneJob { public Vector2s Id; public float Away; }
        static readonly List<Vector2s> s_wardZones = new List<Vector2s>();
        static int s_wardAt, s_zoneAt, s_recordAt;
        static bool s_zoneOpen;

        static int s_frames;
        static int s_read, s_withObject, s_standing;
        static int s_sparedPlace, s_sparedWard, s_sparedRule, s_sparedTamed, s_sparedKept,
            s_sparedChest, s_sparedShip, s_bare, s_grow;
        static readonly int[] s_removed = new int[Kinds];
        static long s_ticks;
        static FieldInfo s_generatedField;
        static bool s_generatedLooked;
        static bool s_failureLogged;

        static readonly List<ZDO> s_records = new List<ZDO>(1024);
        static readonly List<Ward> s_wards = new List<Ward>();
        static readonly List<ProtectedDisc> s_places = new List<ProtectedDisc>();
        // A (0,0) window with loading off: only the sector itself, never one load.
        static readonly SimulationDistance s_oneZone = new SimulationDistance(0, 0, false);

        /// <summary>A sweep is running. Needed before another can start: a world can only have one of its
        /// objects gone at a time.</summary>
        internal static bool Running { get; private set; }

        /// <summary>What the last one found and did.</summary>
        internal static string LastReport { get; private set; }

        /// <summary>Whether a blast of this size has records worth sweeping, and if not, why.</summary>
        internal static bool Applies(float radius, out string why)
        {
            // The negated comparison also rejects NaN, which then reads as "loaded".
            if (!(radius > 200f)) { why = "the whole blast is loaded"; return false; }
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || ZDOMan.instance == null
                || ZNetScene.instance == null || ZoneSystem.instance == null)
            { why = "the world's records are not on this machine"; return false; }
            why = null; return true;
        }

        /// <summary>Capture the map and start taking the records out. Returns a one-line note for
        /// the report. Server only; the detonation is already past.</summary>
        internal static bool Start(Vector3 center, float radius, long id, out string note)
        {
            try
            {
                if (Running) { note = "the records of another blast are still being worked on"; return false; }
                if (!Applies(radius, out note)) return false;
                if (!FxLocal.IsFinite(center) || !FxLocal.IsFinite(radius))
                { note = "not a usable disc"; return false; }

                s_settings = BlastSettings.Read(radius);
                if (!(s_settings.ObjectDamage > 0f) && !(s_settings.CreatureDamage > 0f))
                { note = "ObjectDamage and CreatureDamage are both 0"; return false; }

                s_scene = ZNetScene.instance;
                // The cache is keyed by scene, since prefab lookups from a previous world's scene
                // cannot be reused in a new one.
                if (s_knownFor != s_scene) { s_known.Clear(); s_knownFor = s_scene; }

                s_center = center; s_radius = radius; s_id = id;
                s_interior = Character.InInterior(center);
                s_wardsCount = Protection.WardsCount(s_settings.Structures);
                s_started = Time.realtimeSinceStartup;
                s_wardAt = s_zoneAt = s_recordAt = 0; s_zoneOpen = false;
                s_frames = s_read = s_withObject = s_standing = 0;
                s_sparedKept = s_sparedTamed = s_sparedRule = s_sparedWard = s_sparedPlace = 0;
                s_grow = s_bare = s_sparedShip = s_sparedChest = 0;
                s_ticks = 0;
                Array.Clear(s_removed, 0, Kinds);

                s_wards.Clear(); s_places.Clear(); s_zones.Clear(); s_wardZones.Clear();
                // The radius exactly: the blast damages on the radius, so the discs do too.
                Protection.PlannedDiscs(center, radius, s_places);
                Zones(center, radius, s_zones);
                // Wards are looked for out to radius plus 64, because a ward outside the disc can
                // still reach into it.
                if (s_wardsCount) WardZones(center, radius + WardReach, s_wardZones);
                // Nearest the blast first, so a sweep that runs out of its time has taken the bowl
                // rather than only its own order in whichever way the world was laid down.
                s_zones.Sort((a, b) => a.Away.CompareTo(b.Away));

                if (s_runner == null)
                {
                    GameObject host = new GameObject("WMD_Records");
                    s_runner = host.AddComponent<RecordSweepRunner>();
                }
                Running = true;
                note = s_zones.Count + " zones";
                return true;
            }
            catch (Exception ex)
            {
                Running = false;
                note = "it failed: " + ex.GetType().Name + ": " + ex.Message;
                WeaponsOfMassDestructionPlugin.Log?.LogError("[Blast] the records of a blast could not be begun: " + ex);
                return false;
            }
        }

        /// <summary>One frame's worth of work.</summary>
        internal static void Tick(RecordSweepRunner runner)
        {
            // A runner that is not the current one is stale and removes itself, so two runners
            // never both step the sweep.
            if (runner != s_runner) { UnityEngine.Object.Destroy(runner.gameObject); return; }
            // Once a sweep is done, the runner destroys itself. The next Start makes a new one.
            if (!Running) { s_runner = null; UnityEngine.Object.Destroy(runner.gameObject); return; }
            try { Step(); }
            catch (Exception ex)
            {
                if (!s_failureLogged)
                {
                    s_failureLogged = true;
                    WeaponsOfMassDestructionPlugin.Log?.LogError("[Blast] the work on the records failed (said once): " + ex);
                }
                Finish("STOPPED by a failure (" + ex.GetType().Name + ": " + ex.Message + ")");
            }
        }

        /// <summary>The runner was destroyed with its scene.</summary>
        internal static void RunnerGone(RecordSweepRunner runner)
        {
            if (runner != s_runner) return;
            s_runner = null;
            // Only a running sweep writes a report, so tearing down an idle runner logs nothing.
            if (Running) Finish("STOPPED: the world closed");
        }

        static void Step()
        {
            ZNetScene scene = ZNetScene.instance;
            ZDOMan records = ZDOMan.instance;
            ZoneSystem system = ZoneSystem.instance;
            ZNet net = ZNet.instance;
            if (scene == null || records == null || system == null || net == null || scene != s_scene || !net.IsServer())
            { Finish("STOPPED: the world closed"); return; }
            // Limit is wall time since Start, not work time, so a server running at few frames per
            // second stops with zones unswept. The report gives how many are left.
            if (Time.realtimeSinceStartup - s_started > Limit)
            { Finish("STOPPED after " + Limit.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s with " + (s_zones.Count - s_zoneAt) + " zone(s) to go"); return; }
            s_frames++;

            long started = Stopwatch.GetTimestamp();
            // Timestamps are converted to a budget in Stopwatch ticks: 2 ms at a 10 MHz frequency
            // is 20000 ticks. Every early return adds the elapsed ticks to s_ticks, so the
            // report's ms figure is the sum over frames.
            long budget = (long)(BudgetMs / 1000.0 * Stopwatch.Frequency);

            // Wards are gathered first and completely, across as many frames as it takes, because
            // Judge and NeverMade test against s_wards. A zone judged before all ward zones were
            // read could lose what a ward not yet read would have protected.
            while (s_wardAt < s_wardZones.Count)
            {
                s_records.Clear();
                // s_wardAt is advanced before the budget check, so a zone read in a frame that
                // then runs out is never read twice.
                records.FindSectorObjects(s_wardZones[s_wardAt++], s_oneZone, s_records, null);
                for (int i = 0; i < s_records.Count; i++)
                {
                    ZDO ward = s_records[i];
                    float reach = FarZones.WardRadius(scene, ward.GetPrefab());
                    if (reach > 0f && ward.GetBool(ZDOVars.s_enabled, false))
                        s_wards.Add(new Ward { Position = ward.GetPosition(), Radius = reach });
                }
                if (Stopwatch.GetTimestamp() - started > budget)
                { s_records.Clear(); s_ticks += Stopwatch.GetTimestamp() - started; return; }
            }

            // This can be null when the field was not found, and then NeverMade is skipped
            // entirely and ungenerated zones are left alone.
            HashSet<Vector2s> made = Generated(system);
            while (s_zoneAt < s_zones.Count)
            {
                ZoneJob job = s_zones[s_zoneAt];
                // A zone stays open across frames. s_records holds its records and s_recordAt is
                // the resume point, so nothing may clear s_records between frames while s_zoneOpen
                // is true.
                if (!s_zoneOpen)
                {
                    s_zoneOpen = true;
                    s_recordAt = 0;
                    if (made != null && !made.Contains(job.Id)) NeverMade(system, made, job);
                    s_records.Clear();
                    records.FindSectorObjects(job.Id, s_oneZone, s_records, null);
                }
                while (s_recordAt < s_records.Count)
                {
                    Judge(scene, records, net, s_records[s_recordAt++]);
                    // The clock is read only every 48 records, since reading it for each one would
                    // cost more than most judgements. A frame can therefore overrun the budget by
                    // up to 47 records.
                    if (s_recordAt % ClockEvery == 0 && Stopwatch.GetTimestamp() - started > budget)
                    { s_ticks += Stopwatch.GetTimestamp() - started; return; }
                }
                // The zone is closed before the budget check, so a frame that ends here resumes at
                // the next zone rather than reopening this one.
                s_zoneOpen = false; s_zoneAt++;
                if (Stopwatch.GetTimestamp() - started > budget)
                { s_ticks += Stopwatch.GetTimestamp() - started; return; }
            }

            s_ticks += Stopwatch.GetTimestamp() - started;
            Finish(null);
        }

        /// <summary>
        /// A zone the world has never generated would get its trees and rocks the first time it loads.
        /// Unless something there is kept, the zone's controller is made and dropped at once and the zone
        /// is marked as generated, so it stays bare.
        /// </summary>
        static void NeverMade(ZoneSystem system, HashSet<Vector2s> generated, ZoneJob job)
        {
            bool vital = false;
            ZoneSystem.LocationInstance instance;
            if (system.m_locationInstances != null && system.m_locationInstances.TryGetValue(job.Id, out instance))
                vital = s_settings.KeepSpecial || s_settings.Structures == StructuresMode.Nothing
                        || Protection.IsVital(instance.m_location);
            // Zones within BareInside of the rim are kept off the bare list. The blast may not
            // clear everything out there, and a bare zone would never grow back what it would have
            // kept. For R = 300, any zone centre more than 284 away is left to be generated.
            if (vital || !(s_settings.ObjectDamage > 0f) || s_interior || job.Away > s_radius - BareInside)
            { s_grow++; return; }
            Vector3 at = ZoneSystem.GetZonePos(job.Id);
            if (Protection.InsideDisc(s_places, at) || (s_wardsCount && Protection.InsideWard(s_wards, at)))
            { s_grow++; return; }

            // The zone controller is instantiated as a ghost, the way the zone system makes it, and
            // destroyed straight away.
            if (system.m_zoneCtrlPrefab != null)
            {
                GameObject made = null;
                // The Start/FinishGhostInit pair is held in try/finally so ghost mode is always
                // ended, even if Instantiate throws.
                ZNetView.StartGhostInit();
                try { made = UnityEngine.Object.Instantiate(system.m_zoneCtrlPrefab, at, Quaternion.identity); }
                finally { ZNetView.FinishGhostInit(); }
                if (made != null) UnityEngine.Object.Destroy(made);
            }
            // The zone is marked generated only after its controller is made, so the game will not
            // later populate it with trees and rocks.
            generated.Add(job.Id);
            s_bare++;
        }

        /// <summary>Judge one record. Nothing here touches anything loaded.</summary>
        static void Judge(ZNetScene scene, ZDOMan records, ZNet net, ZDO record)
        {
            if (record == null || !record.IsValid()) return;
            // Records with a live instance are counted and left alone. The loaded part of the
            // blast deals with them, and destroying the record under a live object is avoided.
            if (scene.FindInstance(record) != null) { s_withObject++; return; }   // the loaded blast owns it
            Vector3 pos = record.GetPosition();
            // Records on the other side of the interior/exterior split are ignored, so a blast
            // outside never reaches dungeon interiors, and the other way round.
            if (Character.InInterior(pos) != s_interior) return;
            float distance = Protection.Flat(pos, s_center);
            BlastBand band = BlastRules.BandAt(s_radius, distance, s_settings.Clear);
            if (band != BlastBand.Vaporise && band != BlastBand.Damage) return;

            Known known = Lookup(scene, record.GetPrefab());
            if (known.Kind == RecordKind.None) return;            // someone else's, or not in the world index
            s_read++;
            PrefabInfo info = known.Info;

            if (Protection.InsideDisc(s_places, pos)) { s_sparedPlace++; return; }
            if (info.Keepsake != null && s_settings.KeepSpecial) { s_sparedKept++; return; }
            bool barred = s_wardsCount && Protection.InsideWard(s_wards, pos);
            bool rule;
            if (known.Kind == RecordKind.Piece || info.HasPiece)
            {
                // HasPiece, not the kind: something that is scenery to the sweep may still be a piece.
                bool placed = info.HasPiece && record.GetLong(ZDOVars.s_creator, 0L) != 0L;
                rule = BlastRules.PieceAllowed(s_settings.Structures, placed, barred);
                // A piece the rule forbids only because of a ward is counted as spared by a ward.
                // Otherwise it is counted under the structure setting.
                if (!rule) { if (barred && BlastRules.PieceAllowed(s_settings.Structures, placed, false)) s_sparedWard++; else s_sparedRule++; return; }
            }
            else if (known.Kind == RecordKind.Creature)
            {
                if (record.GetBool(ZDOVars.s_tamed, false) && !BlastRules.TamedAllowed(s_settings.Structures, s_settings.SpareTamed, barred))
                { s_sparedTamed++; return; }
            }
            else if (!BlastRules.SceneryAllowed(s_settings.Structures, barred)) { s_sparedWard++; return; }
            // Chests and ships are checked after the rules, so they are counted as spared only
            // when the blast would otherwise have taken them.
            if (known.Holds && HoldsThings(record)) { s_sparedChest++; return; }
            if (known.Ship && PlayerNear(net, pos)) { s_sparedShip++; return; }

            // What the blast hands it, against the health it has left. For a creature the stored
            // maximum comes first, then its level times the base health.
            float health, pressure = 0f, force = 0f;
            if (known.Kind == RecordKind.Creature)
            {
                // A level of 0 or 1 gives one times base health. Level 3 with base 200 gives a
                // default cap of 600, used only when no max health is stored.
                int level = record.GetInt(ZDOVars.s_level, 1);
                float cap = record.GetFloat(ZDOVars.s_maxHealth, info.BaseHealth * (level > 1 ? level : 1));
                health = record.GetFloat(ZDOVars.s_health, cap);                 // whatever it has been left with
                force = BlastRules.CreatureDamage(s_radius, distance, s_settings.CreatureDamage);
            }
            else if (known.Kind == RecordKind.Small)
            {
                health = record.GetFloat(ZDOVars.s_health, Recipes.WorldHealth(info.BaseHealth));
                pressure = BlastRules.ObjectPressure(s_radius, distance, s_settings.ObjectDamage);
            }
            else
            {
                health = record.GetFloat(ZDOVars.s_health, info.BaseHealth);
                pressure = BlastRules.ObjectPressure(s_radius, distance, s_settings.ObjectDamage);
            }
            if (!BlastRules.RecordGoes(known.Kind, band, s_settings.ObjectDamage, pressure, health,
                    info.Material, info.RockPieces, Recipes.WorldHealth(info.RockPieceHealth), force))
            { s_standing++; return; }

            // Its owner first: on a dedicated server it is another peer, and DestroyZDO from here would
            // be refused until the owner gave the object up.
            record.SetOwner(ZDOMan.GetSessionID());
            records.DestroyZDO(record);
            s_removed[Slot(known.Kind)]++;
        }

        static int Slot(RecordKind kind)
        {
            switch (kind)
            {
                case RecordKind.Tree: return Trees;
                case RecordKind.Log: return Logs;
                case RecordKind.Small: return Small;
                case RecordKind.Rock: return Rocks;
                case RecordKind.Pickable: return Pickables;
                case RecordKind.Piece: return Pieces;
                default: return Creatures;
            }
        }

        static Known Lookup(ZNetScene scene, int prefab)
        {
            Known known;
            // Failures are cached too: a prefab classed as None once stays None for the session,
            // and it is not looked up again.
            if (s_known.TryGetValue(prefab, out known)) return known;
            known = new Known { Kind = RecordKind.None, Info = PrefabInfo.Unlisted };
            try
            {
                GameObject prefabObject = prefab != 0 ? scene.GetPrefab(prefab) : null;
                if (prefabObject != null)
                {
                    PrefabInfo info = Protection.Classify(prefabObject);
                    known.Info = info;
                    switch (info.Kind)
                    {
                        case BlastKind.Tree: known.Kind = RecordKind.Tree; break;
                        case BlastKind.Log: known.Kind = RecordKind.Log; break;
                        case BlastKind.Small: known.Kind = RecordKind.Small; break;
                        case BlastKind.Rock: known.Kind = RecordKind.Rock; break;
                        case BlastKind.Pickable: known.Kind = RecordKind.Pickable; break;
                        case BlastKind.Piece: known.Kind = RecordKind.Piece; break;
                        case BlastKind.Creature: known.Kind = RecordKind.Creature; break;
                        default: known.Kind = RecordKind.None; break;
                    }
                    if (known.Kind != RecordKind.None)
                    {
                        known.Holds = prefabObject.GetComponentInChildren<Container>(true) != null;
                        known.Ship = prefabObject.GetComponent<Ship>() != null;
                    }
                }
            }
            catch (Exception) { known.Kind = RecordKind.None; }       // one odd prefab never stops the sweep
            s_known[prefab] = known;
            return known;
        }

        /// <summary>Whether a chest's stored items are on its record. An error reads as "full": a chest
        /// that cannot be read is not taken out from under what it might hold.</summary>
        static bool HoldsThings(ZDO record)
        {
            try
            {
                string serialised = record.GetString(ZDOVars.s_items, "");
                if (string.IsNullOrEmpty(serialised)) return false;
                ZPackage package = new ZPackage(serialised);
                package.ReadInt();
                return package.ReadInt() > 0;
            }
            catch (Exception) { return true; }
        }

        /// <summary>A ship with a player near enough is never taken from under them. This is a choice
        /// the sweep makes, counted as a spared ship.</summary>
        static bool PlayerNear(ZNet net, Vector3 at)
        {
            Player player = Player.m_localPlayer;
            // On a listen server the host's own player is not in the peer list, so it is checked
            // separately.
            if (player != null && Protection.FlatSqr(player.transform.position, at) <
                ShipRoom * ShipRoom) return true;
            List<ZNetPeer> peers = net.GetPeers();
            if (peers != null)
                for (int i = 0; i < peers.Count; i++)
                    if (peers[i] != null && Protection.FlatSqr(peers[i].m_refPos, at) <
                        ShipRoom * ShipRoom) return true;
            return false;
        }

        /// <summary>The game's own record of which zones it has generated. Read by reflection because it
        /// is private; null if that fails, and the sweep then still takes it out of the zones that have
        /// been generated — only the ones nobody has been near keep their trees and rocks.</summary>
        static HashSet<Vector2s> Generated(ZoneSystem system)
        {
            if (!s_generatedLooked)
            {
                s_generatedLooked = true;
                try
                {
                    FieldInfo field = typeof(ZoneSystem).GetField("m_generatedZones",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (field != null && field.FieldType == typeof(HashSet<Vector2s>)) s_generatedField = field;
                }
                catch (Exception) { s_generatedField = null; }
                if (s_generatedField == null)
                    WeaponsOfMassDestructionPlugin.Log?.LogWarning(
                        "[Blast] the game's ZoneSystem.m_generatedZones was not found: land inside a wide "
                      + "blast that nobody has been near keeps its trees and rocks (said once).");
            }
            return s_generatedField != null ? s_generatedField.GetValue(system) as HashSet<Vector2s> : null;
        }

        static void Finish(string stopped)
        {
            // Running is cleared first, so a failure while building the report still frees the way
            // for the next blast.
            Running = false;
            s_records.Clear();
            int total = 0;
            for (int i = 0; i < Kinds; i++) total += s_removed[i];

            StringBuilder report = new StringBuilder(512);
            report.Append("[Blast] records at ").Append(FxLocal.Vec(s_center))
                .Append(" R=").Append(s_radius.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))
                .Append(" id=").Append(s_id.ToString("X", System.Globalization.CultureInfo.InvariantCulture)).Append(": ");
            report.Append(s_zoneAt).Append(" of ").Append(s_zones.Count).Append(" zones (")
                .Append(s_bare).Append(" never made and left bare, ").Append(s_grow).Append(" never made and left to be made)");
            report.Append("; records read ").Append(s_read).Append(", removed ").Append(total);
            if (total > 0)
            {
                report.Append(" (");
                bool first = true;
                for (int i = 0; i < Kinds; i++) if (s_removed[i] != 0)
                { if (!first) report.Append(", "); first = false; report.Append(KindNames[i]).Append(' ').Append(s_removed[i]); }
                report.Append(')');
            }
            report.Append(", left standing ").Append(s_standing).Append(" (too far out for what they are made of)");
            report.Append("; spared ").Append(s_sparedPlace + s_sparedWard + s_sparedRule + s_sparedTamed + s_sparedKept + s_sparedChest + s_sparedShip)
                .Append(" (protected place ").Append(s_sparedPlace).Append(", ward ").Append(s_sparedWard)
                .Append(", structure setting ").Append(s_sparedRule).Append(", tamed ").Append(s_sparedTamed)
                .Append(", wards/portals/beds ").Append(s_sparedKept).Append(", chests with things in them ")
                .Append(s_sparedChest).Append(", ships with a player near ").Append(s_sparedShip).Append(')');
            report.Append("; with an object and left to the sweep ").Append(s_withObject);
            report.Append("; wards ").Append(s_wards.Count).Append(", protected places ").Append(s_places.Count);
            report.Append("; ").Append((1000.0 * s_ticks / Stopwatch.Frequency).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture))
                .Append(" ms over ").Append(s_frames).Append(" frame(s), ")
                .Append((Time.realtimeSinceStartup - s_started).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(" s");
            if (stopped != null) report.Append("; ").Append(stopped);
            LastReport = report.ToString();
            if (stopped != null) WeaponsOfMassDestructionPlugin.Log?.LogWarning(LastReport);
            else WeaponsOfMassDestructionPlugin.Log?.LogInfo(LastReport);

            // The lists are cleared only after the report, because it reads the ward and place
            // counts.
            s_zones.Clear(); s_wardZones.Clear(); s_wards.Clear(); s_places.Clear();
        }

        // --------------------------------------------------------------------------------- zones near

        static void Zones(Vector3 center, float radius, List<ZoneJob> into)
        {
            // Indices span the disc's bounding square, and Touches then drops the corners. A zone
            // is kept when its nearest point is within the radius.
            int west = ZoneIndex(center.x - radius), east = ZoneIndex(center.x + radius);
            int south = ZoneIndex(center.z - radius), north = ZoneIndex(center.z + radius);
            for (int z = south; z <= north; z++)
                for (int x = west; x <= east; x++)
                    if (Touches(center, radius, x, z))
                    {
                        float dx = x * ZoneSize - center.x, dz = z * ZoneSize - center.z;
                        into.Add(new ZoneJob { Id = new Vector2s(x, z), Away = Mathf.Sqrt(dx * dx + dz * dz) });
                    }
        }

        /// <summary>The ids of the zones a disc touches.</summary>
        static void WardZones(Vector3 center, float radius, List<Vector2s> into)
        {
            int west = ZoneIndex(center.x - radius), east = ZoneIndex(center.x + radius);
            int south = ZoneIndex(center.z - radius), north = ZoneIndex(center.z + radius);
            for (int z = south; z <= north; z++)
                for (int x = west; x <= east; x++)
                    if (Touches(center, radius, x, z)) into.Add(new Vector2s(x, z));
        }

        static bool Touches(Vector3 center, float radius, int x, int z)
        {
            float half = ZoneSize / 2f;
            float edgeX = Mathf.Clamp(center.x, x * ZoneSize - half, x * ZoneSize + half);
            float edgeZ = Mathf.Clamp(center.z, z * ZoneSize - half, z * ZoneSize + half);
            float dx = edgeX - center.x, dz = edgeZ - center.z;
            return dx * dx + dz * dz <= radius * radius;
        }

        static int ZoneIndex(float coordinate)
        {
            // Zone centres are at whole multiples of 64, so the +32 shift makes index 0 cover -32
            // up to 32. For example, x = 100 gives floor(132/64) = 2.
            return Mathf.FloorToInt((coordinate + ZoneSize / 2f) / ZoneSize);
        }
    }

    /// <summary>Drives the work on the records, one step per frame. Destroyed with its scene, it stops
    /// the sweep so nothing is left running against a destroyed scene.</summary>
    public sealed class RecordSweepRunner : MonoBehaviour
    {
        void Update() { RecordSweep.Tick(this); }
        void OnDestroy() { RecordSweep.RunnerGone(this); }
    }
}
