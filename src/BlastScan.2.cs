/*
 * Builds a readable report of what a blast at a given point and radius would do, without changing
 * anything in the world. The job comes from BlastScanJob; it is closed and then run to the end in
 * one call. Each target it finds is passed to Recipes.Decide, and the outcomes are tallied by
 * band, kind and act before being formatted. The same class also serves shared helpers for reading
 * loaded objects from the game's object table. That table is bound once by reflection, and when it
 * cannot be reached the helpers fall back to a scene-wide search for network views. Prefab
 * classifications are cached in static state, and ForgetPrefabsOfAnotherWorld resets that cache
 * whenever the scene changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The test blast: reports what a real blast with these settings would do - how many trees it
    /// would fell, how many rocks it would spare, and so on - without changing anything.  It walks the
    /// targets with <see cref="BlastScan.Scan"/>, and lets the same <see cref="Recipes"/> object decide
    /// what would happen to each of them.
    /// </summary>
    public static class BlastScan
    {
        internal const float InteriorHeight = 3000f;
        internal const float ReachMargin = 8f;
        internal const float VerticalFactor = 1.5f;

        /// <summary>
        /// Cache of classifications keyed by the prefab number, filled by Info and emptied only by
        /// ForgetPrefabsOfAnotherWorld.
        /// </summary>
        static readonly Dictionary<int, PrefabInfo> s_prefabs = new Dictionary<int, PrefabInfo>();
        static ZNetScene s_prefabsOf;     // the scene the cached classifications belong to
        /// <summary>
        /// The reflected m_instances field; it stays null when binding failed, and Table then
        /// returns null on every call.
        /// </summary>
        static FieldInfo s_instancesField;
        /// <summary>
        /// Set on the first call to Table, so the reflection lookup and its warning happen at most
        /// once.
        /// </summary>
        static bool s_bindTried;

        /// <param name="center">Wherever to imagine the blast.</param>
        /// <param name="blastRadius">The blast radius to imagine, read through
        /// <see cref="BlastSettings.Read"/>.</param>
        public static string Describe(Vector3 center, float blastRadius)
        {
            try
            {
                // The negated comparison rejects NaN as well as zero and negatives, because NaN >
                // 0 is false; infinity is checked separately.
                if (!(blastRadius > 0f) || float.IsInfinity(blastRadius))
                {
                    return "Scan: the blast radius is not a usable number.";
                }
                BlastSettings settings = BlastSettings.Read(blastRadius);
                // When the ShockSpeed config entry does not exist, a speed of 30 is used.
                float speed = Settings.ShockSpeed != null ? Settings.ShockSpeed.Value : 30f;
                string problem;
                BlastScanResult result = Scan(center, blastRadius, speed, ref settings, out problem);
                // A null result means Begin refused to start, and problem holds the reason, which
                // is wrapped into a one-line message.
                if (result == null)
                {
                    return "Scan: " + problem + ".";
                }
                return Describe(result);
            }
            catch (Exception e)
            {
                // Any exception is logged in full, and the caller still gets back a short string
                // rather than a thrown error.
                WeaponsOfMassDestructionPlugin.Log.LogError("[Blast] the scan failed: " + e);
                return "Scan failed: " + e.GetType().Name + ": " + e.Message + " (the log has the details).";
            }
        }

        /// <summary>
        /// The shared walk: <see cref="BlastScanJob.Begin"/>, then the job is closed and run to the end
        /// in one go.
        /// </summary>
        internal static BlastScanResult Scan(Vector3 center, float radius, float speed, ref BlastSettings settings, out string problem)
        {
            // The FallenTrees budget is read at this moment and handed to the job.
            BlastScanJob job = BlastScanJob.Begin(center, radius, settings, FallenTreesNow(), out problem);
            if (job == null)
            {
                return null;
            }
            // Close must come before the loop; Advance is then repeated until it reports true, and
            // given the largest budget it accepts, the whole walk finishes within this call.
            job.Close(speed);
            while (!job.Advance(double.MaxValue)) { }
            return job.Result;
        }

        /// <summary>The FallenTrees budget a blast would get now.</summary>
        internal static int FallenTreesNow()
        {
            // A missing FallenTrees entry is passed to FallenTreeBudget as 0.
            return BlastRules.FallenTreeBudget(Settings.FallenTrees != null ? Settings.FallenTrees.Value : 0f);
        }

        /// <summary>A copy of every loaded object with its network view.  True when the game's object
        /// table was read; false when there is no scene or the views had to be searched for.</summary>
        internal static bool Snapshot(List<KeyValuePair<ZDO, ZNetView>> into)
        {
            // Cleared first so that entries from an earlier call never mix with this snapshot.
            into.Clear();
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return false;
            }
            // Table returns null when the reflected field is unavailable or unreadable, which
            // sends the code down the search path below.
            Dictionary<ZDO, ZNetView> table = Table(scene);
            if (table != null)
            {
                // Pairs are copied into the caller's list, so later changes to the game's
                // dictionary do not alter what the caller iterates.
                foreach (KeyValuePair<ZDO, ZNetView> pair in table)
                {
                    into.Add(pair);
                }
                return true;
            }
            // The slow way, and only when the game's table cannot be reached: every network view in
            // the scene answers for itself.
            foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                // Views that are destroyed (Unity null) or that have no ZDO are skipped.
                ZDO zdo = view != null ? view.GetZDO() : null;
                if (zdo != null)
                {
                    into.Add(new KeyValuePair<ZDO, ZNetView>(zdo, view));
                }
            }
            return false;
        }

        /// <summary>The live network views in the scene - the game's object table's views on the fast
        /// path.</summary>
        internal static bool Views(List<ZNetView> into)
        {
            // Cleared first, as in Snapshot.
            into.Clear();
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return false;
            }
            Dictionary<ZDO, ZNetView> table = Table(scene);
            if (table != null)
            {
                foreach (KeyValuePair<ZDO, ZNetView> pair in table)
                {
                    into.Add(pair.Value);
                }
                return true;
            }
            // Unlike Snapshot, this fallback adds every view found, without checking for a ZDO.
            into.AddRange(UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None));
            return false;
        }

        /// <summary>A prefab's row, classified once and kept.</summary>
        internal static PrefabInfo Info(int prefab, ZNetView view)
        {
            PrefabInfo info;
            // A cached row is returned even when the view passed in is null.
            if (s_prefabs.TryGetValue(prefab, out info))
            {
                return info;
            }
            // Unity's bool conversion also catches destroyed views; Unlisted is returned without
            // caching it, so a later call with a live view can still classify the prefab.
            if (!view)
            {
                return PrefabInfo.Unlisted;
            }
            info = Protection.Classify(view.gameObject);
            s_prefabs[prefab] = info;
            return info;
        }

        /// <summary>The prefab rows were classified against one scene - a different scene starts the
        /// cache afresh.</summary>
        internal static void ForgetPrefabsOfAnotherWorld(ZNetScene scene)
        {
            // Compared by reference; a null scene also counts as different and empties the cache.
            if (scene != s_prefabsOf)
            {
                s_prefabsOf = scene;
                s_prefabs.Clear();
            }
        }

        /// <summary>Which bands a target of this kind can be in at all: the fireball concerns every
        /// kind, the damage band every kind but pickables, the push band creatures, items, logs and
        /// ragdolls.</summary>
        internal static bool Concerns(BlastKind kind, BlastBand band)
        {
            // For example, Pickable with Damage gives false, and Log with Push gives true;
            // BlastBand.None and any other band give false.
            switch (band)
            {
                case BlastBand.Vaporise:
                    return true;
                case BlastBand.Damage:
                    return kind != BlastKind.Pickable;
                case BlastBand.Push:
                    return kind == BlastKind.Creature || kind == BlastKind.Item || kind == BlastKind.Log || kind == BlastKind.Ragdoll;
                default:
                    return false;
            }
        }

        /// <summary>The game's object table (ZNetScene.m_instances), bound once by reflection.</summary>
        static Dictionary<ZDO, ZNetView> Table(ZNetScene scene)
        {
            if (!s_bindTried)
            {
                // Set before the attempt, so a failure is not retried on later calls.
                s_bindTried = true;
                string missing = null;
                try
                {
                    FieldInfo field = typeof(ZNetScene).GetField("m_instances", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field == null)
                    {
                        missing = "the game's ZNetScene.m_instances was not found";
                    }
                    else if (!typeof(Dictionary<ZDO, ZNetView>).IsAssignableFrom(field.FieldType))
                    {
                        // The field exists but holds some other type, so it is not used.
                        missing = "the game's ZNetScene.m_instances is now a " + field.FieldType.Name;
                    }
                    else
                    {
                        s_instancesField = field;
                    }
                }
                catch (Exception e)
                {
                    missing = "the game's ZNetScene.m_instances could not be reached (" + e.GetType().Name + ": " + e.Message + ")";
                }
                if (missing != null)
                {
                    // The warning is logged once; after that, callers quietly use the slower view
                    // search.
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Blast] " + missing + ": the blast finds its targets by asking for every network view in the scene instead (slower, same result).");
                }
            }
            if (s_instancesField == null)
            {
                return null;
            }
            try
            {
                // The as cast yields null when the stored value is not that dictionary type, and a
                // reading failure also returns null, so callers only ever need to handle null.
                return s_instancesField.GetValue(scene) as Dictionary<ZDO, ZNetView>;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sorts targets in ascending order of Distance, nearest first.
        /// </summary>
        internal static readonly Comparison<BlastTarget> NearestFirst = (a, b) => a.Distance.CompareTo(b.Distance);

        static string Describe(BlastScanResult scan)
        {
            // tally[band, kind, act]; pieces in use are counted apart.
            const int BandCount = 4, KindCount = 11, ActCount = 14;
            // The bounds must exceed the largest int value of BlastBand, BlastKind and BlastAct,
            // or the increment below throws, which Describe(center, radius) then catches.
            int[,,] tally = new int[BandCount, KindCount, ActCount];
            Recipes recipes = new Recipes(scan.Center, scan.Radius, scan.Settings);
            int inUse = 0, burnt = 0;
            for (int i = 0; i < scan.Targets.Count; i++)
            {
                BlastTarget target = scan.Targets[i];
                BlastDecision decision;
                try
                {
                    // Every target is decided with one Recipes built from the scan's own center,
                    // radius and settings, so the report matches those values.
                    decision = recipes.Decide(ref target);
                }
                catch (Exception)
                {
                    // When one decision throws, that target is counted as Nothing in its own band
                    // instead of aborting the whole report.
                    decision = new BlastDecision { Act = BlastAct.Nothing, Band = target.Band };
                }
                // Pieces in use are counted only here and never reach the tally or the burnt
                // count.
                if (decision.Act == BlastAct.InUse)
                {
                    inUse++;
                    continue;
                }
                // Burnt is counted across every band, not only the damage band shown in the tree
                // sentence.
                if (decision.Burnt)
                {
                    burnt++;
                }
                // A decision without a band falls back to the target's band; for example, a target
                // in Damage decided as Fell with Band None increments tally[Damage, Tree, Fell].
                tally[(int)(decision.Band == BlastBand.None ? target.Band : decision.Band), (int)target.Info.Kind, (int)decision.Act]++;
            }

            StringBuilder report = new StringBuilder(1200);
            CultureInfo say = CultureInfo.InvariantCulture;
            float listed = scan.Radius;
            float fire = BlastRules.VaporiseRadius(listed);
            // The {9} slot is filled only when Settings.Clear exceeds the fireball radius;
            // otherwise it is an empty string.
            report.AppendFormat(say, "Scan at ({0:0}, {1:0}, {2:0}), blast radius {3:0.#} m: fireball to {4:0.#} m{9}, damage to {3:0.#} m, push to {5:0.#} m. Read {6} loaded objects in {7:0.0} ms{8}.",
                scan.Center.x, scan.Center.y, scan.Center.z, listed, fire, BlastRules.PushRadius(listed), scan.Scanned, scan.Milliseconds,
                scan.FromTable ? "" : " (the slow way: the game's object table was not reachable)",
                scan.Settings.Clear > fire ? string.Format(say, " (everything goes whole out to {0:0.#} m: the ground the crater moves)", scan.Settings.Clear) : "");
            // Small things count both Remove and Spill, and creatures count both Hit and Push.
            report.Append("\nFireball, removed: ")
                .Append(Count(tally[(int)BlastBand.Vaporise, (int)BlastKind.Tree, (int)BlastAct.Remove], "tree")).Append(", ")
                .Append(Count(tally[(int)BlastBand.Vaporise, (int)BlastKind.Log, (int)BlastAct.Remove], "log")).Append(", ")
                .Append(Count(Tally(BlastBand.Vaporise, BlastKind.Small, new[] { BlastAct.Remove, BlastAct.Spill }, tally), "small thing")).Append(", ")
                .Append(Count(tally[(int)BlastBand.Vaporise, (int)BlastKind.Rock, (int)BlastAct.Remove], "rock")).Append(", ")
                .Append(Count(tally[(int)BlastBand.Vaporise, (int)BlastKind.Pickable, (int)BlastAct.Remove], "pickable")).Append(", ")
                .Append(Count(tally[(int)BlastBand.Vaporise, (int)BlastKind.Piece, (int)BlastAct.RemovePiece], "building piece")).Append("; ")
                .Append(Count(Tally(BlastBand.Vaporise, BlastKind.Creature, new[] { BlastAct.Hit, BlastAct.Push }, tally), "creature")).Append(" hit, ")
                .Append(Count(Thrown(BlastBand.Vaporise, tally), "loose thing")).Append(" thrown.");
            // The tree total adds Fell, Remove, Weaken and Nothing, so trees left untouched in the
            // band are still counted.
            report.Append("\nDamage band: ")
                .Append(Count(tally[(int)BlastBand.Damage, (int)BlastKind.Tree, (int)BlastAct.Fell] + tally[(int)BlastBand.Damage, (int)BlastKind.Tree, (int)BlastAct.Remove] + tally[(int)BlastBand.Damage, (int)BlastKind.Tree, (int)BlastAct.Weaken] + tally[(int)BlastBand.Damage, (int)BlastKind.Tree, (int)BlastAct.Nothing], "tree"));
            report.AppendFormat(say, " ({0} fall and leave their logs, {1} burn away, {2} weakened; FallenTrees {3}), ",
                tally[(int)BlastBand.Damage, (int)BlastKind.Tree, (int)BlastAct.Fell], burnt,
                tally[(int)BlastBand.Damage, (int)BlastKind.Tree, (int)BlastAct.Weaken], scan.FallenTreeBudget);
            report.Append(Count(Tally(BlastBand.Damage, BlastKind.Small, new[] { BlastAct.Break, BlastAct.Weaken, BlastAct.Nothing, BlastAct.LeaveRock }, tally), "small thing"));
            report.AppendFormat(say, " ({0} break, {1} weakened), ", tally[(int)BlastBand.Damage, (int)BlastKind.Small, (int)BlastAct.Break], tally[(int)BlastBand.Damage, (int)BlastKind.Small, (int)BlastAct.Weaken]);
            report.Append(Count(Tally(BlastBand.Damage, BlastKind.Rock, new[] { BlastAct.Remove, BlastAct.LeaveRock, BlastAct.Nothing }, tally), "rock"));
            // Rocks left standing combine LeaveRock and Nothing.
            report.AppendFormat(say, " ({0} burst, {1} left standing), ", tally[(int)BlastBand.Damage, (int)BlastKind.Rock, (int)BlastAct.Remove], tally[(int)BlastBand.Damage, (int)BlastKind.Rock, (int)BlastAct.LeaveRock] + tally[(int)BlastBand.Damage, (int)BlastKind.Rock, (int)BlastAct.Nothing]);
            report.Append(Count(Tally(BlastBand.Damage, BlastKind.Piece, new[] { BlastAct.BreakPiece, BlastAct.WearPiece, BlastAct.Nothing }, tally), "building piece"));
            report.AppendFormat(say, " ({0} break, {1} worn), ", tally[(int)BlastBand.Damage, (int)BlastKind.Piece, (int)BlastAct.BreakPiece], tally[(int)BlastBand.Damage, (int)BlastKind.Piece, (int)BlastAct.WearPiece]);
            report.Append(Count(Tally(BlastBand.Damage, BlastKind.Creature, new[] { BlastAct.Hit, BlastAct.Push }, tally), "creature")).Append(" hit, ")
                .Append(Count(Thrown(BlastBand.Damage, tally), "loose thing")).Append(" thrown.");
            report.Append("\nPush band: ")
                .Append(Count(Tally(BlastBand.Push, BlastKind.Creature, new[] { BlastAct.Push, BlastAct.Hit }, tally), "creature")).Append(" shoved, ")
                .Append(Count(Thrown(BlastBand.Push, tally), "loose thing")).Append(" thrown.");
            // Spared comes from the scan job, indexed by Reason, and is separate from the tally.
            report.Append("\nSpared: ")
                .Append(Count(scan.Spared[(int)Reason.OwnedStructure], "player-built piece")).Append(" and ")
                .Append(Count(scan.Spared[(int)Reason.ForeignStructure], "world-built piece"));
            report.Append(" by the StructureDamage setting (").Append(scan.Settings.Structures).Append("), ");
            report.Append(Count(scan.Spared[(int)Reason.Warded], "thing")).Append(" inside a ward, ")
                .Append(Count(scan.Spared[(int)Reason.Sacred], "thing")).Append(" at a protected place, ")
                .Append(Count(scan.Spared[(int)Reason.Tamed], "tamed animal")).Append(", ")
                .Append(Count(scan.Spared[(int)Reason.Frail], "ward, portal or bed", "wards, portals and beds")).Append(", ")
                .Append(Count(inUse, "piece")).Append(" in use, ")
                .Append(scan.Spared[(int)Reason.Protected].ToString(say)).Append(" never touched");
            // Each entry is written as count then name, separated by commas.
            if (scan.NeverNames.Count > 0)
            {
                report.Append(" (");
                bool first = true;
                foreach (KeyValuePair<string, int> pair in scan.NeverNames)
                {
                    report.Append(first ? "" : ", ").Append(pair.Value.ToString(say)).Append(' ').Append(pair.Key);
                    first = false;
                }
                report.Append(')');
            }
            report.Append('.');
            report.AppendFormat(say, "\nOf the {0} targets {1} have no owner yet (the blast claims those) and {2} lie beyond the active area.",
                scan.Targets.Count, scan.NoOwner, scan.BeyondActiveArea);
            report.Append("\nWards: ");
            // When wards do not count under the current StructureDamage value, the report gives
            // Everything as the reason, without listing wards.
            if (!Protection.WardsCount(scan.Settings.Structures))
            {
                report.Append("do not count (StructureDamage = Everything).");
            }
            else if (scan.Wards.Count == 0)
            {
                report.Append("no active ward in the loaded world.");
            }
            else
            {
                // Starts at float.MaxValue so the first ward always sets the minimum;
                // Protection.Flat measures from ground zero.
                float nearestWard = float.MaxValue;
                foreach (Ward ward in scan.Wards)
                {
                    nearestWard = Mathf.Min(nearestWard, Protection.Flat(ward.Position, scan.Center));
                }
                report.AppendFormat(say, "{0} active, the nearest {1:0} m from ground zero.", scan.Wards.Count, nearestWard);
            }
            report.Append(" Protected places: ");
            if (scan.Sacred.Count == 0)
            {
                report.Append("none in reach.");
            }
            else
            {
                for (int i = 0; i < scan.Sacred.Count; i++)
                {
                    ProtectedDisc disc = scan.Sacred[i];
                    // The width shown is twice the disc radius; only the first entry has no
                    // leading comma.
                    report.AppendFormat(say, "{0}{1} ({2:0} m away, {3:0} m wide)", i == 0 ? "" : ", ", disc.Name, Protection.Flat(disc.Center, scan.Center), 2f * disc.Radius);
                }
                report.Append('.');
            }
            report.AppendFormat(say, "\nSettings: ObjectDamage {0:0}, CreatureDamage {1:0}, StructureDamage {2}, SpareTamed {3}, Drops {4}, FallenTrees {5}. The scan changed nothing.",
                scan.Settings.ObjectDamage, scan.Settings.CreatureDamage, scan.Settings.Structures, scan.Settings.SpareTamed ? "on" : "off", scan.Settings.Drops, scan.FallenTreeBudget);
            return report.ToString();
        }

        static string Count(int number, string one, string many = null)
        {
            // Only exactly 1 takes the singular, so 0 is plural: Count(1, "tree") gives "1 tree",
            // Count(0, "tree") gives "0 trees", and a given plural form replaces the added "s".
            return number.ToString(CultureInfo.InvariantCulture) + " " + (number == 1 ? one : many ?? one + "s");
        }

        /// <summary>tally is band x kind x act; the sum over the given acts.</summary>
        static int Tally(BlastBand band, BlastKind kind, BlastAct[] acts, int[,,] tally)
        {
            // Sums one band-and-kind row over the listed acts; an act listed twice would be
            // counted twice.
            int count = 0;
            foreach (BlastAct act in acts)
            {
                count += tally[(int)band, (int)kind, (int)act];
            }
            return count;
        }

        static int Thrown(BlastBand band, int[,,] tally)
        {
            // Loose things are items, ragdolls and logs, and for each of them only the Throw act
            // is counted.
            return Tally(band, BlastKind.Item, new[] { BlastAct.Throw }, tally)
                 + Tally(band, BlastKind.Ragdoll, new[] { BlastAct.Throw }, tally)
                 + Tally(band, BlastKind.Log, new[] { BlastAct.Throw }, tally);
        }
    }
}
