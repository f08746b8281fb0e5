/*
 * Decides what a blast may harm and which of the world's places it takes away. Classify sorts a
 * prefab root into a blast kind with its health, material and rock details, and Judge weighs that
 * against whether the object sits in an active player ward or a sacred disc and against the blast
 * settings, returning the reason it is spared or None. The disc builders fill a caller's list with
 * flat circles near a blast, which InsideDisc and InsideWard then test. RankOf caches each loaded
 * place's rank by instance id. RemoveDoomed puts doomed places on a shared static queue and
 * removes the first at once, and a PlaceRemover component drains the rest through RemoveNext until
 * RemoverGone drops the queue. Each kind of failure is logged at most once.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    // The world's places, the player wards, and the law for every piece and creature in a blast.
    // A VITAL place (the start, a trader, a boss stone, a place that comes at most once) is always
    // spared. A SPECIAL place (it cannot be built on, or it holds an offering bowl, a vegvisir, a
    // rune stone or a teleport) is spared while the setting says to spare special places. An
    // ORDINARY place is not spared. Unless the structures rule is Everything, an active player ward
    // spares what stands inside it.
    public static class Protection
    {
        /// <summary>
        /// Padding added to a place's own radius for ProtectedDiscs, PlannedDiscs and RemoveParts;
        /// a place of radius 20 gives a disc of radius 24.
        /// </summary>
        public const float SacredMargin = 4f;

        // How far, measured flat, from a place's position a body in an interior still counts as
        // inside that place.
        public const float InteriorReach = 96f;

        /// <summary>
        /// Rank per loaded location, keyed by Unity instance id, so the component searches in
        /// RankOf run once per place.
        /// </summary>
        private static readonly Dictionary<int, PlaceRank> s_ranks = new Dictionary<int, PlaceRank>();
        /// <summary>
        /// Prefab name to whether that place comes at most once, built from the location list of
        /// s_singleFrom.
        /// </summary>
        private static readonly Dictionary<string, bool> s_single = new Dictionary<string, bool>();
        /// <summary>
        /// The ZoneSystem that s_single was built from; a different instance makes IsSingle rebuild
        /// the table.
        /// </summary>
        private static ZoneSystem s_singleFrom;

        /// <summary>
        /// Each flag keeps its error to one message, and nothing here sets it back.
        /// </summary>
        private static bool s_locationFailureLogged;
        private static bool s_wardFailureLogged;
        private static bool s_removeFailureLogged;

        // The sacred disc of every protected location near this point, padded outward: the origin sits
        // on the anchor, and a location's own footprint can start a little away from it.
        public static void ProtectedDiscs(Vector3 center, float reach, List<ProtectedDisc> into)
        {
            // Padded discs, protected places only.
            LocationDiscs(center, reach, into, true);
        }

        // The disc of every unprotected location near this point, its own footprint without padding.
        public static void OrdinaryLocationDiscs(Vector3 center, float reach, List<ProtectedDisc> into)
        {
            // Unpadded discs, unprotected places only.
            LocationDiscs(center, reach, into, false);
        }

        // Every active player ward near this point, as a disc of its own radius.
        public static void WardDiscs(Vector3 center, float reach, List<ProtectedDisc> into)
        {
            // A null list gets nothing and raises nothing.
            if (into == null)
            {
                return;
            }
            try
            {
                // Under Everything wards spare nothing, so none are reported.
                if (!WardsCount(BlastSettings.Read().Structures))
                {
                    return;
                }
                // Reach folds a zero, negative, NaN or infinite reach to 0; with 0, only wards
                // whose rim reaches the centre are listed.
                float far = Reach(reach);
                // A fresh list each call, so the discs never share state with s_doomWards.
                List<Ward> wards = new List<Ward>();
                CollectWards(wards);
                foreach (Ward ward in wards)
                {
                    // Flat distance minus radius is the gap from the centre to the ward's rim; a
                    // ward 30 m away with radius 10 and reach 15 gives 20 > 15 and is skipped.
                    if (Flat(ward.Position, center) - ward.Radius > far)
                    {
                        continue;
                    }
                    into.Add(new ProtectedDisc { Center = ward.Position, Radius = ward.Radius, Name = "ward" });
                }
            }
            catch (Exception e)
            {
                // Any failure leaves whatever was already added in the list.
                LogWardFailure(e);
            }
        }

        // Wards hold under every structures rule but Everything.
        internal static bool WardsCount(StructureRule rule)
        {
            return rule != StructureRule.Everything;
        }

        /// <summary>
        /// Any mode not listed here gives StructureRule.None.
        /// </summary>
        internal static StructureRule Rule(StructureDamageMode mode)
        {
            switch (mode)
            {
                case StructureDamageMode.WorldOnly:   return StructureRule.WorldOnly;
                case StructureDamageMode.OutsideWards: return StructureRule.OutsideWards;
                case StructureDamageMode.Everything:  return StructureRule.Everything;
                default:                              return StructureRule.None;
            }
        }

        /// <summary>
        /// Any mode not listed here gives DropsRule.None.
        /// </summary>
        internal static DropsRule Rule(DropsMode mode)
        {
            switch (mode)
            {
                case DropsMode.Sparse:  return DropsRule.Sparse;
                case DropsMode.Vanilla: return DropsRule.Vanilla;
                default:                return DropsRule.None;
            }
        }

        // The material's own number, 0 to 8; -1 for any other.
        internal static int Material(WearNTear.MaterialType material)
        {
            // The enum's number is kept only from 0 to 8 inclusive; a value of 9 or a negative
            // value gives -1.
            int number = (int)material;
            return number >= 0 && number <= 8 ? number : -1;
        }

        /// <summary>
        /// The first matching check wins, so the order sets the kind: a root with both ItemDrop and
        /// Character is an Item, and one with both WearNTear and TreeBase is a Piece. A keepsake is
        /// noted before the kind checks, so a ward, portal or bed keeps it whatever kind follows.
        /// </summary>
        internal static PrefabInfo Classify(GameObject root)
        {
            // The stripped name is what the scenery lookup below matches.
            PrefabInfo info = new PrefabInfo { Name = PrefabName(root.name) };
            info.Never = NeverReason(root);
            if (info.Never != null)
            {
                info.Kind = BlastKind.Never;
                return info;
            }
            // World records (location proxies, terrain, dungeons, spawners, altars) are left alone.
            if (IsWorldRecord(root))
            {
                // A world record comes back with only its name set.
                return info;
            }
            // Judge uses HasPiece to treat any non-item that carries a Piece as a structure, even
            // when no WearNTear makes it a Piece kind.
            info.HasPiece = root.GetComponent<Piece>() != null;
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
            Character character = root.GetComponent<Character>();
            if (character != null)
            {
                info.Kind = BlastKind.Creature;
                // Base health is read from the prefab's own health field.
                info.BaseHealth = character.m_health;
                return info;
            }
            WearNTear wear = root.GetComponent<WearNTear>();
            if (wear != null)
            {
                info.Kind = BlastKind.Piece;
                info.BaseHealth = wear.m_health;
                info.Material = Material(wear.m_materialType);
                return info;
            }
            TreeBase tree = root.GetComponent<TreeBase>();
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
            // Before Destructible, which MineRock5 does not derive from.
            MineRock5 fractured = root.GetComponent<MineRock5>();
            if (fractured != null)
            {
                info.Kind = BlastKind.Rock;
                info.Rock = RockShape.Fractured;
                // A fractured rock is counted by every collider under its root, inactive ones
                // included.
                info.RockPieces = Colliders(root);
                info.RockPieceHealth = fractured.m_health;
                return info;
            }
            MineRock old = root.GetComponent<MineRock>();
            if (old != null)
            {
                info.Kind = BlastKind.Rock;
                info.Rock = RockShape.Old;
                // An old rock counts the colliders under its area root when it has one, and under
                // its own root otherwise.
                info.RockPieces = Colliders(old.m_areaRoot != null ? old.m_areaRoot : root);
                info.RockPieceHealth = old.m_health;
                return info;
            }
            Destructible destructible = root.GetComponent<Destructible>();
            if (destructible != null)
            {
                // An outcrop is a Destructible too, and what it leaves behind is the rock itself,
                // which is counted by its fragments.
                MineRock5 inside = RockInside(destructible);
                if (inside != null)
                {
                    info.Kind = BlastKind.Rock;
                    info.Rock = RockShape.Seed;
                    info.RockPieces = Colliders(inside.gameObject);
                    info.RockPieceHealth = inside.m_health;
                    return info;
                }
                // A destructible that leaves no fractured rock behind is a small object with its
                // own health.
                info.Kind = BlastKind.Small;
                info.BaseHealth = destructible.m_health;
                // Containers in the ground are reported, since taking them out loses their contents.
                info.HoldsItems = root.GetComponentInChildren<Container>(true) != null;
                return info;
            }
            if (root.GetComponent<Ragdoll>() != null)
            {
                info.Kind = BlastKind.Ragdoll;
                return info;
            }
            if (root.GetComponent<Pickable>() != null)
            {
                // This does not return, so the scenery check below sees Kind Pickable and leaves
                // it.
                info.Kind = BlastKind.Pickable;
            }
            // Bare static ground decor carries no damage hook of its own; known scenery is still
            // taken, with a fixed health.
            if (info.Kind == BlastKind.None && BlastRules.IsScenery(info.Name))
            {
                info.Kind = BlastKind.Scenery;
                // Scenery takes a fixed health of 1000 in place of a prefab value.
                info.BaseHealth = 1000f;
            }
            return info;
        }

        // The rock a destructible leaves behind when it is destroyed, if any.
        internal static MineRock5 RockInside(Destructible destructible)
        {
            // No destructible, or nothing spawned on destruction, gives null.
            GameObject spawned = destructible != null ? destructible.m_spawnWhenDestroyed : null;
            if (spawned == null)
            {
                return null;
            }
            return spawned.GetComponent<MineRock5>();
        }

        /// <summary>
        /// The checks run in a set order and the first reason found is returned: never, sacred,
        /// keepsake, structure, creature, then the scenery rule for the rest. The view must not be
        /// null for a creature or for anything carrying a Piece, since those branches read its
        /// components.
        /// </summary>
        internal static SpareReason Judge(PrefabInfo info, ZNetView view, bool inWard, bool inSacred, ref BlastSettings settings)
        {
            if (info.Kind == BlastKind.Never)
            {
                return SpareReason.Never;
            }
            if (inSacred)
            {
                return SpareReason.Protected;
            }
            // The keepsakes outrank the structures rule.
            if (info.Keepsake != null && settings.KeepSpecial)
            {
                return SpareReason.AlwaysKept;
            }
            // Items that carry a Piece fall through to the scenery rule below.
            if (info.Kind == BlastKind.Piece || (info.HasPiece && info.Kind != BlastKind.Item))
            {
                // A WearNTear without a Piece counts as world-built.
                bool built = info.HasPiece && IsPlayerBuilt(view);
                if (BlastRules.PieceAllowed(settings.Structures, built, inWard))
                {
                    return SpareReason.None;
                }
                // Allowed outside a ward: the ward is what spares it.
                if (inWard && BlastRules.PieceAllowed(settings.Structures, built, false))
                {
                    return SpareReason.Ward;
                }
                return built ? SpareReason.PlayerBuilt : SpareReason.WorldBuilt;
            }
            if (info.Kind == BlastKind.Creature)
            {
                Character character = view.GetComponent<Character>();
                // A creature root with no Character, or one that is the player, is never touched.
                if (character == null || character.IsPlayer())
                {
                    return SpareReason.Never;
                }
                // Untamed creatures pass whatever the structures rule says; only tamed ones face
                // the rule.
                if (!character.IsTamed() || BlastRules.TamedAllowed(settings.Structures, settings.SpareTamed, inWard))
                {
                    return SpareReason.None;
                }
                if (inWard && BlastRules.TamedAllowed(settings.Structures, settings.SpareTamed, false))
                {
                    return SpareReason.Ward;
                }
                return SpareReason.Tamed;
            }
            // Items, trees, logs, rocks, ragdolls, pickables and scenery meet only this test, and
            // the only refusal it reports is Ward.
            if (!BlastRules.SceneryAllowed(settings.Structures, inWard))
            {
                return SpareReason.Ward;
            }
            return SpareReason.None;
        }

        /// <summary>
        /// Only an object with a Piece that reports player placement counts as built.
        /// </summary>
        internal static bool IsPlayerBuilt(ZNetView view)
        {
            Piece piece = view.GetComponent<Piece>();
            return piece != null && piece.IsPlacedByPlayer();
        }

        /// <summary>
        /// Appends without clearing. A ward counts only if it is of the player faction, has a
        /// radius above 0 (NaN fails), has a valid view, and its networked enabled flag is set; a
        /// missing flag reads as off.
        /// </summary>
        internal static void CollectWards(List<Ward> into)
        {
            foreach (PrivateArea area in GamePlaces.Wards())
            {
                if (area == null || area.m_ownerFaction != Character.Faction.Players || !(area.m_radius > 0f))
                {
                    continue;
                }
                ZNetView view = area.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.GetZDO().GetBool(ZDOVars.s_enabled, false))
                {
                    continue;
                }
                into.Add(new Ward { Position = area.transform.position, Radius = area.m_radius });
            }
        }

        internal static bool InsideWard(List<Ward> wards, Vector3 point)
        {
            for (int i = 0; i < wards.Count; i++)
            {
                Ward ward = wards[i];
                // Strictly inside: a point exactly on a ward's rim is outside it, while InsideDisc
                // counts the rim as inside.
                if (FlatSqr(ward.Position, point) < ward.Radius * ward.Radius)
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool InsideDisc(List<ProtectedDisc> discs, Vector3 point)
        {
            for (int i = 0; i < discs.Count; i++)
            {
                ProtectedDisc disc = discs[i];
                if (FlatSqr(disc.Center, point) <= disc.Radius * disc.Radius)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Height plays no part; only x and z are compared, so a point far above or below still
        /// counts as near.
        /// </summary>
        internal static float Flat(Vector3 a, Vector3 b)
        {
            return Mathf.Sqrt(FlatSqr(a, b));
        }

        internal static float FlatSqr(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        // The prefab name without the "(Clone)" a live instance wears.
        internal static string PrefabName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                // A null or empty name reads as "?".
                return "?";
            }
            int bracket = name.IndexOf('(');
            // With no bracket, or a bracket first, the whole name is kept; "Rock (Clone)" becomes
            // "Rock".
            if (bracket <= 0)
            {
                return name;
            }
            return name.Substring(0, bracket).TrimEnd();
        }

        /// <summary>
        /// One flag picks both the padding and the set kept: padded protected places, or bare
        /// unprotected ones.
        /// </summary>
        private static void LocationDiscs(Vector3 center, float reach, List<ProtectedDisc> into, bool sacred)
        {
            if (into == null)
            {
                return;
            }
            try
            {
                float far = Reach(reach);
                IReadOnlyList<Location> locations = GamePlaces.Locations();
                for (int i = 0; i < locations.Count; i++)
                {
                    Location location = locations[i];
                    if (location == null)
                    {
                        continue;
                    }
                    Vector3 at = location.transform.position;
                    float reachOf = location.GetMaxRadius();
                    // A negative, NaN or infinite radius counts as 0, so such a place is a point.
                    if (!(reachOf >= 0f) || float.IsInfinity(reachOf))
                    {
                        reachOf = 0f;
                    }
                    float wide = sacred ? reachOf + SacredMargin : reachOf;
                    // The distance test runs before IsProtected, so only nearby places are ranked
                    // and enter the rank cache.
                    if (Flat(at, center) - wide > far)
                    {
                        continue;
                    }
                    // With sacred true only protected places pass; with false only unprotected
                    // ones do.
                    if (IsProtected(location) != sacred)
                    {
                        continue;
                    }
                    into.Add(new ProtectedDisc { Center = at, Radius = wide, Name = PrefabName(location.name) });
                }
            }
            catch (Exception e)
            {
                // This flag is shared with PlannedDiscs, so one message covers both.
                if (!s_locationFailureLogged)
                {
                    s_locationFailureLogged = true;
                    WeaponsOfMassDestructionPlugin.Log.LogError("[Blast] the locations around a blast could not be read (said once): " + e);
                }
            }
        }

        // Special places are spared unless the setting says otherwise; with no setting, they are.
        internal static bool SpareSpecial()
        {
            // A missing setting entry spares special places.
            return Settings.SparedPlaces == null || Settings.SparedPlaces.Value == SparedPlacesMode.Special;
        }

        internal static bool IsProtected(Location location)
        {
            PlaceRank rank = RankOf(location);
            // The setting is read on each call rather than cached with the rank, so a change to it
            // takes effect at once for places already ranked.
            return rank == PlaceRank.Vital || (rank == PlaceRank.Special && SpareSpecial());
        }

        internal static PlaceRank RankOf(Location location)
        {
            int key = location.GetInstanceID();
            PlaceRank known;
            if (s_ranks.TryGetValue(key, out known))
            {
                return known;
            }
            PlaceRank rank;
            // The vital tests run first, so a vital place that also holds a rune stone stays
            // Vital.
            if (IsStart(location) || Holds<Trader>(location) || Holds<BossStone>(location) || IsSingle(location))
            {
                // The start, a trader, a boss stone, or a place that comes at most once.
                rank = PlaceRank.Vital;
            }
            else if (location.m_noBuild || Holds<OfferingBowl>(location) || Holds<Vegvisir>(location)
                     || Holds<RuneStone>(location) || Holds<Teleport>(location))
            {
                rank = PlaceRank.Special;
            }
            else
            {
                rank = PlaceRank.Ordinary;
            }
            // The cache is dropped whole once it grows past 512 places.
            if (s_ranks.Count > 512)
            {
                // The clear runs before the add, so the cache reaches at most 513 entries before
                // the next new place empties it.
                s_ranks.Clear();
            }
            s_ranks[key] = rank;
            return rank;
        }

        // The place the world opens on.
        private static bool IsStart(Location location)
        {
            Game game = Game.instance;
            // Matches the stripped place name against the game's start location name; with no game
            // or no start name set, nothing is the start.
            return game != null && !string.IsNullOrEmpty(game.m_StartLocation)
                && PrefabName(location.name) == game.m_StartLocation;
        }

        // A place that comes at most once, whatever it holds: unique, or given a quantity of one.
        private static bool IsSingle(Location location)
        {
            try
            {
                ZoneSystem zones = ZoneSystem.instance;
                if (zones == null || zones.m_locations == null)
                {
                    return false;
                }
                // A new ZoneSystem instance, such as after another world is loaded, rebuilds the
                // table from scratch.
                if (zones != s_singleFrom)
                {
                    s_single.Clear();
                    s_singleFrom = zones;
                    foreach (ZoneSystem.ZoneLocation entry in zones.m_locations)
                    {
                        // Disabled entries are skipped, and for a name listed twice the first
                        // enabled entry decides.
                        if (entry == null || !entry.m_enable || string.IsNullOrEmpty(entry.m_prefabName)
                            || s_single.ContainsKey(entry.m_prefabName))
                        {
                            continue;
                        }
                        // Unique, or a planned quantity of exactly one.
                        s_single[entry.m_prefabName] = entry.m_unique || entry.m_quantity == 1;
                    }
                }
                bool single;
                // A name missing from the table is not single.
                return s_single.TryGetValue(PrefabName(location.name), out single) && single;
            }
            catch (Exception)
            {
                // Any failure here reads as not single, without a log.
                return false;
            }
        }

        /// <summary>
        /// Judged only from the zone entry, so a trader or boss stone makes a planned place vital
        /// only through being unique or of quantity one.
        /// </summary>
        internal static bool IsVital(ZoneSystem.ZoneLocation entry)
        {
            if (entry == null)
            {
                return false;
            }
            Game game = Game.instance;
            return entry.m_unique || entry.m_quantity == 1
                || (game != null && !string.IsNullOrEmpty(entry.m_prefabName)
                    && entry.m_prefabName == game.m_StartLocation);
        }

        // The sacred disc of every PLANNED place that is spared, so a place whose zone is not loaded
        // yet is still held. The disc is the planned exterior or interior radius, padded.
        internal static void PlannedDiscs(Vector3 center, float reach, List<ProtectedDisc> into)
        {
            if (into == null)
            {
                return;
            }
            try
            {
                ZoneSystem zones = ZoneSystem.instance;
                if (zones == null || zones.m_locationInstances == null)
                {
                    return;
                }
                // The setting is read once for the whole pass.
                bool special = SpareSpecial();
                float far = Reach(reach);
                foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> planned in zones.m_locationInstances)
                {
                    ZoneSystem.ZoneLocation entry = planned.Value.m_location;
                    if (entry == null)
                    {
                        continue;
                    }
                    // While special places are spared, each planned place passes; otherwise only
                    // vital ones do.
                    if (!special && !IsVital(entry))
                    {
                        continue;
                    }
                    // The larger of the planned exterior and interior radius is the place's reach.
                    float reachOf = Mathf.Max(entry.m_exteriorRadius, entry.m_interiorRadius);
                    if (!(reachOf >= 0f) || float.IsInfinity(reachOf))
                    {
                        reachOf = 0f;
                    }
                    float wide = reachOf + SacredMargin;
                    Vector3 at = planned.Value.m_position;
                    // The same rim-gap test as WardDiscs, measured from the padded edge.
                    if (Flat(at, center) - wide > far)
                    {
                        continue;
                    }
                    into.Add(new ProtectedDisc
                    {
                        Center = at,
                        Radius = wide,
                        Name = string.IsNullOrEmpty(entry.m_prefabName) ? "a place" : entry.m_prefabName,
                    });
                }
            }
            catch (Exception e)
            {
                // Shares the location failure flag with LocationDiscs, so only the first of the
                // two failures is said.
                if (!s_locationFailureLogged)
                {
                    s_locationFailureLogged = true;
                    WeaponsOfMassDestructionPlugin.Log.LogError("[Blast] the world's list of places could not be read (said once): " + e);
                }
            }
        }

        // A place the blast takes: special places are not spared, the blast damages objects and
        // structures, the place is inside the clear radius, unprotected, not sheltered, not inside
        // a counting ward, and nobody is in its interior.
        internal static bool IsDoomed(Location location, Vector3 center, float blastRadius)
        {
            // With no crater kind given, Bowl is used.
            return IsDoomed(location, center, blastRadius, CraterKind.Bowl);
        }

        internal static bool IsDoomed(Location location, Vector3 center, float blastRadius, CraterKind kind)
        {
            try
            {
                // While special places are spared, no place is doomed at all, ordinary ones
                // included.
                if (location == null || SpareSpecial())
                {
                    return false;
                }
                // Settings are read for this blast radius and crater kind on each call.
                BlastSettings settings = BlastSettings.Read(blastRadius, kind);
                // No object damage (zero, negative or NaN) or a structures rule of None dooms
                // nothing.
                if (!(settings.ObjectDamage > 0f) || settings.Structures == StructureRule.None)
                {
                    return false;
                }
                Vector3 at = location.transform.position;
                // The place's anchor must lie within the clear radius; a NaN distance fails this
                // test and spares the place.
                if (!(Flat(at, center) <= settings.Clear) || IsProtected(location))
                {
                    return false;
                }
                if (BlastShelters.Covers(center, at))
                {
                    // Sheltered from the blast, so the place stays.
                    return false;
                }
                if (WardsCount(settings.Structures))
                {
                    // s_doomWards is a shared scratch list, cleared before and after, so calls
                    // must not overlap.
                    s_doomWards.Clear();
                    CollectWards(s_doomWards);
                    bool held = InsideWard(s_doomWards, at);
                    s_doomWards.Clear();
                    if (held)
                    {
                        return false;
                    }
                }
                // And not while somebody is inside its interior.
                return !InteriorInUse(location, at);
            }
            catch (Exception e)
            {
                // A failure spares the place.
                LogRemoveFailure(e);
                return false;
            }
        }

        // Anyone in this place's interior: this player, or a peer on the server.
        private static bool InteriorInUse(Location location, Vector3 at)
        {
            // A place with no interior never blocks.
            if (!location.m_hasInterior)
            {
                return false;
            }
            ZNet network = ZNet.instance;
            // Off the server no peer roster is read, so a place with an interior is never doomed
            // by a client.
            if (network == null || !network.IsServer())
            {
                // Without the roster there is no way of knowing, so the place holds.
                return true;
            }
            Player local = Player.m_localPlayer;
            if (local != null && InsideOf(local.transform.position, at))
            {
                return true;
            }
            // Peers are tested by their reference positions.
            List<ZNetPeer> peers = network.GetPeers();
            if (peers != null)
            {
                for (int i = 0; i < peers.Count; i++)
                {
                    if (peers[i] != null && InsideOf(peers[i].m_refPos, at))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // Somebody in an interior near this entrance; without the server's roster the answer is yes.
        internal static bool SomebodyInside(Vector3 entrance)
        {
            // The same test as InteriorInUse, for a bare entrance point with no place attached.
            ZNet network = ZNet.instance;
            if (network == null || !network.IsServer())
            {
                return true;
            }
            Player local = Player.m_localPlayer;
            if (local != null && InsideOf(local.transform.position, entrance))
            {
                return true;
            }
            List<ZNetPeer> peers = network.GetPeers();
            if (peers != null)
            {
                for (int i = 0; i < peers.Count; i++)
                {
                    if (peers[i] != null && InsideOf(peers[i].m_refPos, entrance))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool InsideOf(Vector3 point, Vector3 entrance)
        {
            // Both must hold: the point lies in an interior, and within 96 m flat of the entrance;
            // a body 100 m away counts as outside.
            return Character.InInterior(point) && FlatSqr(point, entrance) <= InteriorReach * InteriorReach;
        }

        internal static string DoomedNames(Vector3 center, float blastRadius)
        {
            return DoomedNames(center, blastRadius, CraterKind.Bowl);
        }

        /// <summary>
        /// Lists the doomed places without removing any; on failure the answer names the exception
        /// type.
        /// </summary>
        internal static string DoomedNames(Vector3 center, float blastRadius, CraterKind kind)
        {
            try
            {
                s_doomed.Clear();
                Doomed(center, blastRadius, kind, s_doomed);
                string names = Names(s_doomed);
                s_doomed.Clear();
                return names;
            }
            catch (Exception e)
            {
                s_doomed.Clear();
                return "not known (" + e.GetType().Name + ")";
            }
        }

        /// <summary>
        /// Scratch list for one Doomed pass, shared by DoomedNames and RemoveDoomed.
        /// </summary>
        private static readonly List<Location> s_doomed = new List<Location>();
        private static readonly List<Ward> s_doomWards = new List<Ward>();
        /// <summary>
        /// Places waiting for removal, first in first out, kept across frames until RemoveNext
        /// drains them or RemoverGone drops them.
        /// </summary>
        private static readonly List<Location> s_pending = new List<Location>();
        private static readonly List<Location> s_newlyDoomed = new List<Location>();
        /// <summary>
        /// Name groups for the closing log line, at most six per queue run.
        /// </summary>
        private static readonly List<string> s_queueNames = new List<string>();
        private static PlaceRemover s_remover;
        /// <summary>
        /// These counters describe one queue run and are reset only when a batch arrives on an
        /// empty queue, so batches that join a running queue share one log line.
        /// </summary>
        private static int s_queueStarted;
        private static int s_queueTaken;
        private static int s_queueRemoved;
        private static int s_queueFailed;
        private static int s_queueParts;
        private static readonly HashSet<int> s_partPrefabs = new HashSet<int>();
        /// <summary>
        /// Scratch list of the records found in one zone by RemoveParts.
        /// </summary>
        private static readonly List<ZDO> s_partRecords = new List<ZDO>(512);
        /// <summary>
        /// The area value passed for each zone that RemoveParts visits.
        /// </summary>
        private static readonly SimulationDistance s_oneZone = new SimulationDistance(0, 0, false);

        internal static string RemoveDoomed(Vector3 center, float blastRadius)
        {
            return RemoveDoomed(center, blastRadius, CraterKind.Bowl);
        }

        // The doomed places not already queued are queued, the first is removed at once, and the
        // rest follow one a frame.
        internal static string RemoveDoomed(Vector3 center, float blastRadius, CraterKind kind)
        {
            // Counts only places not already queued.
            int doomed = 0;
            string names = string.Empty;
            try
            {
                s_doomed.Clear();
                Doomed(center, blastRadius, kind, s_doomed);
                s_newlyDoomed.Clear();
                for (int i = 0; i < s_doomed.Count; i++)
                {
                    Location location = s_doomed[i];
                    // Contains compares references, so a place still pending from an earlier blast
                    // is not queued twice.
                    if (location != null && !s_pending.Contains(location))
                    {
                        s_newlyDoomed.Add(location);
                    }
                }
                doomed = s_newlyDoomed.Count;
                if (doomed == 0)
                {
                    s_doomed.Clear();
                    return "none";
                }
                names = Names(s_newlyDoomed);
                if (s_pending.Count == 0)
                {
                    s_queueStarted = Time.frameCount;
                    s_queueTaken = 0;
                    s_queueRemoved = 0;
                    s_queueFailed = 0;
                    s_queueParts = 0;
                    s_queueNames.Clear();
                }
                s_pending.AddRange(s_newlyDoomed);
                s_queueTaken += doomed;
                // At most six name groups, each of up to four names, reach the log.
                if (s_queueNames.Count < 6)
                {
                    s_queueNames.Add(names);
                }
                // One place now; if more are left, a remover takes the rest one a frame.
                if (RemoveNext() && s_remover == null)
                {
                    GameObject holder = new GameObject("WMD_Places");
                    s_remover = holder.AddComponent<PlaceRemover>();
                }
            }
            catch (Exception e)
            {
                LogRemoveFailure(e);
            }
            // Both scratch lists are emptied on success and on failure alike.
            s_doomed.Clear();
            s_newlyDoomed.Clear();
            if (doomed == 0)
            {
                return "none";
            }
            // Three new places give "3 (a, b, c), one a frame"; a count taken before a failure is
            // still reported.
            return doomed + " (" + names + ")" + (doomed > 1 ? ", one a frame" : string.Empty);
        }

        internal static bool PlacesPending
        {
            get { return s_pending.Count > 0; }
        }

        /// <summary>
        /// Removes one queued place per call and returns whether any remain. Without a scene the
        /// whole queue is dropped.
        /// </summary>
        internal static bool RemoveNext()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                s_pending.Clear();
                return false;
            }
            if (s_pending.Count == 0)
            {
                return false;
            }
            Location location = s_pending[0];
            // The place leaves the queue before the work, so one that fails is not tried again.
            s_pending.RemoveAt(0);
            long started = BlastPerf.Start();
            try
            {
                // The place's parent must carry the LocationProxy, and the proxy the networked
                // view that is destroyed.
                Transform holder = location != null ? location.transform.parent : null;
                LocationProxy proxy = holder != null ? holder.GetComponent<LocationProxy>() : null;
                ZNetView view = proxy != null ? proxy.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid())
                {
                    // A place already gone, or one without a valid view, is counted as failed.
                    s_queueFailed++;
                }
                else
                {
                    try
                    {
                        // Parts are swept before the proxy goes; a failure in the sweep is logged,
                        // and the proxy is still removed.
                        s_queueParts += RemoveParts(location, scene);
                    }
                    catch (Exception partError)
                    {
                        LogRemoveFailure(partError);
                    }
                    // Claim before removing, else connected removal fails for a non-owned peer and
                    // non-owner cached removal falls to detached-ZDO cleanup.
                    view.ClaimOwnership();
                    scene.Destroy(proxy.gameObject);
                    s_queueRemoved++;
                }
            }
            catch (Exception e)
            {
                s_queueFailed++;
                LogRemoveFailure(e);
            }
            BlastPerf.Note("place " + (location != null ? PrefabName(location.name) : "?"), started);
            if (s_pending.Count > 0)
            {
                return true;
            }
            // A single clean removal with no parts goes unlogged.
            if (s_queueTaken > 1 || s_queueFailed > 0 || s_queueParts > 0)
            {
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Blast] places taken out: " + s_queueRemoved + " of " + s_queueTaken
                    + " (" + string.Join("; ", s_queueNames.ToArray()) + ") over "
                    + (Time.frameCount - s_queueStarted + 1) + " frame(s)"
                    + (s_queueParts > 0 ? ", with " + s_queueParts + " of their own parts the sweep does not know" : string.Empty)
                    + (s_queueFailed > 0 ? "; " + s_queueFailed + " could NOT be removed (gone already, or not valid)" : string.Empty));
            }
            return false;
        }

        /// <summary>
        /// Only the remover currently held clears the queue; a stale one going away changes
        /// nothing.
        /// </summary>
        internal static void RemoverGone(PlaceRemover remover)
        {
            if (s_remover == remover)
            {
                s_remover = null;
                s_pending.Clear();
            }
        }

        // The place's leftover parts: every networked object of one of the place's own prefabs,
        // inside the place's padded disc and on the same side of the interior line, that the blast
        // would not classify and that is neither a location proxy nor terrain, is removed with it.
        private static int RemoveParts(Location location, ZNetScene scene)
        {
            // Returns how many parts were destroyed; with no record manager, none.
            ZDOMan records = ZDOMan.instance;
            if (records == null)
            {
                return 0;
            }
            // The prefabs the place itself holds are what counts as a part; with none, nothing is swept.
            s_partPrefabs.Clear();
            // Includes inactive children but not the place's own object, whose prefab is not a
            // part.
            ZNetView[] owned = location.GetComponentsInChildren<ZNetView>(true);
            for (int i = 0; i < owned.Length; i++)
            {
                if (owned[i] != null && owned[i].gameObject != location.gameObject)
                {
                    // The stable hash of the prefab name is matched against each record's prefab
                    // id.
                    s_partPrefabs.Add(Utils.GetPrefabName(owned[i].gameObject).GetStableHashCode());
                }
            }
            if (s_partPrefabs.Count == 0)
            {
                return 0;
            }
            Vector3 at = location.transform.position;
            float reach = location.GetMaxRadius();
            // A place with no positive finite radius sweeps nothing.
            if (!(reach > 0f) || float.IsInfinity(reach))
            {
                return 0;
            }
            reach += SacredMargin;
            // Parts are taken only on the same side of the interior line as the place, so a cave's
            // parts and the surface above are kept apart.
            bool insideCave = Character.InInterior(at);
            int removed = 0;
            // Every zone that touches the square of half-width reach around the place is visited.
            Vector2s low = ZoneSystem.GetZone(new Vector3(at.x - reach, 0f, at.z - reach));
            Vector2s high = ZoneSystem.GetZone(new Vector3(at.x + reach, 0f, at.z + reach));
            for (int z = low.y; z <= high.y; z++)
            {
                for (int x = low.x; x <= high.x; x++)
                {
                    s_partRecords.Clear();
                    // The list is cleared before each zone, so each zone's records are handled on
                    // their own.
                    records.FindSectorObjects(new Vector2s(x, z), s_oneZone, s_partRecords, null);
                    for (int i = 0; i < s_partRecords.Count; i++)
                    {
                        ZDO zdo = s_partRecords[i];
                        if (zdo == null || !zdo.IsValid() || !s_partPrefabs.Contains(zdo.GetPrefab()))
                        {
                            continue;
                        }
                        Vector3 point = zdo.GetPosition();
                        if (Character.InInterior(point) != insideCave || FlatSqr(point, at) > reach * reach)
                        {
                            continue;
                        }
                        // Only records with a live instance in the scene are removed.
                        ZNetView view = scene.FindInstance(zdo);
                        if (view == null || !view.IsValid())
                        {
                            continue;
                        }
                        // Anything the blast itself classifies is left to the blast, and proxies
                        // and terrain are never swept.
                        if (Classify(view.gameObject).Kind != BlastKind.None
                            || view.GetComponent<LocationProxy>() != null
                            || view.GetComponent<TerrainComp>() != null)
                        {
                            continue;
                        }
                        // Ownership is claimed before destroying, as for the proxy.
                        view.ClaimOwnership();
                        scene.Destroy(view.gameObject);
                        removed++;
                    }
                }
            }
            s_partRecords.Clear();
            s_partPrefabs.Clear();
            return removed;
        }

        // Every loaded place this blast would take.
        private static void Doomed(Vector3 center, float blastRadius, CraterKind kind, List<Location> into)
        {
            // While special places are spared nothing is doomed, so the location list is not
            // walked.
            if (SpareSpecial())
            {
                return;
            }
            IReadOnlyList<Location> locations = GamePlaces.Locations();
            for (int i = 0; i < locations.Count; i++)
            {
                Location location = locations[i];
                if (location != null && IsDoomed(location, center, blastRadius, kind))
                {
                    into.Add(location);
                }
            }
        }

        // At most four names, so a blast over a packed valley still fits on one line.
        private static string Names(List<Location> places)
        {
            // Six places give "a, b, c, d, ...".
            if (places.Count == 0)
            {
                return "none";
            }
            System.Text.StringBuilder text = new System.Text.StringBuilder(48);
            for (int i = 0; i < places.Count && i < 4; i++)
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
                WeaponsOfMassDestructionPlugin.Log.LogError("[Blast] a place in the fireball could not be judged or removed (said once): " + e);
            }
        }

        // Such a component in the place that is active, or that sits under a networked object of the place.
        private static bool Holds<T>(Location location) where T : Component
        {
            // Inactive components are searched too; an inactive one still counts when a networked
            // view sits on it or on any parent below the place's root.
            T[] found = location.GetComponentsInChildren<T>(true);
            Transform root = location.transform;
            foreach (T instance in found)
            {
                if (instance == null)
                {
                    continue;
                }
                if (instance.gameObject.activeInHierarchy)
                {
                    return true;
                }
                // The walk stops at the place's root, which is not tested itself.
                for (Transform t = instance.transform; t != null && t != root; t = t.parent)
                {
                    if (t.GetComponent<ZNetView>() != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // Players, tombstones, leviathans, fish, ravens and traders are never touched.
        private static string NeverReason(GameObject root)
        {
            // The first match names the reason, and Classify then marks the object Never.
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

        // Objects that hold the world's own records and places.
        private static bool IsWorldRecord(GameObject root)
        {
            // Any one of these makes Classify return with no kind set.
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

        // The child colliders a shatter scatters.
        private static int Colliders(GameObject root)
        {
            // Inactive colliders count too; a null root counts as 0.
            Collider[] found = root != null ? root.GetComponentsInChildren<Collider>(true) : null;
            return found != null ? found.Length : 0;
        }

        // A reach that is not a positive finite number counts as none.
        private static float Reach(float reach)
        {
            // -5, NaN and infinity all become 0.
            if (!(reach > 0f) || float.IsInfinity(reach))
            {
                return 0f;
            }
            return reach;
        }
        /// <summary>
        /// The first ward failure is logged; later ones are dropped.
        /// </summary>
        private static void LogWardFailure(Exception e)
        {
            if (!s_wardFailureLogged)
            {
                s_wardFailureLogged = true;
                WeaponsOfMassDestructionPlugin.Log.LogError("[Blast] the wards around a blast could not be read (said once): " + e);
            }
        }
    }
}
