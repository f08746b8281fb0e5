/*
 * Works through the saved records of a wide blast a little each frame. It removes from the table
 * the records the blast would have destroyed but that have no live object. Start checks the blast
 * and its settings, collects the zones the disc touches (nearest first) and the zones around it
 * where wards may stand, resets every counter, and creates a RecordSweepRunner whose Update calls
 * Tick. Tick runs Step, which reads all ward records first, then opens one zone at a time, makes a
 * never-made zone bare when MayBeBare allows, and passes each record to Judge. Where the work
 * stands (s_wardAt, s_zoneAt, s_recordAt, s_zoneOpen and the s_records buffer) lives in static
 * fields, so a step can stop on its budget and resume the next frame. PrepareBare and WardDiscs
 * apply the same zone and ward rules for callers outside the sweep, using buffers of their own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug; using Object = UnityEngine.Object;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The part of a wide blast the live sweep cannot reach. Objects that are not loaded are judged
    /// on their RECORD instead (position, prefab, health) and are removed from the table when the
    /// blast would have destroyed them. A zone the game has never made is made bare ahead of time
    /// when nothing in it must be spared, so it does not grow back whole once somebody arrives.
    /// The work runs a few milliseconds per frame and stops at a hard wall clock limit.
    /// </summary>
    internal static class RecordSweep
    {
        /// <summary>
        /// Time one Step may spend per frame, turned into Stopwatch ticks in Step: 2 ms at a
        /// frequency of 10,000,000 is 20,000 ticks.
        /// </summary>
        private const float BudgetMs = 2f;
        /// <summary>
        /// Within a zone the clock is read only after every 48th judged record, so a step can run
        /// past its budget by up to 47 records.
        /// </summary>
        private const int ClockEvery = 48;
        /// <summary>
        /// Seconds since Start after which Step ends the sweep even with zones left. It is measured
        /// with Time.realtimeSinceStartup, so time between frames counts too.
        /// </summary>
        private const float Limit = 90f;
        /// <summary>
        /// Added to the blast radius when gathering ward records, so a ward standing outside the
        /// disc whose own radius reaches back into it is still found.
        /// </summary>
        private const float WardReach = 64f;
        /// <summary>
        /// Side of a zone in world units; ZoneIndex, Touches and Zones all take zone x to span x*64
        /// ± 32.
        /// </summary>
        private const float ZoneSize = 64f;
        /// <summary>
        /// A never-made zone is made bare only when its middle lies at least 16 units inside the
        /// blast edge, e.g. within 284 of the centre for a radius of 300.
        /// </summary>
        private const float BareInside = ZoneSize / 4f;
        /// <summary>
        /// Distance from a ship within which a player keeps it; PlayerNear compares squared
        /// distances against 1600.
        /// </summary>
        private const float ShipRoom = 40f;
        /// <summary>
        /// Just over 32·√2 ≈ 45.25, the distance from a 64-unit zone's middle to its corners.
        /// MayBeBare uses it as the margin a zone's middle must have outside the shelter.
        /// </summary>
        private const float ZoneHalfDiagonal = 45.3f;
        /// <summary>
        /// Indices into s_removed and KindNames, chosen from a RecordKind by Slot; Kinds is the
        /// length of both.
        /// </summary>
        private const int Trees = 0;
        private const int Logs = 1;
        private const int Small = 2;
        private const int Rocks = 3;
        private const int Pickables = 4;
        private const int Pieces = 5;
        private const int Creatures = 6;
        private const int Kinds = 7;

        /// <summary>
        /// Report names in the same order as the index constants; Finish prints a name only for an
        /// index with at least one removal.
        /// </summary>
        private static readonly string[] KindNames =
        {
            "trees", "logs", "bushes and small things", "rocks", "pickables", "building pieces", "creatures"
        };

        /// <summary>
        /// What Lookup found out about one prefab, cached so each prefab hash is classified once
        /// per scene.
        /// </summary>
        private sealed class Known
        {
            public RecordKind Kind;
            public PrefabInfo Info;
            /// <summary>
            /// Holds marks a prefab with a Container anywhere in it, inactive children included;
            /// Ship marks one with a Ship on its root. Both stay false when Kind is None.
            /// </summary>
            public bool Holds;
            public bool Ship;
        }

        /// <summary>
        /// Keyed by prefab hash. It also holds entries for unknown prefabs and for prefabs whose
        /// classification threw, with Kind None. Start empties it when the scene instance changes.
        /// </summary>
        private static readonly Dictionary<int, Known> s_known = new Dictionary<int, Known>();

        /// <summary>
        /// A zone to sweep and the distance from the blast centre to the zone's middle, used for
        /// the nearest-first sort and for the bare-ahead rule.
        /// </summary>
        private struct ZoneJob
        {
            public Vector2s Id;
            public float Away;
        }

        /// <summary>
        /// Per-blast work lists, filled by Start and cleared by Finish. s_records is the one buffer
        /// for whichever zone is being read, and it must keep its contents between frames while a
        /// zone is open.
        /// </summary>
        private static readonly List<ZoneJob> s_zones = new List<ZoneJob>();
        private static readonly List<Vector2s> s_wardZones = new List<Vector2s>();
        private static readonly List<ZDO> s_records = new List<ZDO>(1024);
        private static readonly List<Ward> s_wards = new List<Ward>();
        private static readonly List<ProtectedDisc> s_places = new List<ProtectedDisc>();
        /// <summary>
        /// Passed to every per-zone FindSectorObjects read in this class.
        /// </summary>
        private static readonly SimulationDistance s_oneZone = new SimulationDistance(0, 0, false);
        private static readonly int[] s_removed = new int[Kinds];
        /// <summary>
        /// Buffers for PrepareBare, CollectWards and WardDiscs. They are kept apart from the
        /// sweep's own lists, so those calls do not clear an open zone's records or its wards, even
        /// while a sweep is running.
        /// </summary>
        private static readonly List<ProtectedDisc> s_barePlaces = new List<ProtectedDisc>();
        private static readonly List<Ward> s_bareWards = new List<Ward>();
        private static readonly List<Vector2s> s_bareWardZones = new List<Vector2s>();
        private static readonly List<ZDO> s_bareRecords = new List<ZDO>(256);

        /// <summary>
        /// The one runner allowed to drive Tick; any other runner that ticks is destroyed.
        /// </summary>
        private static RecordSweepRunner s_runner;
        private static ZNetScene s_scene;
        /// <summary>
        /// The scene the contents of s_known were classified for.
        /// </summary>
        private static ZNetScene s_knownFor;
        private static Vector3 s_center;
        private static float s_radius;
        /// <summary>
        /// Time.realtimeSinceStartup at Start, used for the 90-second limit and for the elapsed
        /// time in the report.
        /// </summary>
        private static float s_started;
        private static long s_id;
        private static bool s_interior;
        /// <summary>
        /// Whether wards protect anything under the current structure setting; when false, the ward
        /// lists are not filled and InsideWard is never asked.
        /// </summary>
        private static bool s_wardsCount;
        private static BlastSettings s_settings;
        private static Shelter s_shelter;
        /// <summary>
        /// Counters for the report, all reset by Start.
        /// </summary>
        private static int s_sparedShield;
        private static int s_placesRemoved;
        private static int s_placesKept;
        private static int s_placeHash;
        private static ZNetScene s_placeHashFor;
        /// <summary>
        /// Resume points: how many ward zones have been read, which zone is being swept, how far
        /// into s_records the open zone is, and whether s_records already holds that zone.
        /// </summary>
        private static int s_wardAt;
        private static int s_zoneAt;
        private static int s_recordAt;
        private static bool s_zoneOpen;
        private static int s_frames;
        private static int s_read;
        private static int s_withObject;
        private static int s_standing;
        private static int s_sparedPlace;
        private static int s_sparedWard;
        private static int s_sparedRule;
        private static int s_sparedTamed;
        private static int s_sparedKept;
        private static int s_sparedChest;
        private static int s_sparedShip;
        private static int s_bare;
        private static int s_grow;
        /// <summary>
        /// Stopwatch ticks spent inside Step, summed over all frames.
        /// </summary>
        private static long s_ticks;
        /// <summary>
        /// The reflected field holding the game's set of made zones, looked up once per process;
        /// s_generatedLooked keeps a failed lookup from being retried.
        /// </summary>
        private static FieldInfo s_generatedField;
        private static bool s_generatedLooked;
        /// <summary>
        /// Only the first failure of Tick is logged with its stack; every failure still ends the
        /// sweep.
        /// </summary>
        private static bool s_failureLogged;

        /// <summary>
        /// True from a successful Start until Finish; while it is true, a second Start is refused.
        /// </summary>
        internal static bool Running { get; private set; }
        /// <summary>
        /// Set by Finish to the report of the last sweep that ended.
        /// </summary>
        internal static string LastReport { get; private set; }

        /// <summary>
        /// A record sweep is needed only for a radius above 200, and only where this machine is the
        /// server and every needed manager exists. The negated test also rejects a NaN radius.
        /// </summary>
        internal static bool Applies(float radius, out string why)
        {
            if (!(radius > 200f))
            {
                why = "the whole blast is loaded";
                return false;
            }
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || ZDOMan.instance == null
                || ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                why = "the world's records are not on this machine";
                return false;
            }
            why = null;
            return true;
        }

        /// <summary>
        /// Starts a sweep for a blast's own bowl crater.
        /// </summary>
        internal static bool Start(Vector3 center, float radius, long id, out string note)
        {
            return Start(center, radius, id, CraterKind.Bowl, out note);
        }

        /// <param name="kind">
        /// <see cref="CraterKind.Bowl"/> for a blast's own crater; other kinds are passed on to the
        /// settings the records are judged with.
        /// </param>
        internal static bool Start(Vector3 center, float radius, long id, CraterKind kind, out string note)
        {
            // Any exception leaves Running false and returns the failure in note, so a
            // half-started sweep is never marked as running.
            try
            {
                if (Running)
                {
                    note = "the records of another blast are still being worked on";
                    return false;
                }
                if (!Applies(radius, out note)) return false;
                if (!FxLocal.IsFinite(center) || !FxLocal.IsFinite(radius))
                {
                    note = "not a usable disc";
                    return false;
                }

                // Settings are read for this radius and crater kind. When neither objects nor
                // creatures take damage, nothing could be removed, so no sweep is begun.
                s_settings = BlastSettings.Read(radius, kind);
                if (!(s_settings.ObjectDamage > 0f) && !(s_settings.CreatureDamage > 0f))
                {
                    note = "ObjectDamage and CreatureDamage are both 0";
                    return false;
                }

                s_scene = ZNetScene.instance;
                // Prefab classifications belong to one scene, so a new scene instance empties the
                // cache.
                if (!ReferenceEquals(s_knownFor, s_scene))
                {
                    s_known.Clear();
                    s_knownFor = s_scene;
                }
                s_center = center;
                s_radius = radius;
                s_id = id;
                // Fixed at start: whether the blast is in an interior, whether wards count, and
                // the shelter. Every record is judged against these values.
                s_interior = Character.InInterior(center);
                s_wardsCount = Protection.WardsCount(s_settings.Structures);
                s_shelter = BlastShelters.For(center);
                s_placesKept = s_placesRemoved = s_sparedShield = 0;
                s_started = Time.realtimeSinceStartup;
                s_recordAt = 0;
                s_zoneAt = 0;
                s_wardAt = 0;
                s_zoneOpen = false;
                s_sparedKept = s_sparedTamed = s_sparedRule = s_sparedWard = s_sparedPlace = s_standing = s_withObject
                    = s_read = s_frames = 0;
                s_grow = s_bare = s_sparedShip = s_sparedChest = 0;
                s_ticks = 0;
                Array.Clear(s_removed, 0, s_removed.Length);

                // The lists are refilled from scratch: the protected discs, the zones touching the
                // blast disc, and, when wards count, the zones touching a disc 64 units wider.
                s_wards.Clear();
                s_places.Clear();
                s_zones.Clear();
                s_wardZones.Clear();
                Protection.PlannedDiscs(center, radius, s_places);
                Zones(center, radius, s_zones);
                if (s_wardsCount) WardZones(center, radius + WardReach, s_wardZones);
                // Nearest first: the ground next to where the blast was is read before the rest.
                s_zones.Sort((a, b) => a.Away.CompareTo(b.Away));

                // The runner outlives single blasts. Tick destroys it and clears s_runner once no
                // sweep is running, so a new one is made here when needed.
                if (s_runner == null)
                {
                    GameObject go = new GameObject("WMD_Records");
                    s_runner = go.AddComponent<RecordSweepRunner>();
                }
                // Running is set last, so Tick only ever finds it true with every list already
                // filled.
                Running = true;
                note = s_zones.Count + " zones";
                return true;
            }
            catch (Exception e)
            {
                Running = false;
                note = "it failed: " + e.GetType().Name + ": " + e.Message;
                WeaponsOfMassDestructionPlugin.Log?.LogError(
                    "[Blast] the records of a blast could not be begun: " + e);
                return false;
            }
        }

        /// <summary>
        /// Called each frame by a runner. A runner that is not the current one is destroyed; the
        /// current one is destroyed and forgotten once no sweep is running.
        /// </summary>
        internal static void Tick(RecordSweepRunner runner)
        {
            if (!ReferenceEquals(runner, s_runner))
            {
                UnityEngine.Object.Destroy(runner.gameObject);
                return;
            }
            if (!Running)
            {
                s_runner = null;
                UnityEngine.Object.Destroy(runner.gameObject);
                return;
            }
            // A failing step ends the sweep with a partial report, instead of meeting the same
            // record again next frame.
            try
            {
                Step();
            }
            catch (Exception e)
            {
                if (!s_failureLogged)
                {
                    s_failureLogged = true;
                    WeaponsOfMassDestructionPlugin.Log?.LogError(
                        "[Blast] the work on the records failed (said once): " + e);
                }
                Finish("STOPPED by a failure (" + e.GetType().Name + ": " + e.Message + ")");
            }
        }

        /// <summary>
        /// The runner is gone without our say-so: the world unloaded, or Unity destroyed the object.
        /// </summary>
        internal static void RunnerGone(RecordSweepRunner runner)
        {
            // Only the loss of the current runner matters; the destruction of any other runner is
            // ignored.
            if (ReferenceEquals(runner, s_runner))
            {
                s_runner = null;
                if (Running) Finish("STOPPED: the world closed");
            }
        }

        /// <summary>
        /// One frame of work, resumed where the last step stopped. All ward zones are read before
        /// any blast zone, so every ward is known before the first record is judged; records are
        /// then judged until the budget is used up.
        /// </summary>
        private static void Step()
        {
            ZNetScene scene = ZNetScene.instance;
            ZDOMan records = ZDOMan.instance;
            ZoneSystem system = ZoneSystem.instance;
            ZNet net = ZNet.instance;
            // The sweep ends when the world or the server role has changed since Start, because
            // the cached scene and its records belong to that world.
            if (scene == null || records == null || system == null || net == null
                || !ReferenceEquals(scene, s_scene) || !net.IsServer())
            {
                Finish("STOPPED: the world closed");
                return;
            }
            // Checked before any work, so the report counts the zones still left.
            if (Time.realtimeSinceStartup - s_started > Limit)
            {
                Finish(FormattableString.Invariant($"STOPPED after {Limit:0} s with {s_zones.Count - s_zoneAt} zone(s) to go"));
                return;
            }
            s_frames++;

            long started = Stopwatch.GetTimestamp();
            long limit = (long)(BudgetMs * 0.001 * Stopwatch.Frequency);

            // Each ward zone is read whole, and the clock is checked only between ward zones. Only
            // enabled records whose prefab has a ward radius above zero are kept.
            while (s_wardAt < s_wardZones.Count)
            {
                s_records.Clear();
                records.FindSectorObjects(s_wardZones[s_wardAt++], s_oneZone, s_records, null);
                for (int k = 0; k < s_records.Count; k++)
                {
                    ZDO record = s_records[k];
                    float radius = FarZones.WardRadius(scene, record.GetPrefab());
                    if (radius > 0f && record.GetBool(ZDOVars.s_enabled, false))
                    {
                        s_wards.Add(new Ward { Position = record.GetPosition(), Radius = radius });
                    }
                }
                if (Stopwatch.GetTimestamp() - started > limit)
                {
                    // Clearing the buffer here loses nothing: no blast zone is open while ward
                    // zones remain.
                    s_records.Clear();
                    s_ticks += Stopwatch.GetTimestamp() - started;
                    return;
                }
            }

            // What the game has ALREADY made: read once, so the whole-zone walk below can tell a
            // zone nobody has been to before from one whose records are the land somebody left.
            HashSet<Vector2s> generated = Generated(system);

            // A zone is opened once, when its records are read into s_records, and is then judged
            // over as many frames as it needs.
            while (s_zoneAt < s_zones.Count)
            {
                ZoneJob job = s_zones[s_zoneAt];
                if (!s_zoneOpen)
                {
                    s_zoneOpen = true;
                    s_recordAt = 0;
                    // A zone the game never made has nothing in its table yet: it is judged on its
                    // own, and made bare when nothing in it must be spared.
                    if (generated != null && !generated.Contains(job.Id))
                    {
                        // The never-made check runs once per zone, when the zone is opened.
                        NeverMade(system, generated, job);
                    }
                    s_records.Clear();
                    records.FindSectorObjects(job.Id, s_oneZone, s_records, null);
                }
                // When the budget runs out mid-zone, s_zoneOpen stays true and s_recordAt keeps
                // its place, so the next step continues in the same buffer without reading the
                // zone again.
                while (s_recordAt < s_records.Count)
                {
                    Judge(scene, records, net, s_records[s_recordAt++]);
                    if (s_recordAt % ClockEvery == 0 && Stopwatch.GetTimestamp() - started > limit)
                    {
                        s_ticks += Stopwatch.GetTimestamp() - started;
                        return;
                    }
                }
                s_zoneOpen = false;
                s_zoneAt++;
                // The clock is asked at the end of a zone as well.
                if (Stopwatch.GetTimestamp() - started > limit)
                {
                    s_ticks += Stopwatch.GetTimestamp() - started;
                    return;
                }
            }
            // Every ward zone and blast zone is done, so the sweep finishes with no stop reason.
            s_ticks += Stopwatch.GetTimestamp() - started;
            Finish(null);
        }

        /// <summary>
        /// A zone the game has never made: made bare when the rules allow it, otherwise left to be
        /// made whole when somebody arrives.
        /// </summary>
        private static void NeverMade(ZoneSystem system, HashSet<Vector2s> generated, ZoneJob job)
        {
            // The middle of the zone, by the game's own function.
            Vector3 middle = ZoneSystem.GetZonePos(job.Id);
            // Zones left to normal generation are tallied in s_grow, and zones made bare in
            // s_bare, for the report.
            if (!MayBeBare(system, s_settings, s_interior, job.Id, middle, job.Away, s_radius,
                    s_places, s_wardsCount ? s_wards : null, s_shelter))
            {
                s_grow++;
                return;
            }
            MakeBare(system, generated, job.Id, middle);
            s_bare++;
        }

        /// <summary>
        /// Whether a zone the game has NEVER MADE may be made bare: a location in it that must be kept
        /// keeps it; nothing of this blast's protection lies over its middle; it lies far enough inside
        /// the blast; and it is well outside the blast shield.
        /// </summary>
        private static bool MayBeBare(ZoneSystem system, BlastSettings settings, bool interior, Vector2s id,
            Vector3 middle, float away, float radius, List<ProtectedDisc> places, List<Ward> wards, Shelter shelter)
        {
            // A location in the zone keeps the zone whole when special things are kept, when
            // structures are not to be hit, or when Protection calls the location vital.
            if (system.m_locationInstances != null
                && system.m_locationInstances.TryGetValue(id, out ZoneSystem.LocationInstance located)
                && (settings.KeepSpecial || settings.Structures == StructureRule.None
                    || Protection.IsVital(located.m_location)))
            {
                return false;
            }
            // No ground is made bare without object damage, inside an interior, or for a zone
            // whose middle lies within 16 units of the blast edge or beyond it; for radius 300, a
            // middle at 290 keeps its zone.
            if (!(settings.ObjectDamage > 0f) || interior || away > radius - BareInside) return false;
            if (Protection.InsideDisc(places, middle)) return false;
            if (wards != null && Protection.InsideWard(wards, middle)) return false;
            // With no shelter the zone passes; otherwise its middle must lie more than the zone's
            // half diagonal outside the shelter.
            return !shelter.Exists || ShelterRules.Outside(in shelter, middle.x, middle.z) > ZoneHalfDiagonal;
        }

        /// <summary>
        /// Writes the zone's empty control object and marks the zone as made, so nothing in it grows
        /// back when somebody arrives.
        /// </summary>
        private static void MakeBare(ZoneSystem system, HashSet<Vector2s> generated, Vector2s id, Vector3 middle)
        {
            // The control object is created inside the ghost-init bracket and destroyed at once;
            // the finally makes FinishGhostInit run even when Instantiate throws. With no control
            // prefab, only the made mark is set.
            if (system.m_zoneCtrlPrefab != null)
            {
                GameObject ctrl = null;
                ZNetView.StartGhostInit();
                try { ctrl = UnityEngine.Object.Instantiate(system.m_zoneCtrlPrefab, middle, Quaternion.identity); }
                finally { ZNetView.FinishGhostInit(); }
                if (ctrl != null) UnityEngine.Object.Destroy(ctrl);
            }
            // The set is the one Generated returned, so this Add marks the zone as made in it, and
            // later zones of the same pass see the mark.
            generated.Add(id);
        }

        /// <summary>
        /// Sorts the zones of a wide crater into those whose ground may be made bare and those left
        /// whole, making bare the never-made zones the rules allow. FAILS SOFT: when the zones cannot
        /// be judged, every remaining one counts as bare.
        /// </summary>
        internal static void PrepareBare(List<Vector2s> zones, Vector3 center, float blastRadius,
            HashSet<Vector2s> bare, List<Vector2s> whole, out string note)
        {
            // i lives outside the try, so the catch can pass the zones not yet reached to bare
            // while the zones already sorted keep their place.
            note = "";
            int made = 0;
            int i = 0;
            try
            {
                ZoneSystem system = ZoneSystem.instance;
                ZDOMan records = ZDOMan.instance;
                ZNetScene scene = ZNetScene.instance;
                ZNet net = ZNet.instance;
                HashSet<Vector2s> generated = system != null ? Generated(system) : null;
                // Without the made-zone set, the server role or the managers, nothing can be
                // judged, so every zone counts as bare.
                if (system == null || records == null || scene == null || net == null || !net.IsServer()
                    || generated == null)
                {
                    for (; i < zones.Count; i++) bare.Add(zones[i]);
                    note = "which zones were ever made cannot be told here";
                    return;
                }

                // Read with the one-argument overload, without a crater kind.
                BlastSettings settings = BlastSettings.Read(blastRadius);
                bool interior = Character.InInterior(center);
                bool wards = Protection.WardsCount(settings.Structures);
                Shelter shelter = BlastShelters.For(center);
                // Protected discs and wards are gathered only on meeting the first never-made
                // zone, so a crater over made ground alone pays nothing for them.
                bool gathered = false;
                for (; i < zones.Count; i++)
                {
                    Vector2s id = zones[i];
                    // A zone the game has already made goes to bare with no further check.
                    if (generated.Contains(id))
                    {
                        bare.Add(id);
                        continue;
                    }
                    if (!gathered)
                    {
                        gathered = true;
                        s_barePlaces.Clear();
                        s_bareWards.Clear();
                        Protection.PlannedDiscs(center, blastRadius, s_barePlaces);
                        if (wards) CollectWards(records, scene, center, blastRadius + WardReach, s_bareWards);
                    }
                    Vector3 middle = ZoneSystem.GetZonePos(id);
                    // The same rule Step applies, with the distance here measured from the zone's
                    // middle as GetZonePos gives it.
                    if (MayBeBare(system, settings, interior, id, middle, Protection.Flat(middle, center),
                            blastRadius, s_barePlaces, wards ? s_bareWards : null, shelter))
                    {
                        MakeBare(system, generated, id, middle);
                        bare.Add(id);
                        made++;
                    }
                    else
                    {
                        whole.Add(id);
                    }
                }
                // note stays empty when no zone was made bare.
                note = made > 0 ? made + " of them never visited and made bare for it" : "";
            }
            catch (Exception e)
            {
                for (; i < zones.Count; i++) bare.Add(zones[i]);
                note = "not all of them could be judged";
                // The warning with its stack is logged once per process, but every failure still
                // fails soft.
                if (!s_bareFailureLogged)
                {
                    s_bareFailureLogged = true;
                    WeaponsOfMassDestructionPlugin.Log?.LogWarning(
                        "[Blast] the zones of a wide crater could not all be judged before their ground was asked for (said once): " + e);
                }
            }
            finally
            {
                // The shared buffers are emptied on every exit, so the next caller starts clean.
                s_barePlaces.Clear();
                s_bareWards.Clear();
            }
        }

        /// <summary>
        /// Adds every enabled ward found in the zones touching a disc of the given reach, with no
        /// time budget; it applies the same test Step applies frame by frame.
        /// </summary>
        private static void CollectWards(ZDOMan records, ZNetScene scene, Vector3 center, float reach,
            List<Ward> into)
        {
            s_bareWardZones.Clear();
            WardZones(center, reach, s_bareWardZones);
            for (int k = 0; k < s_bareWardZones.Count; k++)
            {
                s_bareRecords.Clear();
                records.FindSectorObjects(s_bareWardZones[k], s_oneZone, s_bareRecords, null);
                for (int n = 0; n < s_bareRecords.Count; n++)
                {
                    ZDO record = s_bareRecords[n];
                    float radius = FarZones.WardRadius(scene, record.GetPrefab());
                    if (radius > 0f && record.GetBool(ZDOVars.s_enabled, false))
                    {
                        into.Add(new Ward { Position = record.GetPosition(), Radius = radius });
                    }
                }
            }
            s_bareRecords.Clear();
            s_bareWardZones.Clear();
        }

        /// <summary>
        /// The enabled wards, read from the records, whose protection reaches into a disc. Fails soft:
        /// a ward that could not be read is not returned.
        /// </summary>
        internal static void WardDiscs(Vector3 center, float reach, List<ProtectedDisc> into)
        {
            // Wards are gathered from 64 units beyond reach, then kept only when a ward's disc
            // overlaps the disc, that is, when its distance minus its radius is at most reach. For
            // reach 100, a ward 120 away with radius 32 gives 88, so it is kept. Any exception
            // ends the call quietly, and discs added before it stay in into.
            try
            {
                ZDOMan records = ZDOMan.instance;
                ZNetScene scene = ZNetScene.instance;
                ZNet net = ZNet.instance;
                // Adds nothing unless this machine is the server.
                if (records == null || scene == null || net == null || !net.IsServer()) return;
                s_bareWards.Clear();
                CollectWards(records, scene, center, reach + WardReach, s_bareWards);
                for (int i = 0; i < s_bareWards.Count; i++)
                {
                    if (Protection.Flat(s_bareWards[i].Position, center) - s_bareWards[i].Radius <= reach)
                    {
                        into.Add(new ProtectedDisc { Center = s_bareWards[i].Position, Radius = s_bareWards[i].Radius, Name = "ward" });
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                s_bareWards.Clear();
            }
        }

        /// <summary>
        /// Whether the record is the proxy of a location.
        /// </summary>
        private static bool IsPlace(ZNetScene scene, ZDO record)
        {
            // The proxy prefab's hash is worked out once per scene. A result of 0 stands for no
            // proxy prefab, and then no record counts as a place.
            if (!ReferenceEquals(s_placeHashFor, scene))
            {
                s_placeHashFor = scene;
                ZoneSystem zones = ZoneSystem.instance;
                s_placeHash = zones != null && zones.m_locationProxyPrefab != null
                    ? zones.m_locationProxyPrefab.name.GetStableHashCode() : 0;
            }
            return s_placeHash != 0 && record.GetPrefab() == s_placeHash;
        }

        /// <summary>
        /// A location proxy record is removed whole, taking its location with it, only inside the
        /// clear distance and only when no protected disc, ward or person inside keeps it.
        /// </summary>
        private static void JudgePlace(ZDOMan records, ZDO record, Vector3 at, float away)
        {
            if (s_settings.KeepSpecial) return;
            if (!(s_settings.ObjectDamage > 0f) || s_settings.Structures == StructureRule.None) return;
            // away must be within the settings' Clear distance; the negated form also refuses a
            // NaN.
            if (!(away <= s_settings.Clear)) return;
            if (Protection.InsideDisc(s_places, at))
            {
                s_sparedPlace++;
                return;
            }
            if (s_wardsCount && Protection.InsideWard(s_wards, at))
            {
                s_sparedWard++;
                return;
            }
            if (Protection.SomebodyInside(at))
            {
                s_placesKept++;
                return;
            }

            // The record is taken over by this session before DestroyZDO removes it from the
            // table.
            record.SetOwner(ZDOMan.GetSessionID());
            records.DestroyZDO(record);
            s_placesRemoved++;
        }

        /// <summary>
        /// Judges one record that has no live object, checking in order: interior side, shelter,
        /// location proxy, blast band, prefab kind, protected disc, keepsake, structure, tame and
        /// scenery rules, containers and ships; only then is what the blast deals compared with the
        /// record's health. Most exits add to one report counter. Records on the other interior
        /// side, outside the band or of unknown kind count nothing here.
        /// </summary>
        private static void Judge(ZNetScene scene, ZDOMan records, ZNet net, ZDO record)
        {
            if (record == null || !record.IsValid()) return;

            // A record of something that LIVES is the objects sweep's job: it has the real object.
            if (scene.FindInstance(record) != null)
            {
                s_withObject++;
                return;
            }

            Vector3 at = record.GetPosition();
            // Only what lies on the same side of the interior line as the blast itself.
            if (Character.InInterior(at) != s_interior) return;

            // Behind the blast shield: left alone.
            if (s_shelter.Exists && ShelterRules.Covers(in s_shelter, at.x, at.z))
            {
                s_sparedShield++;
                return;
            }
            float away = Protection.Flat(at, s_center);
            if (IsPlace(scene, record))
            {
                JudgePlace(records, record, at, away);
                return;
            }

            // What a blast of THIS radius would do to a thing standing at this distance from it.
            BlastBand band = BlastRules.BandAt(s_radius, away, s_settings.Clear);
            // Only the destroying and damaging bands go on; anything farther out is not touched.
            if (band != BlastBand.Vaporise && band != BlastBand.Damage) return;

            Known known = Lookup(scene, record.GetPrefab());
            // Prefabs of unknown kind are skipped and are not counted as read.
            if (known.Kind == RecordKind.None) return;

            // s_read counts the records that reach this point.
            s_read++;

            PrefabInfo info = known.Info;
            // Protected discs are checked before keepsakes and rules, so such a record is counted
            // as spared by its place.
            if (Protection.InsideDisc(s_places, at))
            {
                s_sparedPlace++;
                return;
            }
            // A prefab with a keepsake is spared only when the settings keep special things.
            if (info.Keepsake != null && s_settings.KeepSpecial)
            {
                s_sparedKept++;
                return;
            }
            bool iswarded = s_wardsCount && Protection.InsideWard(s_wards, at);

            float health;
            float pressure;
            float creatureDeal;
            // Built pieces: one rule for the pieces somebody made and for those that came with the world.
            if (known.Kind == RecordKind.Piece || info.HasPiece)
            {
                // A record counts as made by somebody when its prefab has a piece and its creator
                // id is not 0.
                bool made = info.HasPiece && record.GetLong(ZDOVars.s_creator, 0L) != 0L;
                if (!BlastRules.PieceAllowed(s_settings.Structures, made, iswarded))
                {
                    // When the ward alone blocks the piece, it is tallied as spared by the ward;
                    // otherwise it is tallied as spared by the structure setting.
                    if (iswarded && BlastRules.PieceAllowed(s_settings.Structures, made, false))
                    {
                        s_sparedWard++;
                        return;
                    }
                    s_sparedRule++;
                    return;
                }
            }
            else if (known.Kind == RecordKind.Creature)
            {
                // A tamed animal is somebody's animal.
                if (record.GetBool(ZDOVars.s_tamed, false)
                    && !BlastRules.TamedAllowed(s_settings.Structures, s_settings.SpareTamed, iswarded))
                {
                    s_sparedTamed++;
                    return;
                }
            }
            else if (!BlastRules.SceneryAllowed(s_settings.Structures, iswarded))
            {
                // Scenery under a ward is spared as well when the setting says so.
                s_sparedWard++;
                return;
            }
            // Container: only an empty one is removed.
            if (known.Holds && HoldsThings(record))
            {
                // Checked after the rules: a container that would go is kept when HoldsThings
                // finds items in it or cannot read them.
                s_sparedChest++;
                return;
            }
            if (known.Ship && PlayerNear(net, at))
            {
                s_sparedShip++;
                return;
            }

            health = 0f;
            pressure = 0f;
            creatureDeal = 0f;
            switch (known.Kind)
            {
                case RecordKind.Small:
                    // A small thing breaks when the pressure reaches its health, raised by the world
                    // level as for a live one.
                    health = record.GetFloat(ZDOVars.s_health, Recipes.WorldHealth(info.BaseHealth));
                    pressure = BlastRules.ObjectPressure(s_radius, away, s_settings.ObjectDamage);
                    break;
                case RecordKind.Creature:
                {
                    // Max health falls back to base health times level for levels above 1, so base
                    // 100 at level 3 gives 300; level 1 or below uses base health. Current health
                    // then falls back to that maximum.
                    int level = record.GetInt(ZDOVars.s_level, 1);
                    float max = record.GetFloat(ZDOVars.s_maxHealth, info.BaseHealth * (level > 1 ? level : 1));
                    health = record.GetFloat(ZDOVars.s_health, max);
                    // Creatures are dealt creature damage, and their pressure stays 0.
                    creatureDeal = BlastRules.CreatureDamage(s_radius, away, s_settings.CreatureDamage);
                    break;
                }
                default:
                    // Trees, logs, pickables, rocks and pieces break at their own health.
                    health = record.GetFloat(ZDOVars.s_health, info.BaseHealth);
                    pressure = BlastRules.ObjectPressure(s_radius, away, s_settings.ObjectDamage);
                    break;
            }

            // RecordGoes decides from the kind, the band, the damage, pressure against health, the
            // material and the rock pieces with world-scaled piece health. A record that survives
            // is counted as standing.
            if (!BlastRules.RecordGoes(known.Kind, band, s_settings.ObjectDamage, pressure, health,
                    info.Material, info.RockPieces, Recipes.WorldHealth(info.RockPieceHealth), creatureDeal))
            {
                s_standing++;
                return;
            }

            record.SetOwner(ZDOMan.GetSessionID());
            records.DestroyZDO(record);
            // Tallied per kind for the report.
            s_removed[Slot(known.Kind)]++;
        }

        /// <summary>
        /// Maps a record kind to its report index; any kind not named here, Creature included, goes
        /// to the creatures slot.
        /// </summary>
        private static int Slot(RecordKind kind)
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

        /// <summary>
        /// Returns the cached classification of a prefab hash, working it out on first sight. A
        /// hash of 0, a prefab the scene lacks, or a throw leaves Kind None, and that result is
        /// cached too.
        /// </summary>
        private static Known Lookup(ZNetScene scene, int prefab)
        {
            if (s_known.TryGetValue(prefab, out Known known)) return known;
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
                        // Scenery is judged and counted as trees.
                        case BlastKind.Scenery: known.Kind = RecordKind.Tree; break;
                        default: known.Kind = RecordKind.None; break;
                    }
                    if (known.Kind != RecordKind.None)
                    {
                        known.Holds = prefabObject.GetComponentInChildren<Container>(true) != null;
                        known.Ship = prefabObject.GetComponent<Ship>() != null;
                    }
                }
            }
            catch (Exception)
            {
                known.Kind = RecordKind.None;
            }
            s_known[prefab] = known;
            return known;
        }

        /// <summary>
        /// Reads the item count from the record's packed inventory. Empty text means no items;
        /// otherwise the first int is skipped and the second must be above 0. A failed read counts
        /// as holding things, so the container is spared.
        /// </summary>
        private static bool HoldsThings(ZDO record)
        {
            try
            {
                string text = record.GetString(ZDOVars.s_items, "");
                if (string.IsNullOrEmpty(text)) return false;
                ZPackage package = new ZPackage(text);
                package.ReadInt();
                return package.ReadInt() > 0;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// True when the local player or a peer's reference position is within ship room of the spot.
        /// </summary>
        private static bool PlayerNear(ZNet net, Vector3 at)
        {
            // Squared distances are compared with 40² = 1600, so no square root is taken; a null
            // peer list or a null peer is skipped.
            Player local = Player.m_localPlayer;
            if (local != null && Protection.FlatSqr(local.transform.position, at) < ShipRoom * ShipRoom)
            {
                return true;
            }

            List<ZNetPeer> peers = net.GetPeers();
            if (peers != null)
            {
                for (int i = 0; i < peers.Count; i++)
                {
                    ZNetPeer peer = peers[i];
                    if (peer != null && Protection.FlatSqr(peer.m_refPos, at) < ShipRoom * ShipRoom)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool s_bareFailureLogged;

        /// <summary>
        /// The server's own set of the zones the GAME has made, found once by name. When a game build
        /// does not have the field, null is returned and zones are not made bare ahead of time.
        /// </summary>
        private static HashSet<Vector2s> Generated(ZoneSystem system)
        {
            if (!s_generatedLooked)
            {
                s_generatedLooked = true;
                try
                {
                    // The field is taken only when its type is HashSet<Vector2s>. Any other type,
                    // or a reflection error, leaves it unset and logs the warning once.
                    FieldInfo field = typeof(ZoneSystem).GetField("m_generatedZones",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (field != null && field.FieldType == typeof(HashSet<Vector2s>)) s_generatedField = field;
                }
                catch (Exception)
                {
                    s_generatedField = null;
                }
                if (s_generatedField == null)
                {
                    WeaponsOfMassDestructionPlugin.Log?.LogWarning(
                        "[Blast] the game's ZoneSystem.m_generatedZones was not found: land inside a wide blast that nobody has been near keeps its trees and rocks (said once).");
                }
            }
            // GetValue returns a reference to the game's set, so adds made by MakeBare land in
            // that set. The set is read afresh from the given system on each call.
            return s_generatedField != null
                ? s_generatedField.GetValue(system) as HashSet<Vector2s> : null;
        }

        /// <summary>
        /// Ends the sweep: Running turns false first, then the report is built from every counter
        /// and logged as a warning when stopped is not null, or as info otherwise. The per-blast
        /// lists are cleared, while the prefab cache is kept for the next blast in the same scene.
        /// </summary>
        private static void Finish(string stopped)
        {
            Running = false;
            s_records.Clear();

            int total = 0;
            for (int k = 0; k < Kinds; k++) total += s_removed[k];

            StringBuilder text = new StringBuilder(512);
            text.Append("[Blast] records at ").Append(FxLocal.Vec(s_center))
                .Append(FormattableString.Invariant($" R={s_radius:0.#} id={s_id:X}: "));
            // s_zoneAt counts the zones fully judged, so a stopped sweep reports how far it got.
            text.Append(s_zoneAt).Append(" of ").Append(s_zones.Count).Append(" zones (")
                .Append(s_bare).Append(" never made and left bare, ")
                .Append(s_grow).Append(" never made and left to be made)");
            text.Append("; records read ").Append(s_read).Append(", removed ").Append(total);
            if (total > 0)
            {
                text.Append(" (");
                bool first = true;
                for (int k = 0; k < Kinds; k++)
                {
                    if (s_removed[k] == 0) continue;
                    if (!first) text.Append(", ");
                    first = false;
                    text.Append(KindNames[k]).Append(' ').Append(s_removed[k]);
                }
                text.Append(')');
            }
            text.Append(", left standing ").Append(s_standing)
                .Append(" (too far out for what they are made of)");
            // The spared total is the sum of the seven spared counters listed after it.
            text.Append("; spared ").Append(
                    s_sparedPlace + s_sparedWard + s_sparedRule + s_sparedTamed + s_sparedKept + s_sparedChest + s_sparedShip)
                .Append(" (protected place ").Append(s_sparedPlace)
                .Append(", ward ").Append(s_sparedWard)
                .Append(", structure setting ").Append(s_sparedRule)
                .Append(", tamed ").Append(s_sparedTamed)
                .Append(", wards/portals/beds ").Append(s_sparedKept)
                .Append(", chests with things in them ").Append(s_sparedChest)
                .Append(", ships with a player near ").Append(s_sparedShip).Append(')');
            text.Append("; with an object and left to the sweep ").Append(s_withObject);
            text.Append("; wards ").Append(s_wards.Count).Append(", protected places ").Append(s_places.Count);
            // Ticks turned to milliseconds: 30,000,000 ticks at a frequency of 10,000,000 give
            // 3000.0 ms.
            text.Append(FormattableString.Invariant($"; {1000.0 * s_ticks / Stopwatch.Frequency:0.0} ms over {s_frames} frame(s), {Time.realtimeSinceStartup - s_started:0.00} s"));
            // Place results are reported only when at least one place was removed or kept.
            if (s_placesRemoved > 0 || s_placesKept > 0)
            {
                text.Append("; places removed whole as records: ").Append(s_placesRemoved);
                if (s_placesKept > 0) text.Append(" (").Append(s_placesKept).Append(" kept: somebody was inside)");
            }
            if (s_shelter.Exists)
            {
                text.Append("; behind the blast shield and left alone: ").Append(s_sparedShield);
            }
            if (stopped != null) text.Append("; ").Append(stopped);

            LastReport = text.ToString();
            if (stopped != null) WeaponsOfMassDestructionPlugin.Log?.LogWarning(LastReport);
            else WeaponsOfMassDestructionPlugin.Log?.LogInfo(LastReport);

            s_zones.Clear();
            s_wardZones.Clear();
            s_wards.Clear();
            s_places.Clear();
        }

        /// <summary>
        /// Scans the square of zone indices that bounds the disc and keeps the zones Touches
        /// accepts, each with its middle's distance from the centre. For centre (0,0) and radius
        /// 100, both axes run from −2 to 2.
        /// </summary>
        private static void Zones(Vector3 center, float radius, List<ZoneJob> into)
        {
            int minX = ZoneIndex(center.x - radius);
            int maxX = ZoneIndex(center.x + radius);
            int minZ = ZoneIndex(center.z - radius);
            int maxZ = ZoneIndex(center.z + radius);
            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    if (!Touches(center, radius, x, z)) continue;
                    float dx = x * ZoneSize - center.x;
                    float dz = z * ZoneSize - center.z;
                    into.Add(new ZoneJob { Id = new Vector2s(x, z), Away = Mathf.Sqrt(dx * dx + dz * dz) });
                }
            }
        }

        /// <summary>
        /// The zones a disc touches, for reading the wards whose protection could reach into it.
        /// </summary>
        private static void WardZones(Vector3 center, float radius, List<Vector2s> into)
        {
            int minX = ZoneIndex(center.x - radius), maxX = ZoneIndex(center.x + radius);
            int minZ = ZoneIndex(center.z - radius), maxZ = ZoneIndex(center.z + radius);
            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    if (Touches(center, radius, x, z))
                    {
                        into.Add(new Vector2s(x, z));
                    }
                }
            }
        }

        /// <summary>
        /// Clamping the centre into the zone's square gives the zone's point nearest the centre; a
        /// centre inside the zone gives distance 0. For centre (0,0), radius 100 and zone (2,0) the
        /// point is (96,0), and 9216 ≤ 10000, so it touches; zone (2,1) gives (96,32), and 10240
        /// &gt; 10000, so it does not.
        /// </summary>
        private static bool Touches(Vector3 center, float radius, int x, int z)
        {
            float dax = Mathf.Clamp(center.x, x * ZoneSize - ZoneSize / 2f,
                x * ZoneSize + ZoneSize / 2f);
            float daz = Mathf.Clamp(center.z, z * ZoneSize - ZoneSize / 2f,
                z * ZoneSize + ZoneSize / 2f);
            // The point of the zone nearest the blast's centre, measured against the disc.
            float dx = dax - center.x;
            float dz = daz - center.z;
            return dx * dx + dz * dz <= radius * radius;
        }

        /// <summary>
        /// Zone index of a coordinate, with zones centred on multiples of 64: 100 gives
        /// floor(132/64) = 2, −33 gives floor(−1/64) = −1, and 32 already falls in zone 1.
        /// </summary>
        private static int ZoneIndex(float coordinate)
        {
            return Mathf.FloorToInt((coordinate + ZoneSize / 2f) / ZoneSize);
        }
    }

    /// <summary>Drives the work on the records, one step per frame. Destroyed with its scene, it stops
    /// the sweep so nothing is left running against a destroyed scene.</summary>
    public sealed class RecordSweepRunner : MonoBehaviour
    {
        /// <summary>
        /// Each frame the runner asks RecordSweep to step. When it is destroyed, it reports its
        /// loss, so a running sweep can finish with a report.
        /// </summary>
        void Update() { RecordSweep.Tick(this); }
        void OnDestroy() { RecordSweep.RunnerGone(this); }
    }
}
