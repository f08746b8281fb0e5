using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    // Loading before the blast, so it can be shaped by what is there.
    //
    // The rocket only lands inside the world the game already has in detail,
    // which is the part kept close to the players. When a blast is aimed
    // further out, the zones underneath it are loaded here first, on the host,
    // using the game's own methods in the way the server reaches them.
    //
    // The blast's zones are loaded, held, and given back. A held zone's
    // records are added to the ones the game is about to create, so its
    // objects are built as they would be near a player, and the zone is handed
    // back once no site names it any more.
    internal static class FarZones
    {
        internal const float Margin = 16f;

        // How long a site is held while the blast for it has not landed yet.
        private const float OpenLimit = 180f;

        // How long a site from earlier in a salvo is kept once a later one is
        // begun: the whole of the fire-and-forget drive to it.
        private const float OlderSitesKeep = 20f;

        // The most zones one site is ever held as, whatever the radius asks.
        private const int MaxZonesPerHold = 64;

        // The most ground roots handed out in one pass, so that a heavy blast
        // cannot end the frame it was launched in.
        private const int RootsPerFrame = 2;

        // How often the held zones are told that they are kept, and their
        // ground told to show.
        private const float KeepAliveEvery = 0.5f;

        // How often another zone of what lets go is handed back, when there
        // are some.
        private const float ReleaseEvery = 0.3f;

        // The hide distance given to the ground of a held zone, so that it is
        // never hidden.
        private const float NeverHide = 100000f;

        // How far the far ground under one is lowered, so that nothing of the
        // crater's edge shows above it from a distance. Well past the crater
        // depth and the kick, and small enough that a mountain under it is not
        // taken apart.
        private const float LodSink = 150f;

        // How far around a vertex of the far ground its corners are looked up,
        // so that only a vertex well inside held ground is lowered.
        private const float LodStep = 10f;

        // The game's zone size.
        private const float ZoneSize = 64f;

        private static int s_leaving;
        private static float s_minX;
        private static float s_maxX;
        private static float s_minZ;
        private static float s_maxZ;

        // Reused for telling a ground renderer its hide distance.
        private static MaterialPropertyBlock s_block;
        private static int s_hideId;

        private static ZNetScene s_scene;
        private static FarZonesRunner s_runner;
        private static float s_nextKeepAlive;
        private static float s_nextRelease;
        private static bool s_lodDirty;

        private static Func<ZoneSystem, Vector2s, bool> s_poke;

        private static bool s_installed;
        private static bool s_patched;
        private static string s_fault;
        private static bool s_warnedPass;
        private static bool s_warnedTick;
        private static bool s_warnedLod;
        private static bool s_warnedShow;

        private static int s_added;
        private static int s_passes;

        private static readonly List<Hold> s_holds = new List<Hold>();
        private static readonly Dictionary<Vector2s, Zone> s_zones = new Dictionary<Vector2s, Zone>();
        private static readonly List<Zone> s_list = new List<Zone>();
        private static readonly List<ZDO> s_records = new List<ZDO>(1024);
        private static readonly HashSet<ZDO> s_waiting = new HashSet<ZDO>();
        private static readonly List<LodSunk> s_sunk = new List<LodSunk>();
        private static readonly Dictionary<Vector2s, MeshRenderer> s_deep = new Dictionary<Vector2s, MeshRenderer>();
        private static readonly List<Vector2s> s_deepGone = new List<Vector2s>();
        private static readonly List<Vector3> s_vertices = new List<Vector3>(8192);
        private static readonly Dictionary<int, float> s_wardRadius = new Dictionary<int, float>();
        private static readonly SimulationDistance s_oneZone = new SimulationDistance(0, 0, false);
        private static readonly List<Vector3> s_wards = new List<Vector3>();

        internal static void Install(Harmony harmony)
        {
            // Runs once per session. A failure is final, and Available then reports s_fault.
            if (s_installed) return;
            s_installed = true;

            try
            {
                // The poke method must match exactly, taking a Vector2s and returning bool, for
                // the delegate below to bind.
                var poke = typeof(ZoneSystem).GetMethod("PokeLocalZone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new Type[] { typeof(Vector2s) }, null);
                if (poke == null || poke.ReturnType != typeof(bool))
                {
                    s_fault = "ZoneSystem.PokeLocalZone(Vector2s) was not found in this game version";
                }
                else
                {
                    s_poke = (Func<ZoneSystem, Vector2s, bool>)Delegate.CreateDelegate(typeof(Func<ZoneSystem, Vector2s, bool>), poke);
                }

                System.Reflection.MethodInfo create = typeof(ZNetScene).GetMethod("CreateObjects", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new Type[] { typeof(List<ZDO>), typeof(List<ZDO>) }, null);
                if (create == null)
                {
                    s_fault = (s_fault != null ? s_fault + "; " : "") + "ZNetScene.CreateObjects(List<ZDO>, List<ZDO>) was not found in this game version";
                }
                else if (s_fault == null)
                {
                    harmony.Patch(create, prefix: new HarmonyMethod(typeof(FarZones).GetMethod(nameof(BeforeCreateObjects), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
                    s_patched = true;
                }
            }
            catch (Exception e)
            {
                s_fault = "setting up failed: " + e.GetType().Name + ": " + e.Message;
            }

            if (s_fault != null)
            {
                // Any fault clears both the patch flag and the poke, so Available refuses however
                // far setup got. A patch already applied then does nothing, because no zone can be
                // held.
                s_patched = false;
                s_poke = null;
                WeaponsOfMassDestructionPlugin.Log?.LogError("[Far] far loading switched off for this session: " + s_fault
                    + ". The rocket only lands inside what the game has loaded, with the blast held to the size that fits there.");
            }
            else
            {
                WeaponsOfMassDestructionPlugin.Log?.LogInfo("[Far] ready: zones for a far blast are built on demand "
                    + "(1 patch: ZNetScene.CreateObjects; 1 private method: ZoneSystem.PokeLocalZone).");
            }
        }

        internal static bool Available(out string why)
        {
            if (Settings.FarLoading != null && !Settings.FarLoading.Value) { why = "FarLoading is switched off"; return false; }
            if (!s_patched || s_poke == null) { why = s_fault ?? "far loading was not set up"; return false; }

            ZNet net = ZNet.instance;
            if (net == null) { why = "no world is running"; return false; }
            // Checked before IsServer, because a dedicated server is also a server but builds no
            // objects.
            if (net.IsDedicated()) { why = "a dedicated server builds nothing"; return false; }
            if (!net.IsServer()) { why = "you joined somebody else's game: only the host has the far parts of the world"; return false; }

            why = null;
            return true;
        }

        // A site, and the zones under it, are kept until the blasts ask for
        // less or the world is left; a second request over the same site only
        // says, again, that it is wanted.
        internal static bool Begin(long id, Vector3 center, float radius, out string note)
        {
            try
            {
                if (!Available(out note)) return false;
                // !(radius > 0f) also turns away NaN, which fails every comparison.
                if (!FxLocal.IsFinite(center) || !FxLocal.IsFinite(radius) || !(radius > 0f)) { note = "not a usable disc"; return false; }

                ZNetScene scene = ZNetScene.instance;
                if (scene == null || ZoneSystem.instance == null || ZDOMan.instance == null) { note = "the world is not there (loading or closing)"; return false; }

                EnterWorld(scene);

                Hold hold = Find(id);
                if (hold == null)
                {
                    hold = new Hold { Id = id };
                    s_holds.Add(hold);
                }
                hold.Center = center;
                hold.Radius = radius;
                hold.Settled = false;
                hold.Until = Time.realtimeSinceStartup + OpenLimit;

                // What an earlier one in the salvo shaped for is no longer
                // what this one asks, so that one is not kept all the way out
                // when this site is what will land.
                for (int i = 0; i < s_holds.Count; i++)
                {
                    // Min only ever shortens an earlier settled hold's time, never lengthens it.
                    // Holds that have not landed yet keep their full OpenLimit.
                    if (s_holds[i] != hold && s_holds[i].Settled) s_holds[i].Until = Mathf.Min(s_holds[i].Until, Time.realtimeSinceStartup + OlderSitesKeep);
                }

                // On a repeat Begin the zone list is recomputed from the new disc, so a site that
                // moved or shrank lets go of the zones it no longer touches on the next Rebuild.
                hold.Zones.Clear();
                ZonesOf(center, radius, hold.Zones);
                // A hold over 64 zones is dropped at once, and Rebuild marks any zone only it
                // named as leaving. With ZoneSize 64 this caps the radius at roughly 4 to 5 zones.
                if (hold.Zones.Count > MaxZonesPerHold)
                {
                    s_holds.Remove(hold);
                    note = hold.Zones.Count + " zones is more than is ever held for one blast";
                    Rebuild();
                    return false;
                }

                Rebuild();
                EnsureRunner();

                int newZones = 0;
                // The count of zones beyond the game's area is only for the note. The game's near
                // rule can change as the reference point moves.
                for (int i = 0; i < hold.Zones.Count; i++) if (s_zones.TryGetValue(hold.Zones[i], out Zone zone) && !IsNear(zone.Id)) newZones++;
                note = hold.Zones.Count + " zones held, " + newZones + " of them beyond what the game has loaded";
                return true;
            }
            catch (Exception e)
            {
                note = "it failed: " + e.GetType().Name + ": " + e.Message;
                WeaponsOfMassDestructionPlugin.Log?.LogError("[Far] the zones of a blast could not be held: " + e);
                return false;
            }
        }

        // Notes the zone of a detailed heightmap with a deep crater in it, so
        // that the far ground over that zone is lowered and its ground shown
        // too. A zone that is already noted is left as it is.
        internal static void NoteDeep(Heightmap map)
        {
            try
            {
                // Only detailed heightmaps note a zone; the far ground is what gets lowered, so it
                // must not note itself.
                if (map == null || map.IsDistantLod) return;

                ZNetScene scene = ZNetScene.instance;
                if (scene == null || ZoneSystem.instance == null) return;

                Vector2s zone = ZoneSystem.GetZone(map.transform.position);
                // A deep zone already noted is skipped only when it belongs to this world. The
                // same zone id from an earlier world is taken again after EnterWorld clears
                // things.
                if (s_deep.ContainsKey(zone) && scene == s_scene) return;

                EnterWorld(scene);
                s_deep[zone] = map.GetComponent<MeshRenderer>();
                Bound();
                s_lodDirty = true;
                EnsureRunner();
            }
            catch (Exception e)
            {
                if (!s_warnedShow)
                {
                    s_warnedShow = true;
                    WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Far] a zone with a deep crater could not be noted (said once; the crater may look filled in from a distance): " + e.Message);
                }
            }
        }

        // The blast has landed, and what was held for it is kept for the
        // given time more, then let go.
        internal static void Settle(long id, float keepSeconds)
        {
            Hold hold = Find(id);
            if (hold == null) return;

            hold.Settled = true;
            // A time that is negative, zero or not finite lets go on the next tick.
            hold.Until = Time.realtimeSinceStartup + (keepSeconds > 0f && FxLocal.IsFinite(keepSeconds) ? keepSeconds : 0f);
        }

        internal static bool Holds(long id) => Find(id) != null;

        /// <summary>
        /// Whether a zone stays loaded for a blast: the game keeps a zone of its own near area,
        /// and a held zone is kept here until it is let go.
        /// </summary>
        internal static bool Keeps(Vector2s zone) => IsNear(zone) || (s_zones.TryGetValue(zone, out Zone held) && !held.Leaving);

        // True when every zone a disc touches is loaded and, for a zone beyond
        // the game's own near area, held, passed over at least once and with
        // no objects of it still to come.
        internal static bool Ready(Vector3 center, float radius, out int zones, out int missing, out int objectsToCome)
        {
            zones = 0;
            missing = 0;
            objectsToCome = 0;

            ZoneSystem system = ZoneSystem.instance;
            ZNet net = ZNet.instance;
            if (system == null || net == null) return false;

            // Reference zone and distance are read once per call, so every zone in the disc is
            // judged against the same near area.
            Vector2s reference = ZoneSystem.GetZone(net.GetReferencePosition());
            SimulationDistance ours = net.GetSyncedSimulationDistance();

            int minX = ZoneIndex(center.x - radius);
            int maxX = ZoneIndex(center.x + radius);
            int minZ = ZoneIndex(center.z - radius);
            int maxZ = ZoneIndex(center.z + radius);
            for (int iz = minZ; iz <= maxZ; iz++)
            {
                for (int ix = minX; ix <= maxX; ix++)
                {
                    if (!Touches(center, radius, ix, iz)) continue;
                    zones++;
                    Vector2s zone = new Vector2s(ix, iz);

                    // A zone the game's own rule calls near is the game's to
                    // load; any other is ready only once it is held here.
                    if (Blast.InNearArea(system, reference, ours, zone))
                    {
                        if (!system.IsZoneLoaded(zone)) missing++;
                    }
                    else if (!s_zones.TryGetValue(zone, out Zone held) || held.Leaving || !system.IsZoneLoaded(zone) || held.Passes < 1)
                    {
                        missing++;
                    }
                    else
                    {
                        objectsToCome += held.Pending;
                    }
                }
            }

            // A disc that touches no zone is never ready.
            return zones > 0 && missing == 0 && objectsToCome == 0;
        }

        // Whether every zone a disc touches is loaded by the game.
        internal static bool GroundReady(Vector3 center, float radius)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return false;

            int x0 = ZoneIndex(center.x - radius);
            int x1 = ZoneIndex(center.x + radius);
            int z0 = ZoneIndex(center.z - radius);
            int z1 = ZoneIndex(center.z + radius);
            int walked = 0;
            for (int iz = z0; iz <= z1; iz++)
            {
                for (int ix = x0; ix <= x1; ix++)
                {
                    if (!Touches(center, radius, ix, iz)) continue;
                    walked++;
                    if (!zones.IsZoneLoaded(new Vector2s(ix, iz))) return false;
                }
            }
            // Returns false when no zone is touched, the same as Ready.
            return walked > 0;
        }

        internal static string Status()
        {
            string availability = Available(out string why) ? "available" : "NOT available (" + why + ")";
            int rooted = 0;
            int pending = 0;
            int topUp = 0;
            for (int i = 0; i < s_list.Count; i++)
            {
                if (s_list[i].Rooted) rooted++;
                if (!s_list[i].Near) topUp++;
                pending += s_list[i].Pending;
            }
            return "far zones: " + availability
                + "; holds " + s_holds.Count + ", zones " + s_list.Count + " (" + topUp + " beyond the game's own, "
                + rooted + " with terrain, " + pending + " objects still to come, " + s_leaving + " waiting to be let go)"
                + "; records added on the last pass " + s_added + ", passes " + s_passes
                + ", far ground lowered in " + s_sunk.Count + " mesh(es)";
        }

        // What is built inside a disc and within a height band of its centre,
        // counted from the world's records: only a record with a creator is
        // counted, and it is counted as warded when it lies inside an enabled
        // player ward, otherwise as in the blast.
        internal static bool CountBuilt(Vector3 center, float radius, float up, bool wardsCount, out int inBlast, out int inWards, out string fault)
        {
            inBlast = 0;
            inWards = 0;
            fault = null;

            ZDOMan zdos = ZDOMan.instance;
            ZNetScene scene = ZNetScene.instance;
            ZNet net = ZNet.instance;
            if (zdos == null || scene == null || net == null || !net.IsServer()) { fault = "the world's records are not on this machine"; return false; }

            try
            {
                s_wards.Clear();
                if (wardsCount)
                {
                    // A ward standing in a zone next to the disc can still
                    // reach into it, so the wards are gathered one zone further
                    // out.
                    float reach = radius + ZoneSize;
                    int ax0 = ZoneIndex(center.x - reach);
                    int ax1 = ZoneIndex(center.x + reach);
                    int ay0 = ZoneIndex(center.z - reach);
                    int ay1 = ZoneIndex(center.z + reach);
                    for (int iz = ay0; iz <= ay1; iz++)
                    {
                        for (int ix = ax0; ix <= ax1; ix++)
                        {
                            s_records.Clear();
                            zdos.FindSectorObjects(new Vector2s(ix, iz), s_oneZone, s_records, null);
                            for (int r = 0; r < s_records.Count; r++)
                            {
                                ZDO record = s_records[r];
                                float protects = WardRadius(scene, record.GetPrefab());
                                // A switched-off area is nobody's protection.
                                if (protects > 0f && record.GetBool(ZDOVars.s_enabled, false))
                                {
                                    Vector3 at = record.GetPosition();
                                    // The ward's radius is stored in the y slot, because only x
                                    // and z take part in the test.
                                    s_wards.Add(new Vector3(at.x, protects, at.z));
                                }
                            }
                        }
                    }
                }

                int x0 = ZoneIndex(center.x - radius);
                int x1 = ZoneIndex(center.x + radius);
                int z0 = ZoneIndex(center.z - radius);
                int z1 = ZoneIndex(center.z + radius);
                for (int iz = z0; iz <= z1; iz++)
                {
                    for (int ix = x0; ix <= x1; ix++)
                    {
                        if (!Touches(center, radius, ix, iz)) continue;
                        s_records.Clear();
                        zdos.FindSectorObjects(new Vector2s(ix, iz), s_oneZone, s_records, null);
                        for (int r = 0; r < s_records.Count; r++)
                        {
                            ZDO record = s_records[r];
                            // A record with no creator, or a creator of 0, is world-placed and not
                            // counted as built.
                            if (record.GetLong(ZDOVars.s_creator, 0L) == 0L) continue;
                            Vector3 at = record.GetPosition();
                            if (Mathf.Abs(at.y - center.y) > up) continue;
                            float dx = at.x - center.x;
                            float dz = at.z - center.z;
                            // The edge of the disc itself is outside: "less than" the radius
                            // counts, "equal to" does not. A ward's edge works the same way.
                            if (dx * dx + dz * dz >= radius * radius) continue;

                            bool protectedSpot = false;
                            for (int k = 0; k < s_wards.Count; k++)
                            {
                                float wx = at.x - s_wards[k].x;
                                float wz = at.z - s_wards[k].z;
                                if (wx * wx + wz * wz < s_wards[k].y * s_wards[k].y) { protectedSpot = true; break; }
                            }
                            if (protectedSpot) inWards++; else inBlast++;
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                inBlast = 0;
                inWards = 0;
                fault = e.GetType().Name + ": " + e.Message;
                return false;
            }
            finally
            {
                // The shared lists are emptied even after a failure, so a later pass does not see
                // stale records or wards.
                s_records.Clear();
                s_wards.Clear();
            }
        }

        // The player ward radius of a prefab, or 0 when it is none, looked up
        // once for each prefab seen.
        internal static float WardRadius(ZNetScene scene, int prefab)
        {
            if (prefab == 0) return 0f;
            // Prefabs with no ward are cached as 0 too, so each prefab hash is looked up in the
            // scene only once per world. Forget clears this cache.
            if (s_wardRadius.TryGetValue(prefab, out float cached)) return cached;

            float found = 0f;
            GameObject asset = scene.GetPrefab(prefab);
            PrivateArea area = asset != null ? asset.GetComponent<PrivateArea>() : null;
            // Only a ward owned by the player faction, with a positive radius, counts.
            if (area != null && area.m_ownerFaction == Character.Faction.Players && area.m_radius > 0f) found = area.m_radius;

            s_wardRadius[prefab] = found;
            return found;
        }

        // Prefix on ZNetScene.CreateObjects: the records of the held far zones
        // are added to the list the game is about to create objects for.
        private static void BeforeCreateObjects(List<ZDO> __0)
        {
            // Returning early when nothing is held keeps the hook to a single check on every
            // CreateObjects call.
            if (s_list.Count == 0 || __0 == null) return;
            try { AddRecords(__0); }
            catch (Exception e)
            {
                if (!s_warnedPass)
                {
                    s_warnedPass = true;
                    WeaponsOfMassDestructionPlugin.Log?.LogError("[Far] adding the held zones' records failed (said once): " + e);
                }
            }
        }

        private static void AddRecords(List<ZDO> wanted)
        {
            ZNetScene scene = ZNetScene.instance;
            ZoneSystem system = ZoneSystem.instance;
            ZDOMan zdos = ZDOMan.instance;
            ZNet net = ZNet.instance;
            // The prefix does nothing until Begin or NoteDeep has tied s_scene to this scene, so a
            // stale list from a world that has been left is never used.
            if (scene == null || system == null || zdos == null || net == null || scene != s_scene) return;

            Vector2s reference = ZoneSystem.GetZone(net.GetReferencePosition());
            SimulationDistance ours = net.GetSyncedSimulationDistance();

            s_waiting.Clear();
            bool wantedBuilt = false;
            int added = 0;
            for (int i = 0; i < s_list.Count; i++)
            {
                Zone zone = s_list[i];
                zone.Near = Blast.InNearArea(system, reference, ours, zone.Id);

                // A zone the game calls near is the game's to keep, and its
                // records are already in the game's own list.
                if (zone.Near)
                {
                    // Near zones drop their pass count. If the game later stops calling a zone
                    // near, it must have a pass of its own here before Ready counts it again.
                    zone.Pending = 0;
                    zone.Passes = 0;
                    continue;
                }

                // Not until the ground is there: until then there is nothing
                // kept, but nothing to lose either, and the records that turn
                // up in the sector later will.
                if (!zone.Rooted)
                {
                    zone.Pending = 0;
                    zone.Passes = 0;
                    continue;
                }

                if (!wantedBuilt)
                {
                    wantedBuilt = true;
                    // The game's own not-yet-created records seed s_waiting, so a record that is
                    // both in the game's list and in a held zone is not added a second time. This
                    // is built only once per pass, and only when some zone needs it.
                    for (int w = 0; w < wanted.Count; w++) if (!wanted[w].Created) s_waiting.Add(wanted[w]);
                }

                // FindSectorObjects appends into s_records, which is shared with CountBuilt. It is
                // cleared before each zone so records from another zone or call never mix in.
                s_records.Clear();
                zdos.FindSectorObjects(zone.Id, s_oneZone, s_records, null);

                int pending = 0;
                for (int r = 0; r < s_records.Count; r++)
                {
                    ZDO record = s_records[r];
                    if (!record.Created)
                    {
                        // A record that is already waiting to be created is
                        // not added a second time.
                        if (!s_waiting.Add(record)) continue;

                        // Counted as still to come only when the game has a
                        // prefab to build it from.
                        int prefab = record.GetPrefab();
                        // Pending counts only records the game can build. A record with no prefab,
                        // or an unknown one, would never be created, and would keep Ready false
                        // for good.
                        if (prefab != 0 && scene.GetPrefab(prefab) != null) pending++;
                    }
                    // Records already created are added too. The game's CreateObjects is handed
                    // the full set of a held zone, as it would be for a zone near a player.
                    wanted.Add(record);
                    added++;
                }

                zone.Records = s_records.Count;
                zone.Pending = pending;
                // Ready needs at least one pass after rooting, so a zone's objects are known to
                // have been asked for before the blast may land.
                zone.Passes++;
            }
            s_records.Clear();
            s_waiting.Clear();

            s_added = added;
            s_passes++;
        }

        // Runner tick: a runner that is not the current one removes itself;
        // the current one keeps the held zones.
        internal static void Tick(FarZonesRunner runner)
        {
            // A runner left over from an earlier world, or a second one, destroys itself, so only
            // s_runner ever steps the state.
            if (runner != s_runner) { UnityEngine.Object.Destroy(runner.gameObject); return; }
            try { Step(); }
            catch (Exception e)
            {
                if (!s_warnedTick)
                {
                    s_warnedTick = true;
                    WeaponsOfMassDestructionPlugin.Log?.LogError("[Far] keeping the held zones failed (said once): " + e);
                }
            }
        }

        private static void Step()
        {
            ZNetScene scene = ZNetScene.instance;
            ZoneSystem system = ZoneSystem.instance;

            // The world is gone underneath: whatever was built into it went
            // with it, so what was kept is not known to be there any more.
            if (scene == null || system == null || scene != s_scene) { Forget(); return; }

            float now = Time.realtimeSinceStartup;

            bool holdsChanged = false;
            // Holds are walked backwards so RemoveAt does not skip the entry after the one
            // removed.
            for (int i = s_holds.Count - 1; i >= 0; i--)
            {
                if (now >= s_holds[i].Until) { s_holds.RemoveAt(i); holdsChanged = true; }
            }
            if (holdsChanged) Rebuild();

            // A few zone roots per frame at most, so the rocket is not held
            // up; a zone is rooted once the game has its ground.
            if (s_poke != null)
            {
                int given = 0;
                for (int i = 0; i < s_list.Count && given < RootsPerFrame; i++)
                {
                    Zone zone = s_list[i];
                    if (zone.Rooted) continue;
                    // PokeLocalZone is called only while the zone has no ground. Each call that
                    // returns true uses up one of the RootsPerFrame slots, so at most 2 zones are
                    // rooted per frame.
                    if (!HasGround(zone.Id) && s_poke(system, zone.Id)) given++;
                    // Ground is checked again straight after the poke, so a zone whose heightmap
                    // came up at once is marked rooted in the same frame.
                    if (HasGround(zone.Id))
                    {
                        // Its edge is judged by the real surface from the
                        // moment there is ground there.
                        zone.Rooted = true;
                        s_lodDirty = true;
                    }
                }
            }

            if (now >= s_nextKeepAlive)
            {
                s_nextKeepAlive = now + KeepAliveEvery;
                KeepAlive(system);
            }

            if (s_leaving > 0 && now >= s_nextRelease)
            {
                s_nextRelease = now + ReleaseEvery;
                // At most one leaving zone is dropped every ReleaseEvery (0.3 s), so letting go of
                // many zones spreads the hide-distance resets over time. It walks backwards and
                // stops at the first one found.
                for (int i = s_list.Count - 1; i >= 0; i--)
                {
                    if (s_list[i].Leaving)
                    {
                        s_zones.Remove(s_list[i].Id);
                        s_list.RemoveAt(i);
                        s_leaving--;
                        Bound();
                        s_lodDirty = true;
                        // ApplySettingsOnAll puts back the game's hide distance on every
                        // heightmap, including those still held. HideAsTheGameDoes therefore tells
                        // held and deep ground to show again right after.
                        HideAsTheGameDoes();
                        break;
                    }
                }
            }

            // The runner goes only once there is nothing held, nothing leaving, no lowered mesh
            // left to raise and no deep zone. Destroying it earlier would leave far ground
            // lowered.
            if (s_holds.Count == 0 && s_list.Count == 0 && s_sunk.Count == 0 && s_deep.Count == 0)
            {
                FarZonesRunner runner = s_runner;
                s_runner = null;
                if (runner != null) UnityEngine.Object.Destroy(runner.gameObject);
            }
        }

        // Every half second: a rooted zone whose ground is gone is rooted
        // again later, a rooted zone is poked so the game keeps it, and the
        // ground of held and deep zones is told to show.
        private static void KeepAlive(ZoneSystem system)
        {
            for (int i = 0; i < s_list.Count; i++)
            {
                Zone zone = s_list[i];
                // A rooted zone whose heightmap the game has unloaded goes back to being unrooted,
                // with its renderer and pass count cleared. Ready then waits for it to be rooted
                // and passed over again.
                if (zone.Rooted && !HasGround(zone.Id))
                {
                    zone.Rooted = false;
                    zone.Ground = null;
                    zone.Passes = 0;
                    s_lodDirty = true;
                }
                // Poking a rooted zone every half second keeps the game from unloading it. Missed
                // pokes let the ground go, which the check above then notices.
                if (s_poke != null && zone.Rooted) s_poke(system, zone.Id);
                if (zone.Rooted) Show(zone);
            }

            // A zone with a deep crater has its ground told to show as well,
            // for as long as that ground is there.
            if (s_deep.Count > 0)
            {
                s_deepGone.Clear();
                foreach (System.Collections.Generic.KeyValuePair<Vector2s, MeshRenderer> entry in s_deep)
                {
                    // A destroyed renderer compares equal to null in Unity, so deep zones whose
                    // ground was unloaded are dropped here.
                    if (entry.Value == null || !HasGround(entry.Key)) { s_deepGone.Add(entry.Key); continue; }
                    Tell(entry.Value);
                }
                if (s_deepGone.Count > 0)
                {
                    for (int i = 0; i < s_deepGone.Count; i++) s_deep.Remove(s_deepGone[i]);
                    s_deepGone.Clear();
                    Bound();
                    s_lodDirty = true;
                }
            }

            // The lowering runs at the keep-alive rate, not every frame, because it reads and
            // writes whole meshes.
            SinkFarGround();
        }

        // Whether the game has a zone's own ground.
        private static bool HasGround(Vector2s zone) => Heightmap.FindHeightmap(ZoneSystem.GetZonePos(zone)) != null;

        // The ground of a held zone is looked up at the zone's own position
        // until it is found, and then told to show.
        private static void Show(Zone zone)
        {
            try
            {
                // The renderer is cached on the zone and cleared when the ground goes. The
                // heightmap lookup runs only until it is first found.
                if (zone.Ground == null)
                {
                    Heightmap map = Heightmap.FindHeightmap(ZoneSystem.GetZonePos(zone.Id));
                    zone.Ground = map != null ? map.GetComponent<MeshRenderer>() : null;
                    if (zone.Ground == null) return;
                }
                Tell(zone.Ground);
            }
            catch (Exception e)
            {
                if (!s_warnedShow)
                {
                    s_warnedShow = true;
                    WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Far] a held zone's ground could not be told to show (said once; the blast still works, it may not be seen from afar): " + e.Message);
                }
            }
        }

        // Sets the ground's hide distance out of reach, so that it is not
        // hidden from a distance.
        private static void Tell(MeshRenderer ground)
        {
            try
            {
                // The property block and shader id are made on first use, not in a static
                // initialiser, so nothing from Unity is made before it is needed.
                if (s_block == null)
                {
                    s_block = new MaterialPropertyBlock();
                    s_hideId = Shader.PropertyToID("_LodHideDistance");
                }
                // Reading the renderer's current block first keeps any other per-renderer values.
                // Only the hide distance is overwritten.
                ground.GetPropertyBlock(s_block);
                s_block.SetFloat(s_hideId, NeverHide);
                ground.SetPropertyBlock(s_block);
            }
            catch (Exception e)
            {
                if (!s_warnedShow)
                {
                    s_warnedShow = true;
                    WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Far] a zone's ground could not be told to show (said once; the crater may not be seen from afar): " + e.Message);
                }
            }
        }

        // Gives the hide distance back the way the game sets it, on all
        // ground, and then tells the ground still held to show again.
        private static void HideAsTheGameDoes()
        {
            try { Heightmap.ApplySettingsOnAll(); }
            catch (Exception e)
            {
                if (!s_warnedShow)
                {
                    s_warnedShow = true;
                    WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Far] the ground's hide distance could not be given back to the game (said once): " + e.Message);
                }
            }
            for (int i = 0; i < s_list.Count; i++) if (s_list[i].Rooted) Show(s_list[i]);
            foreach (System.Collections.Generic.KeyValuePair<Vector2s, MeshRenderer> entry in s_deep)
            {
                if (entry.Value != null) Tell(entry.Value);
            }
        }

        // Makes the far ground over held ground lower by a fixed amount, so
        // that nothing of it shows above the crater from a distance.
        //
        // A vertex of a distant ground mesh is lowered only when it and the
        // four corners a step around it all lie on held ground, so the edge of
        // what is held is left as it was. What was lowered is remembered, and
        // put back before the next lowering or once the game has rebuilt the
        // mesh.
        private static void SinkFarGround()
        {
            try
            {
                bool goneHome = false;
                for (int i = s_sunk.Count - 1; i >= 0; i--)
                {
                    LodSunk sunk = s_sunk[i];
                    // A mesh that is not where it was left is not the one
                    // that was lowered.
                    if (sunk.Mesh == null || sunk.Mesh.vertexCount != sunk.VertexCount)
                    {
                        s_sunk.RemoveAt(i);
                        goneHome = true;
                        continue;
                    }

                    if (sunk.Indices.Count == 0) continue;
                    sunk.Mesh.GetVertices(s_vertices);

                    // A mesh the game has put back no longer has its first
                    // lowered vertex where it was left.
                    float found = s_vertices[sunk.Indices[0]].y;
                    // The check looks only at the first lowered vertex, at a tolerance of 0.01. If
                    // it sits anywhere but its remembered height less LodSink, the mesh is taken
                    // to have been rebuilt, and its remembered heights are dropped without being
                    // written back.
                    if (Mathf.Abs(found - (sunk.Heights[0] - LodSink)) > 0.01f)
                    {
                        s_sunk.RemoveAt(i);
                        goneHome = true;
                    }
                }

                if (!s_lodDirty && !goneHome) return;
                s_lodDirty = false;

                // Everything lowered is raised first, so one vertex is never lowered twice and a
                // shrunk held area leaves no sunk ground behind. The lowering below then starts
                // again from the game's own heights.
                RaiseFarGround();
                // With nothing held and no deep zone, raising was all there was to do, and the
                // runner can then find s_sunk empty and go.
                if (s_list.Count == 0 && s_deep.Count == 0) return;

                System.Collections.Generic.List<IMonoUpdater> all = Heightmap.Instances;
                for (int i = 0; i < all.Count; i++)
                {
                    Heightmap lod = all[i] as Heightmap;
                    if (lod == null || !lod.IsDistantLod) continue;

                    MeshFilter shaper = lod.GetComponent<MeshFilter>();
                    Mesh mesh = shaper != null ? shaper.sharedMesh : null;
                    if (mesh == null) continue;

                    Transform moved = lod.transform;
                    Bounds box = mesh.bounds;
                    Vector3 centre = moved.TransformPoint(box.center);
                    // The box is widened by 1 on each side, so a mesh whose edge lies exactly on
                    // the bound is not skipped through rounding.
                    float halfX = box.extents.x + 1f;
                    float halfZ = box.extents.z + 1f;
                    // This cheap box test skips far meshes wholly outside the held bounds before
                    // any vertex is read. The bounds come from Bound(), so Bound must run before
                    // s_lodDirty is acted on.
                    if (centre.x + halfX < s_minX || centre.x - halfX > s_maxX
                        || centre.z + halfZ < s_minZ || centre.z - halfZ > s_maxZ) continue;

                    mesh.GetVertices(s_vertices);

                    LodSunk sunk = null;
                    for (int v = 0; v < s_vertices.Count; v++)
                    {
                        Vector3 at = moved.TransformPoint(s_vertices[v]);
                        if (at.x < s_minX || at.x > s_maxX || at.z < s_minZ || at.z > s_maxZ) continue;
                        // Only where the vertex and the corners a step around
                        // it are all on held ground.
                        if (!DeepInHeld(at.x, at.z)) continue;

                        // The vertex count is kept to tell a rebuilt mesh apart later, and the
                        // LodSunk is made only when at least one vertex is lowered, so meshes left
                        // unchanged are never tracked.
                        if (sunk == null) sunk = new LodSunk { Mesh = mesh, At = moved.position, VertexCount = s_vertices.Count };
                        Vector3 place = s_vertices[v];
                        sunk.Indices.Add(v);
                        sunk.Heights.Add(place.y);
                        place.y -= LodSink;
                        s_vertices[v] = place;
                    }

                    if (sunk != null)
                    {
                        mesh.SetVertices(s_vertices);
                        // The bounds are recalculated because they follow the lowered vertices;
                        // the box test above relies on them the next time round.
                        mesh.RecalculateBounds();
                        s_sunk.Add(sunk);
                    }
                }
            }
            catch (Exception e)
            {
                if (!s_warnedLod)
                {
                    s_warnedLod = true;
                    WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Far] the far ground under a held zone could not be lowered (said once; the blast still works, the crater may not be seen from afar): " + e.Message);
                }
            }
            finally
            {
                s_vertices.Clear();
            }
        }

        private static void RaiseFarGround()
        {
            for (int i = 0; i < s_sunk.Count; i++)
            {
                LodSunk sunk = s_sunk[i];
                if (sunk.Mesh == null || sunk.Mesh.vertexCount != sunk.VertexCount) continue;
                sunk.Mesh.GetVertices(s_vertices);
                for (int v = 0; v < sunk.Indices.Count; v++)
                {
                    Vector3 place = s_vertices[sunk.Indices[v]];
                    place.y = sunk.Heights[v];
                    s_vertices[sunk.Indices[v]] = place;
                }
                sunk.Mesh.SetVertices(s_vertices);
                sunk.Mesh.RecalculateBounds();
            }
            s_sunk.Clear();
            s_vertices.Clear();
        }

        // Whether a point and the four diagonal corners a step around it all
        // stand on held ground.
        private static bool DeepInHeld(float x, float z) => RootedAt(x, z)
            && RootedAt(x - LodStep, z - LodStep) && RootedAt(x + LodStep, z - LodStep)
            && RootedAt(x - LodStep, z + LodStep) && RootedAt(x + LodStep, z + LodStep);

        // A rooted held zone counts, and so does a zone with a deep crater,
        // which no held site may have named.
        private static bool RootedAt(float x, float z)
        {
            Vector2s place = new Vector2s(ZoneIndex(x), ZoneIndex(z));
            return (s_zones.TryGetValue(place, out Zone zone) && zone.Rooted) || s_deep.ContainsKey(place);
        }

        private static Hold Find(long id)
        {
            for (int i = 0; i < s_holds.Count; i++) if (s_holds[i].Id == id) return s_holds[i];
            return null;
        }

        // Which zones are kept, which are not any more, and where the held
        // ground now runs out: from what the held sites name.
        private static void Rebuild()
        {
            // Named is cleared for every zone and set again from the holds, so a zone named by no
            // hold becomes Leaving. It stays in s_list until the release step removes it.
            for (int i = 0; i < s_list.Count; i++) s_list[i].Named = false;

            for (int h = 0; h < s_holds.Count; h++)
            {
                List<Vector2s> zones = s_holds[h].Zones;
                for (int i = 0; i < zones.Count; i++)
                {
                    if (!s_zones.TryGetValue(zones[i], out Zone zone))
                    {
                        zone = new Zone { Id = zones[i] };
                        s_zones.Add(zones[i], zone);
                        s_list.Add(zone);
                    }
                    zone.Named = true;
                }
            }

            // s_leaving is recounted from scratch, and the release step counts it down, so the two
            // must stay in step.
            s_leaving = 0;
            for (int i = 0; i < s_list.Count; i++)
            {
                Zone zone = s_list[i];
                zone.Leaving = !zone.Named;
                if (zone.Leaving) s_leaving++;
            }

            Bound();
            s_lodDirty = true;
        }

        // Where the held ground runs out, so that far ground outside it is
        // skipped.
        private static void Bound()
        {
            s_minX = s_minZ = float.MaxValue;
            s_maxX = s_maxZ = float.MinValue;
            // Float min and max starting values mean that with no zones the bounds are empty, and
            // the box test skips every mesh.
            for (int i = 0; i < s_list.Count; i++) Reach(s_list[i].Id);
            foreach (System.Collections.Generic.KeyValuePair<Vector2s, MeshRenderer> entry in s_deep) Reach(entry.Key);
        }

        private static void Reach(Vector2s id)
        {
            // A zone's centre is at index times the zone size, matching ZoneIndex. Zone (2, -1)
            // covers x 96 to 160 and z -96 to -32.
            float cx = id.x * ZoneSize;
            float cz = id.y * ZoneSize;
            s_minX = Mathf.Min(s_minX, cx - ZoneSize / 2f); s_maxX = Mathf.Max(s_maxX, cx + ZoneSize / 2f);
            s_minZ = Mathf.Min(s_minZ, cz - ZoneSize / 2f); s_maxZ = Mathf.Max(s_maxZ, cz + ZoneSize / 2f);
        }

        private static bool IsNear(Vector2s zone)
        {
            ZoneSystem system = ZoneSystem.instance;
            ZNet net = ZNet.instance;
            // False without a running world, so the note then counts every held zone as beyond
            // what the game has loaded.
            return system != null && net != null
                && Blast.InNearArea(system, ZoneSystem.GetZone(net.GetReferencePosition()), net.GetSyncedSimulationDistance(), zone);
        }

        private static void EnterWorld(ZNetScene scene)
        {
            if (scene == s_scene) return;
            // A different world, or a restart of the game in between: nothing
            // kept belongs to the one there is now.
            Forget();
            s_scene = scene;
        }

        private static void Forget()
        {
            s_holds.Clear();
            s_zones.Clear();
            s_list.Clear();
            s_leaving = 0;
            // The lowered meshes are forgotten without being raised, because they belonged to the
            // world that is gone.
            s_sunk.Clear();
            s_deep.Clear();
            s_wardRadius.Clear();
            s_scene = null;
            s_lodDirty = false;

            FarZonesRunner runner = s_runner;
            s_runner = null;
            if (runner != null) UnityEngine.Object.Destroy(runner.gameObject);
        }

        // One runner at a time.
        private static void EnsureRunner()
        {
            if (s_runner != null) return;
            GameObject host = new GameObject("WMD_FarZones");
            s_runner = host.AddComponent<FarZonesRunner>();
        }

        internal static void RunnerGone(FarZonesRunner runner)
        {
            // Only the current runner going away clears the state. Destroying a stale runner
            // leaves what it holds untouched.
            if (runner == s_runner) { s_runner = null; Forget(); }
        }

        private static void ZonesOf(Vector3 center, float radius, List<Vector2s> into)
        {
            // The box of zone indices spans the disc's bounding square, and the corners of it that
            // the disc misses are dropped by Touches. A disc of radius 100 at the origin walks
            // zones -2 to 2 on each axis, 25 in all, and keeps those the circle reaches.
            int minX = ZoneIndex(center.x - radius);
            int maxX = ZoneIndex(center.x + radius);
            int minZ = ZoneIndex(center.z - radius);
            int maxZ = ZoneIndex(center.z + radius);
            for (int iz = minZ; iz <= maxZ; iz++)
            {
                for (int ix = minX; ix <= maxX; ix++)
                {
                    if (Touches(center, radius, ix, iz)) into.Add(new Vector2s(ix, iz));
                }
            }
        }

        private static bool Touches(Vector3 center, float radius, int x, int z)
        {
            // Distance from the centre to the nearest point of the zone's square, 0 on each axis
            // when the centre is within that axis's span. A centre at x 100 against zone 0 gives
            // 100 - 0 - 32 = 68.
            float dx = Mathf.Max(0f, Mathf.Abs(center.x - x * ZoneSize) - ZoneSize / 2f);
            float dz = Mathf.Max(0f, Mathf.Abs(center.z - z * ZoneSize) - ZoneSize / 2f);
            // A disc that only grazes a zone's edge still counts that zone, since the test is "at
            // most" the radius.
            return dx * dx + dz * dz <= radius * radius;
        }

        /// <summary>
        /// Zone of a coordinate, with zones centred on multiples of the zone size: -32 up to just
        /// under 32 is zone 0, 32 up to just under 96 is zone 1, and -33 is zone -1. The half-size
        /// shift makes the edge at 32 belong to the zone above.
        /// </summary>
        private static int ZoneIndex(float coordinate) => Mathf.FloorToInt((coordinate + ZoneSize / 2f) / ZoneSize);

        private sealed class Hold
        {
            public long Id;
            public Vector3 Center;
            public float Radius;
            public float Until;
            public bool Settled;
            public readonly List<Vector2s> Zones = new List<Vector2s>();
        }

        private sealed class Zone
        {
            public Vector2s Id;
            public bool Near;
            public bool Rooted;
            public int Pending;
            public int Records;
            public int Passes;
            public bool Leaving;
            public bool Named;
            public MeshRenderer Ground;
        }

        private sealed class LodSunk
        {
            public Mesh Mesh;
            public Vector3 At;
            public int VertexCount;
            public readonly List<int> Indices = new List<int>();
            public readonly List<float> Heights = new List<float>();
        }
    }
}
