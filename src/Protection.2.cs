/*
 * Decides what a blast around a point may hit and what it must spare. It builds flat x/z circles
 * (ProtectedDisc) from loaded locations, from the world's planned location instances and from
 * enabled player wards. It also sorts prefabs into BlastKind records, which Judge weighs against
 * the settings and the ward and sacred flags. Location ranks, and a table of single-instance
 * places built per ZoneSystem, are cached in static dictionaries that every caller shares. A
 * second path finds unprotected places whose centre lies within the clear radius and destroys them
 * through their LocationProxy, loose parts first, logging each kind of failure once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    public static class Protection
    {
        /// <summary>
        /// Added to a place's radius for sacred discs and planned discs, and to the ground
        /// RemoveParts searches; ordinary discs keep the bare radius, so a place of radius 20 gives
        /// a sacred disc of 24.
        /// </summary>
        public const float SacredMargin = 4f;
        /// <summary>
        /// Flat distance from a place's entrance within which a player who is in an interior counts
        /// as inside that place's interior; InsideOf compares it squared.
        /// </summary>
        public const float InteriorReach = 96f;

        /// <summary>
        /// Rank cache keyed by the Location's instance ID. It is emptied wholesale once it holds
        /// more than 512 entries, and ranks are then worked out again on demand.
        /// </summary>
        private static readonly Dictionary<int, PlaceRank> s_ranks =
            new Dictionary<int, PlaceRank>();
        /// <summary>
        /// The ZoneSystem that s_single was built from; when ZoneSystem.instance is a different
        /// object, the table is rebuilt.
        /// </summary>
        private static ZoneSystem s_singleFrom;
        /// <summary>
        /// Prefab name to whether that place is unique or has a quantity of exactly 1; the first
        /// enabled entry for a name wins.
        /// </summary>
        private static readonly Dictionary<string, bool> s_single =
            new Dictionary<string, bool>();
        /// <summary>
        /// Scratch collections reused across calls; each use clears them before and after, so they
        /// hold nothing between calls.
        /// </summary>
        private static readonly List<Location> s_doomed = new List<Location>();
        private static readonly List<Ward> s_doomWards = new List<Ward>();
        private static readonly HashSet<int> s_partPrefabs = new HashSet<int>();
        private static readonly List<ZDO> s_partRecords = new List<ZDO>(512);
        /// <summary>
        /// Distance argument handed to FindSectorObjects for each zone that RemoveParts walks
        /// itself.
        /// </summary>
        private static readonly SimulationDistance s_oneZone = new SimulationDistance(0, 0, false);
        /// <summary>
        /// Each flag lets its error be logged only the first time in the process's life; later
        /// failures of that kind stay silent.
        /// </summary>
        private static bool s_locationFailureLogged;
        private static bool s_wardFailureLogged;
        private static bool s_removeFailureLogged;

        /// <summary>
        /// Sacred places near the fireball, each widened by SacredMargin. Like every disc builder
        /// here, it appends to the list and never clears it.
        /// </summary>
        public static void ProtectedDiscs(
            Vector3 center, float reach, List<ProtectedDisc> into)
        {
            LocationDiscs(center, reach, into, true);
        }

        // The places that are not protected, around a fireball that could
        // reach them.
        public static void OrdinaryLocationDiscs(
            Vector3 center, float reach, List<ProtectedDisc> into)
        {
            LocationDiscs(center, reach, into, false);
        }

        // Every enabled ward, around a fireball that could reach it.
        public static void WardDiscs(
            Vector3 center, float reach, List<ProtectedDisc> into)
        {
            // With no list to fill there is nothing to do, and the settings are not read.
            if (into == null)
            {
                return;
            }

            try
            {
                // Settings are read fresh on each call; under the Everything rule wards shelter
                // nothing, so no ward discs are produced.
                if (!WardsCount(BlastSettings.Read().Structures))
                {
                    return;
                }

                // A ward counts when its nearest edge is within reach: a ward 30 away with radius
                // 10 against a reach of 25 gives 30 - 10 = 20, which is at most 25, so it is kept.
                var limit = Reach(reach);
                var found = new List<Ward>();
                CollectWards(found);
                foreach (var ward in found)
                {
                    if (Flat(ward.Position, center) - ward.Radius > limit)
                    {
                        continue;
                    }

                    into.Add(new ProtectedDisc
                    {
                        Center = ward.Position,
                        Radius = ward.Radius,
                        Name = "ward",
                    });
                }
            }
            catch (Exception e)
            {
                // Discs already appended before the failure stay in the list.
                LogWardFailure(e);
            }
        }

        // Wards count unless the rule takes everything.
        internal static bool WardsCount(StructureRule rule)
        {
            // Only Everything turns wards off; None, WorldOnly and OutsideWards all keep them in
            // play.
            return rule != StructureRule.Everything;
        }

        // Maps the settings onto the decision. A mode this mod has never
        // heard of is none.
        internal static StructureRule Rule(StructureDamageMode mode)
        {
            switch (mode)
            {
                case StructureDamageMode.WorldOnly:
                    return StructureRule.WorldOnly;
                case StructureDamageMode.OutsideWards:
                    return StructureRule.OutsideWards;
                case StructureDamageMode.Everything:
                    return StructureRule.Everything;
                default:
                    return StructureRule.None;
            }
        }

        // Maps the drops setting onto the decision.
        internal static DropsRule Rule(DropsMode mode)
        {
            switch (mode)
            {
                case DropsMode.Sparse:
                    return DropsRule.Sparse;
                case DropsMode.Vanilla:
                    return DropsRule.Vanilla;
                default:
                    return DropsRule.None;
            }
        }

        /// <summary>
        /// The enum value passes through as an index only from 0 to 8; any other value, such as 9
        /// or a negative one, becomes -1.
        /// </summary>
        internal static int Material(WearNTear.MaterialType material)
        {
            var index = (int)material;
            return index >= 0 && index <= 8 ? index : -1;
        }

        /// <summary>
        /// Tests components in a fixed order and returns at the first match, so the order decides
        /// the kind. An object with both WearNTear and TreeBase is a Piece, and one with ItemDrop
        /// and Character is an Item. Never and world-record objects return before HasPiece,
        /// Keepsake or Kind are filled.
        /// </summary>
        internal static PrefabInfo Classify(GameObject root)
        {
            // Strips the clone suffix Unity adds, so "Beech1(Clone)" is stored as "Beech1".
            var info = new PrefabInfo { Name = PrefabName(root.name) };
            info.Never = NeverReason(root);
            if (info.Never != null)
            {
                info.Kind = BlastKind.Never;
                return info;
            }

            // World records return with Kind still at its default and no piece or keepsake data.
            if (IsWorldRecord(root))
            {
                return info;
            }

            // HasPiece is recorded apart from Kind, so Judge can treat a creature or tree that
            // also carries Piece as a building.
            info.HasPiece = root.GetComponent<Piece>() != null;
            // Keepsake is set alongside the kind rather than instead of it; a bed with WearNTear
            // is still a Piece.
            if (root.GetComponent<PrivateArea>() != null)
            {
                info.Keepsake = "ward";
            }
            else if (root.GetComponent<TeleportWorld>() != null)
            {
                info.Keepsake = "portal";
            }
            else if (root.GetComponent<Bed>() != null)
            {
                info.Keepsake = "bed";
            }

            if (root.GetComponent<ItemDrop>() != null)
            {
                info.Kind = BlastKind.Item;
                return info;
            }

            var creature = root.GetComponent<Character>();
            if (creature != null)
            {
                info.Kind = BlastKind.Creature;
                info.BaseHealth = creature.m_health;
                return info;
            }

            var wear = root.GetComponent<WearNTear>();
            if (wear != null)
            {
                info.Kind = BlastKind.Piece;
                info.BaseHealth = wear.m_health;
                info.Material = Material(wear.m_materialType);
                return info;
            }

            var tree = root.GetComponent<TreeBase>();
            if (tree != null)
            {
                info.Kind = BlastKind.Tree;
                info.BaseHealth = tree.m_health;
                return info;
            }

            if (root.GetComponent<TreeLog>() != null)
            {
                info.Kind = BlastKind.Log;
                return info;
            }

            var fractured = root.GetComponent<MineRock5>();
            if (fractured != null)
            {
                info.Kind = BlastKind.Rock;
                info.Rock = RockShape.Fractured;
                // A fractured rock counts every collider under its root, inactive ones included,
                // as a piece.
                info.RockPieces = Colliders(root);
                info.RockPieceHealth = fractured.m_health;
                return info;
            }

            var oldRock = root.GetComponent<MineRock>();
            if (oldRock != null)
            {
                info.Kind = BlastKind.Rock;
                info.Rock = RockShape.Old;
                // An old-style rock counts colliders under its area root when one is set,
                // otherwise under the object itself.
                info.RockPieces = Colliders(oldRock.m_areaRoot != null ? oldRock.m_areaRoot : root);
                info.RockPieceHealth = oldRock.m_health;
                return info;
            }

            // A destructible that keeps a mining rock inside it is a
            // break-through rather than scenery: the rock is the target,
            // not the marker it was hidden behind.
            var destructible = root.GetComponent<Destructible>();
            if (destructible != null)
            {
                var seed = RockInside(destructible);
                if (seed != null)
                {
                    info.Kind = BlastKind.Rock;
                    info.Rock = RockShape.Seed;
                    info.RockPieces = Colliders(seed.gameObject);
                    info.RockPieceHealth = seed.m_health;
                    return info;
                }

                info.Kind = BlastKind.Small;
                info.BaseHealth = destructible.m_health;
                // Whether it holds items is searched through inactive children as well.
                info.HoldsItems = root.GetComponentInChildren<Container>(true) != null;
                return info;
            }

            if (root.GetComponent<Ragdoll>() != null)
            {
                info.Kind = BlastKind.Ragdoll;
                return info;
            }

            // A Pickable is only classed when none of the earlier components matched; anything
            // left over keeps the default kind.
            if (root.GetComponent<Pickable>() != null)
            {
                info.Kind = BlastKind.Pickable;
            }

            return info;
        }

        /// <summary>
        /// Returns the MineRock5 on the prefab that a destructible spawns when destroyed; it is
        /// null when there is no destructible, no spawned prefab, or that prefab has no MineRock5.
        /// </summary>
        internal static MineRock5 RockInside(Destructible destructible)
        {
            var held = destructible == null ? null : destructible.m_spawnWhenDestroyed;
            if (held == null)
            {
                return null;
            }

            return held.GetComponent<MineRock5>();
        }

        /// <summary>
        /// Checks run in a fixed order and the first that applies gives the answer: never, sacred,
        /// keepsake, building, creature, then scenery. None means the object may be hit. For
        /// buildings and tamed creatures, Ward is reported only when the same object would be
        /// allowed outside a ward, so the ward alone is what spares it.
        /// </summary>
        internal static SpareReason Judge(
            PrefabInfo info,
            ZNetView view,
            bool inWard,
            bool inSacred,
            ref BlastSettings settings)
        {
            if (info.Kind == BlastKind.Never)
            {
                return SpareReason.Never;
            }

            if (inSacred)
            {
                return SpareReason.Protected;
            }

            // Keepsakes such as wards, portals and beds are spared only when KeepSpecial is set;
            // even then a sacred place or a never kind takes precedence.
            if (info.Keepsake != null && settings.KeepSpecial)
            {
                return SpareReason.AlwaysKept;
            }

            // An item that carries Piece is still judged as an item and falls through to the
            // scenery test.
            if (info.Kind == BlastKind.Piece
                || (info.HasPiece && info.Kind != BlastKind.Item))
            {
                // Only objects with a Piece placed by a player count as player-built; a WearNTear
                // without Piece is judged world-built.
                bool player = info.HasPiece && IsPlayerBuilt(view);
                if (BlastRules.PieceAllowed(settings.Structures, player, inWard))
                {
                    return SpareReason.None;
                }

                // Example: a player wall inside a ward under OutsideWards is refused at
                // inWard=true but would be allowed at false, so the ward is the reason and Ward is
                // returned.
                if (inWard && BlastRules.PieceAllowed(settings.Structures, player, false))
                {
                    return SpareReason.Ward;
                }

                return player ? SpareReason.PlayerBuilt : SpareReason.WorldBuilt;
            }

            if (info.Kind == BlastKind.Creature)
            {
                // The creature is looked up on the network view's object, so the view must not be
                // null for creatures.
                var creature = view.GetComponent<Character>();
                if (creature == null || creature.IsPlayer())
                {
                    // Living players are never scenery this mod touches.
                    return SpareReason.Never;
                }

                // An untamed creature is always fair game; a tamed one depends on the rule, the
                // SpareTamed setting and the ward.
                if (!creature.IsTamed()
                    || BlastRules.TamedAllowed(
                        settings.Structures, settings.SpareTamed, inWard))
                {
                    return SpareReason.None;
                }

                // Tamed is reported when no ward is involved, or when the creature would be spared
                // even outside the ward.
                if (!inWard || !BlastRules.TamedAllowed(
                        settings.Structures, settings.SpareTamed, false))
                {
                    return SpareReason.Tamed;
                }

                return SpareReason.Ward;
            }

            // Everything left (trees, rocks, logs, items, small objects) can only be spared by a
            // ward under the current rule.
            if (!BlastRules.SceneryAllowed(settings.Structures, inWard))
            {
                return SpareReason.Ward;
            }

            return SpareReason.None;
        }

        internal static bool IsPlayerBuilt(ZNetView view)
        {
            var piece = view.GetComponent<Piece>();
            return piece != null && piece.IsPlacedByPlayer();
        }

        /// <summary>
        /// Keeps only player-faction wards with a positive radius whose network record is valid and
        /// marked enabled; a missing enabled flag reads as false. Results are appended to the list.
        /// </summary>
        internal static void CollectWards(List<Ward> into)
        {
            foreach (var ward in GamePlaces.Wards())
            {
                if (ward == null
                    || ward.m_ownerFaction != Character.Faction.Players
                    || ward.m_radius <= 0f)
                {
                    continue;
                }

                var wardView = ward.GetComponent<ZNetView>();
                if (wardView == null || !wardView.IsValid()
                    || !wardView.GetZDO().GetBool(ZDOVars.s_enabled, false))
                {
                    continue;
                }

                into.Add(new Ward
                {
                    Position = ward.transform.position,
                    Radius = ward.m_radius,
                });
            }
        }

        internal static bool InsideWard(List<Ward> wards, Vector3 point)
        {
            for (var i = 0; i < wards.Count; i++)
            {
                var ward = wards[i];
                // Strict less-than: a point exactly on a ward's rim is outside it, whereas
                // InsideDisc counts the rim as inside.
                if (FlatSqr(ward.Position, point) < ward.Radius * ward.Radius)
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool InsideDisc(List<ProtectedDisc> discs, Vector3 point)
        {
            for (var i = 0; i < discs.Count; i++)
            {
                var disc = discs[i];
                // Inclusive on the rim: a disc of radius 10 contains a point exactly 10 away on
                // the flat plane.
                if (FlatSqr(disc.Center, point) <= disc.Radius * disc.Radius)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Height is ignored; points at different y above the same spot are at distance 0.
        /// </summary>
        internal static float Flat(Vector3 a, Vector3 b)
        {
            return Mathf.Sqrt(FlatSqr(a, b));
        }

        internal static float FlatSqr(Vector3 a, Vector3 b)
        {
            var dx = a.x - b.x;
            var dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Null or empty names become "?". The name is cut at the first '(' only when that is not
        /// the first character, so "(x)" stays whole while "Rock (1)" becomes "Rock".
        /// </summary>
        internal static string PrefabName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "?";
            }

            var cut = name.IndexOf('(');
            return cut <= 0 ? name : name.Substring(0, cut).TrimEnd();
        }

        /// <summary>
        /// Shared by the sacred and ordinary lists: a place lands in the sacred list only when
        /// IsProtected is true, and in the ordinary list only when it is false. Only sacred discs
        /// are widened by SacredMargin.
        /// </summary>
        private static void LocationDiscs(
            Vector3 center, float reach, List<ProtectedDisc> into, bool sacred)
        {
            if (into == null)
            {
                return;
            }

            try
            {
                var limit = Reach(reach);
                foreach (var location in GamePlaces.Locations())
                {
                    if (location == null)
                    {
                        continue;
                    }

                    var at = location.transform.position;
                    var grounds = location.GetMaxRadius();
                    // The !(>= 0) form also catches NaN, which fails every comparison.
                    if (!(grounds >= 0f) || float.IsInfinity(grounds))
                    {
                        // A place whose size cannot be read only loses
                        // that footprint.
                        grounds = 0f;
                    }

                    var wider = sacred ? grounds + SacredMargin : grounds;
                    // The flat distance test runs before IsProtected, so only places near enough
                    // are ranked and enter the rank cache.
                    if (Flat(at, center) - wider > limit)
                    {
                        continue;
                    }

                    if (IsProtected(location) != sacred)
                    {
                        continue;
                    }

                    into.Add(new ProtectedDisc
                    {
                        Center = at,
                        Radius = wider,
                        Name = PrefabName(location.name),
                    });
                }
            }
            catch (Exception e)
            {
                // This flag is shared with PlannedDiscs, so a failure in either one is logged only
                // once for both.
                if (!s_locationFailureLogged)
                {
                    s_locationFailureLogged = true;
                    WeaponsOfMassDestructionPlugin.Log.LogError(
                        "[Blast] the locations around a blast could not be read (said once): " + e);
                }
            }
        }

        /// <summary>
        /// Until the setting is bound, the null check falls back to sparing special places as well
        /// as vital ones.
        /// </summary>
        internal static bool SpareSpecial()
        {
            return Settings.SparedPlaces == null
                || Settings.SparedPlaces.Value == SparedPlacesMode.Special;
        }

        /// <summary>
        /// Vital places are always protected; special places are protected only while SpareSpecial
        /// holds.
        /// </summary>
        internal static bool IsProtected(Location location)
        {
            var rank = RankOf(location);
            return rank == PlaceRank.Vital
                || (rank == PlaceRank.Special && SpareSpecial());
        }

        /// <summary>
        /// Worked out once per Location instance and cached. The tiers are tested from Vital down
        /// and the first match wins, so a no-build place holding a Trader is Vital. Each Holds call
        /// scans the whole hierarchy, including inactive children.
        /// </summary>
        internal static PlaceRank RankOf(Location location)
        {
            var id = location.GetInstanceID();
            if (s_ranks.TryGetValue(id, out var known))
            {
                return known;
            }

            PlaceRank rank;
            if (IsStart(location)
                || Holds<Trader>(location)
                || Holds<BossStone>(location)
                || IsSingle(location))
            {
                rank = PlaceRank.Vital;
            }
            else if (location.m_noBuild
                || Holds<OfferingBowl>(location)
                || Holds<Vegvisir>(location)
                || Holds<RuneStone>(location)
                || Holds<Teleport>(location))
            {
                rank = PlaceRank.Special;
            }
            else
            {
                rank = PlaceRank.Ordinary;
            }

            // The check runs before the insert, so the cache peaks at 513 entries and then starts
            // again with one.
            if (s_ranks.Count > 512)
            {
                s_ranks.Clear();
            }

            s_ranks[id] = rank;
            return rank;
        }

        private static bool IsStart(Location location)
        {
            // Compares the clone-stripped place name with the game's start location name; it is
            // false when there is no Game or no start name.
            var game = Game.instance;
            return game != null
                && !string.IsNullOrEmpty(game.m_StartLocation)
                && PrefabName(location.name) == game.m_StartLocation;
        }

        private static bool IsSingle(Location location)
        {
            try
            {
                var zones = ZoneSystem.instance;
                if (zones == null || zones.m_locations == null)
                {
                    return false;
                }

                // The table is built once per ZoneSystem object, and a new world's instance forces
                // a rebuild.
                if (!ReferenceEquals(zones, s_singleFrom))
                {
                    s_single.Clear();
                    s_singleFrom = zones;
                    foreach (var entry in zones.m_locations)
                    {
                        if (entry == null || !entry.m_enable
                            || string.IsNullOrEmpty(entry.m_prefabName)
                            || s_single.ContainsKey(entry.m_prefabName))
                        {
                            continue;
                        }

                        // For example, an entry with m_quantity 1 or m_unique set marks its prefab
                        // name as single, which makes matching places Vital.
                        s_single[entry.m_prefabName] =
                            entry.m_unique || entry.m_quantity == 1;
                    }
                }

                return s_single.TryGetValue(PrefabName(location.name), out var vital) && vital;
            }
            catch (Exception)
            {
                // Any failure while reading the table makes the place not single, so it falls
                // through to the lower tiers.
                return false;
            }
        }

        /// <summary>
        /// Rates a planned entry, which has no scene hierarchy to search: unique, a quantity of 1,
        /// or the start location counts as vital. Trader and boss contents play no part here.
        /// </summary>
        internal static bool IsVital(ZoneSystem.ZoneLocation entry)
        {
            if (entry == null)
            {
                return false;
            }

            var game = Game.instance;
            return entry.m_unique || entry.m_quantity == 1
                || (game != null
                    && !string.IsNullOrEmpty(entry.m_prefabName)
                    && entry.m_prefabName == game.m_StartLocation);
        }

        /// <summary>
        /// Builds sacred discs from the ZoneSystem's location instances rather than from loaded
        /// Location objects. Every instance is included while special places are spared; otherwise
        /// only vital entries are included. Each disc is widened by SacredMargin.
        /// </summary>
        internal static void PlannedDiscs(
            Vector3 center, float reach, List<ProtectedDisc> into)
        {
            if (into == null)
            {
                return;
            }

            try
            {
                var zones = ZoneSystem.instance;
                if (zones == null || zones.m_locationInstances == null)
                {
                    return;
                }

                var special = SpareSpecial();
                var limit = Reach(reach);
                foreach (var instance in zones.m_locationInstances)
                {
                    var entry = instance.Value.m_location;
                    // Read as (!special && !IsVital): with special places spared, every non-null
                    // entry passes.
                    if (entry == null || !special && !IsVital(entry))
                    {
                        continue;
                    }

                    // The larger of the exterior and interior radius is used as the place's
                    // ground.
                    var grounds = Mathf.Max(
                        entry.m_exteriorRadius, entry.m_interiorRadius);
                    if (!(grounds >= 0f) || float.IsInfinity(grounds))
                    {
                        grounds = 0f;
                    }

                    var wider = grounds + SacredMargin;
                    var at = instance.Value.m_position;
                    if (Flat(at, center) - wider > limit)
                    {
                        continue;
                    }

                    // An entry with no prefab name is labelled "a place" in the disc.
                    into.Add(new ProtectedDisc
                    {
                        Center = at,
                        Radius = wider,
                        Name = string.IsNullOrEmpty(entry.m_prefabName)
                            ? "a place" : entry.m_prefabName,
                    });
                }
            }
            catch (Exception e)
            {
                if (!s_locationFailureLogged)
                {
                    s_locationFailureLogged = true;
                    WeaponsOfMassDestructionPlugin.Log.LogError(
                        "[Blast] the world's list of places could not be read (said once): " + e);
                }
            }
        }

        // Whether the blast takes a whole place. Only when the spared places
        // are the vital ones alone, only within the blast's clear radius,
        // never a protected place, one inside a ward or one whose interior
        // a player stands in.
        internal static bool IsDoomed(
            Location location, Vector3 center, float blastRadius)
        {
            try
            {
                if (location == null || SpareSpecial())
                {
                    return false;
                }

                // Settings are read for this blast's radius; the clear distance compared below
                // comes from them.
                var settings = BlastSettings.Read(blastRadius);
                // Written as !(> 0) so that a NaN damage value also means nothing is doomed.
                if (!(settings.ObjectDamage > 0f)
                    || settings.Structures == StructureRule.None)
                {
                    return false;
                }

                var at = location.transform.position;
                // Measured from the place's centre, not its edge. A NaN clear value fails the <=
                // test, so nothing is doomed then either.
                if (!(Flat(at, center) <= settings.Clear) || IsProtected(location))
                {
                    return false;
                }

                // A place that stands inside a ward does not go either.
                if (WardsCount(settings.Structures))
                {
                    // The shared list is cleared before and after use, so no wards carry over
                    // between places.
                    s_doomWards.Clear();
                    CollectWards(s_doomWards);
                    var warded = InsideWard(s_doomWards, at);
                    s_doomWards.Clear();
                    if (warded)
                    {
                        return false;
                    }
                }

                return !InteriorInUse(location, at);
            }
            catch (Exception e)
            {
                LogRemoveFailure(e);
                return false;
            }
        }

        // Whether a player stands in the place's interior. Only the server
        // knows where every peer is.
        private static bool InteriorInUse(Location location, Vector3 at)
        {
            // A place without an interior is never treated as occupied.
            if (!location.m_hasInterior)
            {
                return false;
            }

            var zns = ZNet.instance;
            if (zns == null || !zns.IsServer())
            {
                // A client cannot see where the others are: better a sweep
                // that spares one place too many.
                return true;
            }

            // The local player is checked apart from the peer list; where there is none, only
            // peers are looked at.
            var me = Player.m_localPlayer;
            if (me != null && InsideOf(me.transform.position, at))
            {
                return true;
            }

            var peers = zns.GetPeers();
            if (peers != null)
            {
                for (var i = 0; i < peers.Count; i++)
                {
                    var peer = peers[i];
                    // Each peer's m_refPos is the position tested.
                    if (peer != null && InsideOf(peer.m_refPos, at))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool InsideOf(Vector3 point, Vector3 entrance)
        {
            // Both must hold: the game's interior test at that point, and a flat distance of at
            // most 96 from the entrance. A player in an interior 50 away counts; one 100 away does
            // not.
            return Character.InInterior(point)
                && FlatSqr(point, entrance) <= Protection.InteriorReach * Protection.InteriorReach;
        }

        /// <summary>
        /// Lists the places a blast would take without removing anything; on any error it returns
        /// "not known (" plus the exception type name.
        /// </summary>
        internal static string DoomedNames(Vector3 center, float blastRadius)
        {
            try
            {
                s_doomed.Clear();
                Doomed(center, blastRadius, s_doomed);
                var text = Names(s_doomed);
                s_doomed.Clear();
                return text;
            }
            catch (Exception e)
            {
                s_doomed.Clear();
                return "not known (" + e.GetType().Name + ")";
            }
        }

        // Removes every doomed place at once through its proxy, after its
        // own loose parts, and reports what went and what could not.
        internal static string RemoveDoomed(Vector3 center, float blastRadius)
        {
            var removed = 0;
            var failed = 0;
            var parts = 0;
            var named = "";
            try
            {
                s_doomed.Clear();
                Doomed(center, blastRadius, s_doomed);
                // With nothing doomed it returns "none" before any scene or proxy lookups.
                if (s_doomed.Count == 0)
                {
                    return "none";
                }

                // The names are taken before removal, while the Location objects are still alive.
                named = Names(s_doomed);
                var scene = ZNetScene.instance;
                for (var i = 0; i < s_doomed.Count; i++)
                {
                    var location = s_doomed[i];
                    try
                    {
                        // The place is removed through the LocationProxy on its parent transform;
                        // it counts as failed when there is no scene, no proxy, or no valid
                        // network view.
                        var parent = location == null ? null : location.transform.parent;
                        var proxy = parent == null ? null : parent.GetComponent<LocationProxy>();
                        var view = proxy == null ? null : proxy.GetComponent<ZNetView>();
                        if (scene == null || view == null || !view.IsValid())
                        {
                            failed++;
                            continue;
                        }

                        // The place's own loose parts go first; a failure
                        // there still lets the place itself go.
                        try
                        {
                            parts += RemoveParts(location, scene);
                        }
                        catch (Exception e)
                        {
                            LogRemoveFailure(e);
                        }

                        // Takes ownership of the proxy's network record before destroying it
                        // through ZNetScene.
                        view.ClaimOwnership();
                        scene.Destroy(proxy.gameObject);
                        removed++;
                    }
                    catch (Exception e)
                    {
                        // A failure on one place is counted and the loop goes on with the rest.
                        failed++;
                        LogRemoveFailure(e);
                    }
                }
            }
            catch (Exception e)
            {
                LogRemoveFailure(e);
            }

            // The scratch list is cleared whether the loop finished or threw.
            s_doomed.Clear();
            if (removed == 0 && failed == 0)
            {
                return "none";
            }

            // For example: "2 (A, B) with 5 of their own parts the sweep does not know, 1 could
            // NOT be removed".
            return removed + " (" + named + ")"
                + (parts > 0 ? " with " + parts + " of their own parts the sweep does not know" : "")
                + (failed > 0 ? ", " + failed + " could NOT be removed" : "");
        }

        // The place's own unclassified parts across the zones its ground
        // touches, destroyed when they share the place's interior or
        // exterior and lie within its ground. Returns how many went.
        private static int RemoveParts(Location location, ZNetScene scene)
        {
            // Collects the prefab hashes of the networked children that ship with the place. It
            // then scans every zone touched by a square around the place's ground for network
            // records of those prefabs, and destroys live instances that sit on the same side of
            // the interior test and within the ground circle.
            var tree = ZDOMan.instance;
            if (tree == null)
            {
                return 0;
            }

            s_partPrefabs.Clear();
            var children = location.GetComponentsInChildren<ZNetView>(true);
            for (var i = 0; i < children.Length; i++)
            {
                // The place's own root object is excluded, so only its children define which
                // prefabs count as parts.
                if (children[i] != null && children[i].gameObject != location.gameObject)
                {
                    // The stable hash of the prefab name is the value ZDO.GetPrefab reports, so
                    // records can be matched by prefab alone.
                    s_partPrefabs.Add(Utils.GetPrefabName(children[i].gameObject).GetStableHashCode());
                }
            }

            if (s_partPrefabs.Count == 0)
            {
                return 0;
            }

            var at = location.transform.position;
            var grounds = location.GetMaxRadius();
            // Unlike LocationDiscs, a zero, NaN or infinite radius removes nothing rather than
            // searching a zero-sized ground.
            if (!(grounds > 0f) || float.IsInfinity(grounds))
            {
                return 0;
            }

            grounds += SacredMargin;
            var interior = Character.InInterior(at);
            var removed = 0;
            // The zone range covers the square bounding the ground circle; with ground 70 around x
            // = 100, zones from x = 30 to x = 170 are walked.
            var low = ZoneSystem.GetZone(new Vector3(at.x - grounds, 0f, at.z - grounds));
            var high = ZoneSystem.GetZone(new Vector3(at.x + grounds, 0f, at.z + grounds));
            for (var z = low.y; z <= high.y; z++)
            {
                for (var x = low.x; x <= high.x; x++)
                {
                    s_partRecords.Clear();
                    tree.FindSectorObjects(new Vector2s(x, z), s_oneZone, s_partRecords, null);
                    for (var r = 0; r < s_partRecords.Count; r++)
                    {
                        var record = s_partRecords[r];
                        if (record == null || !record.IsValid() || !s_partPrefabs.Contains(record.GetPrefab()))
                        {
                            continue;
                        }

                        var position = record.GetPosition();
                        // Parts must share the interior flag of the place's own position, which
                        // keeps an interior's parts apart from the ground above it, and must lie
                        // within the widened ground circle.
                        if (Character.InInterior(position) != interior
                            || FlatSqr(position, at) > grounds * grounds)
                        {
                            continue;
                        }

                        var part = scene.FindInstance(record);
                        // Only instantiated objects are taken. Anything Classify gives a kind is
                        // left to the regular sweep, as are proxies and terrain.
                        if (part == null || !part.IsValid()
                            || Classify(part.gameObject).Kind != BlastKind.None
                            || part.GetComponent<LocationProxy>() != null
                            || part.GetComponent<TerrainComp>() != null)
                        {
                            continue;
                        }

                        part.ClaimOwnership();
                        scene.Destroy(part.gameObject);
                        removed++;
                    }
                }
            }

            s_partRecords.Clear();
            s_partPrefabs.Clear();
            return removed;
        }

        private static void Doomed(Vector3 center, float blastRadius, List<Location> into)
        {
            // When special places are spared nothing is doomed, and IsDoomed checks the same
            // setting again for each place.
            if (SpareSpecial())
            {
                return;
            }

            var places = GamePlaces.Locations();
            for (var i = 0; i < places.Count; i++)
            {
                var location = places[i];
                if (location != null && IsDoomed(location, center, blastRadius))
                {
                    into.Add(location);
                }
            }
        }

        private static string Names(List<Location> places)
        {
            if (places.Count == 0)
            {
                return "none";
            }

            var text = new StringBuilder();
            // At most the first four names are written, with ", ..." added when there are more; a
            // null entry is written as "?".
            for (var i = 0; i < places.Count && i < 4; i++)
            {
                if (i > 0)
                {
                    text.Append(", ");
                }

                text.Append(places[i] != null ? PrefabName(places[i].name) : "?");
            }

            if (places.Count > 4)
            {
                text.Append(", ...");
            }

            return text.ToString();
        }

        private static void LogRemoveFailure(Exception e)
        {
            if (!s_removeFailureLogged)
            {
                s_removeFailureLogged = true;
                WeaponsOfMassDestructionPlugin.Log.LogError(
                    "[Blast] a place in the fireball could not be judged or removed (said once): " + e);
            }
        }

        // Whether the place holds a T at any depth: an active one counts,
        // an inactive one only when it or an object between it and the
        // place is networked.
        private static bool Holds<T>(Location location)
            where T : Component
        {
            var children = location.GetComponentsInChildren<T>(true);
            var root = location.transform;
            for (var i = 0; i < children.Length; i++)
            {
                var child = children[i];
                if (child == null)
                {
                    continue;
                }

                if (child.gameObject.activeInHierarchy)
                {
                    return true;
                }

                for (var t = child.transform; t != null && t != root; t = t.parent)
                {
                    if (t.GetComponent<ZNetView>() != null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the label of the first match, so an object carrying several of these components
        /// is labelled by the earliest test.
        /// </summary>
        private static string NeverReason(GameObject root)
        {
            if (root.GetComponent<Player>() != null)
            {
                return "player";
            }

            if (root.GetComponent<TombStone>() != null)
            {
                return "tombstone";
            }

            if (root.GetComponent<Leviathan>() != null)
            {
                return "leviathan";
            }

            if (root.GetComponent<Fish>() != null)
            {
                return "fish";
            }

            if (root.GetComponent<Raven>() != null)
            {
                return "raven";
            }

            if (root.GetComponent<Trader>() != null)
            {
                return "trader";
            }

            return null;
        }

        /// <summary>
        /// Objects with any of these components are world records, which Classify returns with no
        /// kind or piece data.
        /// </summary>
        private static bool IsWorldRecord(GameObject root)
        {
            return root.GetComponent<LocationProxy>() != null
                || root.GetComponent<TerrainComp>() != null
                || root.GetComponent<DungeonGenerator>() != null
                || root.GetComponent<CreatureSpawner>() != null
                || root.GetComponent<BossStone>() != null
                || root.GetComponent<OfferingBowl>() != null
                || root.GetComponent<Vegvisir>() != null
                || root.GetComponent<RuneStone>() != null
                || root.GetComponent<Teleport>() != null
                || root.GetComponent<HitArea>() != null;
        }

        private static int Colliders(GameObject root)
        {
            // Counts every collider below the root, inactive ones included; a null root counts as
            // 0.
            var colliders = root == null ? null : root.GetComponentsInChildren<Collider>(true);
            return colliders == null ? 0 : colliders.Length;
        }

        // Non-finite or non-positive radii become 0: a blast with a NaN reach
        // must not turn into a protection radius that poisons every disc
        // test (NaN <= x is false for every x).
        private static float Reach(float reach)
        {
            return !(reach > 0f) || float.IsInfinity(reach) ? 0f : reach;
        }

        private static void LogWardFailure(Exception e)
        {
            if (!s_wardFailureLogged)
            {
                s_wardFailureLogged = true;
                WeaponsOfMassDestructionPlugin.Log.LogError(
                    "[Blast] the wards around a blast could not be read (said once): " + e);
            }
        }
    }
}
