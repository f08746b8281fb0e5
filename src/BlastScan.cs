/*
 * Runs the blast's own pass over the loaded world without acting and turns the outcome into a text
 * report. Describe checks the radius, reads the settings and shock speed, and calls Scan. Scan
 * starts a BlastScanJob with the current tree budget, closes it and advances it until done. The
 * private Describe then reapplies the blast's Recipes to each target, tallies the decisions by
 * band, kind and act, and prints counts per band, the spared reasons, wards, protected places and
 * settings. Snapshot and Views read objects from ZNetScene's instance table, found once by
 * reflection, or from a scene-wide search; prefab classifications are cached until the scene
 * instance changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// What the blast would do from there, without doing anything.
    ///
    /// One pass of the blast, counting instead of acting: what the fireball removes, what the damage band would break, throw and fell,
    /// what the push band shoves, and which of the near things the explosion leaves alone, and why.
    /// </summary>
    public static class BlastScan
    {
        internal const float InteriorHeight = 3000f;

        internal const float ReachMargin = 8f;

        internal const float VerticalFactor = 1.5f;

        /// <summary>The prefab table the scan classifies from, and the classifications made under it.</summary>
        private static ZNetScene s_prefabsOf;
        /// <summary>
        /// Keyed by the prefab number given to Info. Entries only hold for the scene stored in
        /// s_prefabsOf, and ForgetPrefabsOfAnotherWorld empties the table when that scene changes.
        /// </summary>
        private static readonly Dictionary<int, PrefabInfo> s_prefabs = new Dictionary<int, PrefabInfo>();

        /// <summary>The object table's field inside the game, looked up once.</summary>
        private static FieldInfo s_instancesField;
        /// <summary>
        /// Set by the first call to Table, so the reflection lookup and its warning happen at most
        /// once. After a failed lookup, s_instancesField stays null and every later call takes the
        /// fallback search.
        /// </summary>
        private static bool s_bindTried;

        /// <summary>
        /// "What would a blast of this radius do here?", written out. Runs the scan and changes nothing.
        /// </summary>
        public static string Describe(Vector3 center, float blastRadius)
        {
            // Any exception from reading settings, scanning or formatting is logged in full and
            // returned as a one-line message instead of reaching the caller.
            try
            {
                // The negated comparison also rejects NaN, because NaN > 0 is false. Zero,
                // negative and infinite radii get the same message.
                if (!(blastRadius > 0f) || float.IsInfinity(blastRadius))
                {
                    return "Scan: the blast radius is not a usable number.";
                }

                BlastSettings settings = BlastSettings.Read(blastRadius);
                // Falls back to ShockFront.DefaultSpeed when the ShockSpeed config entry is not
                // bound.
                float speed = Settings.ShockSpeed != null ? Settings.ShockSpeed.Value : ShockFront.DefaultSpeed;
                string problem;
                BlastScanResult scan = Scan(center, blastRadius, speed, ref settings, out problem);
                // problem is only read when Scan returned null, the one case where it explains the
                // failure.
                return scan != null ? Describe(scan) : "Scan: " + problem + ".";
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogError("[Blast] the scan failed: " + e);
                return "Scan failed: " + e.GetType().Name + ": " + e.Message + " (the log has the details).";
            }
        }

        /// <summary>
        /// The same pass the blast runs, counting instead of acting, run to the end at once. Null when the scan cannot begin.
        /// </summary>
        internal static BlastScanResult Scan(Vector3 center, float radius, float speed, ref BlastSettings settings, out string problem)
        {
            // The job gets the tree budget computed at this moment, so the scan follows the
            // current FallenTrees setting. A null job means the scan could not start.
            BlastScanJob job = BlastScanJob.Begin(center, radius, settings, FallenTreesNow(), out problem);
            if (job == null)
            {
                return null;
            }

            // Close is called once, before any Advance.
            job.Close(speed);
            // Advance returns true once the job has finished. With double.MaxValue as its
            // allowance, each call goes as far as it can, and the empty loop repeats until the job
            // reports done.
            while (!job.Advance(double.MaxValue))
            {
            }

            return job.Result;
        }

        /// <summary>How many trees the next blast is allowed to fell.</summary>
        internal static int FallenTreesNow()
        {
            // A missing FallenTrees config entry counts as 0 before BlastRules turns the value
            // into a budget.
            return BlastRules.FallenTreeBudget(Settings.FallenTrees != null ? Settings.FallenTrees.Value : 0f);
        }

        /// <summary>
        /// The objects this world knows, each record (ZDO) with its view: from the game's object table, or from every network view in the
        /// scene when that table is out of reach. True when the table answered.
        /// </summary>
        internal static bool Snapshot(List<KeyValuePair<ZDO, ZNetView>> into)
        {
            // The list is cleared first, so a caller can reuse one list across calls.
            into.Clear();
            ZNetScene scene = ZNetScene.instance;
            // With no scene loaded the list stays empty and the result is false.
            if (scene == null)
            {
                return false;
            }

            Dictionary<ZDO, ZNetView> instances = Table(scene);
            if (instances != null)
            {
                // Pairs are copied into the caller's list, so later work on that list does not
                // enumerate the game's own dictionary.
                foreach (KeyValuePair<ZDO, ZNetView> pair in instances)
                {
                    into.Add(pair);
                }

                return true;
            }

            // Fallback path: every ZNetView in the scene, unsorted. Views that are destroyed or
            // have no ZDO are skipped.
            ZNetView[] views = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None);
            for (int i = 0; i < views.Length; i++)
            {
                ZNetView view = views[i];
                ZDO zdo = view != null ? view.GetZDO() : null;
                if (zdo != null)
                {
                    into.Add(new KeyValuePair<ZDO, ZNetView>(zdo, view));
                }
            }

            // False only means the table was not used. The list may still hold every object found
            // by the search.
            return false;
        }

        /// <summary>The same objects as views, in no particular order. True when the game's object table answered.</summary>
        internal static bool Views(List<ZNetView> into)
        {
            into.Clear();
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return false;
            }

            Dictionary<ZDO, ZNetView> instances = Table(scene);
            if (instances != null)
            {
                foreach (KeyValuePair<ZDO, ZNetView> pair in instances)
                {
                    into.Add(pair.Value);
                }

                return true;
            }

            // Unlike Snapshot, this fallback adds every view found, without checking for a ZDO.
            into.AddRange(UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None));
            return false;
        }

        /// <summary>The prefab's classification, remembered per prefab.</summary>
        internal static PrefabInfo Info(int prefab, ZNetView view)
        {
            // A cached prefab answers even when the view passed in is null.
            if (s_prefabs.TryGetValue(prefab, out PrefabInfo info))
            {
                return info;
            }

            // Unity's bool test also treats a destroyed view as missing. Unlisted is returned
            // without caching it, so a later call with a live view still classifies the prefab.
            if (!view)
            {
                return PrefabInfo.Unlisted;
            }

            // The first live view of a prefab decides the classification, and every later object
            // of that prefab reuses it.
            info = Protection.Classify(view.gameObject);
            s_prefabs[prefab] = info;
            return info;
        }

        /// <summary>Classifications from an older world's prefab table would be wrong here: a fresh one.</summary>
        internal static void ForgetPrefabsOfAnotherWorld(ZNetScene scene)
        {
            // Comparison is by reference. Loading a new world creates a new ZNetScene, which
            // clears the cache, while repeated calls with the same scene keep it.
            if (!ReferenceEquals(scene, s_prefabsOf))
            {
                s_prefabsOf = scene;
                s_prefabs.Clear();
            }
        }

        /// <summary>
        /// Whether this kind would be affected in this band. Shared with the blast, so the scan and the blast keep agreeing.
        /// </summary>
        internal static bool Concerns(BlastKind kind, BlastBand band)
        {
            // Vaporise concerns every kind, Damage every kind but Pickable, and Push only
            // Creature, Item, Log and Ragdoll. Any other band concerns nothing.
            switch (band)
            {
                case BlastBand.Vaporise: return true;
                case BlastBand.Damage: return kind != BlastKind.Pickable;
                case BlastBand.Push: return kind == BlastKind.Creature || kind == BlastKind.Item || kind == BlastKind.Log || kind == BlastKind.Ragdoll;
                default: return false;
            }
        }

        /// <summary>Nearest to the blast first.</summary>
        internal static readonly Comparison<BlastTarget> NearestFirst = delegate(BlastTarget a, BlastTarget b)
        {
            // Sorts in ascending distance, so List.Sort with this puts ground-zero targets first.
            return a.Distance.CompareTo(b.Distance);
        };

        private static Dictionary<ZDO, ZNetView> Table(ZNetScene scene)
        {
            if (!s_bindTried)
            {
                s_bindTried = true;
                string note = null;
                try
                {
                    // Public and non-public instance fields are both searched, so the lookup works
                    // whatever the field's visibility.
                    FieldInfo field = typeof(ZNetScene).GetField("m_instances", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field == null)
                    {
                        note = "the game's ZNetScene.m_instances was not found";
                    }
                    else if (!typeof(Dictionary<ZDO, ZNetView>).IsAssignableFrom(field.FieldType))
                    {
                        note = "the game's ZNetScene.m_instances is now a " + field.FieldType.Name;
                    }
                    else
                    {
                        // The field is only kept when its type fits Dictionary<ZDO, ZNetView>,
                        // which lets the read below use a plain cast.
                        s_instancesField = field;
                    }
                }
                catch (Exception e)
                {
                    note = "the game's ZNetScene.m_instances could not be reached (" + e.GetType().Name + ": " + e.Message + ")";
                }

                if (note != null)
                {
                    // Logged once, on the first call, because s_bindTried stops the lookup from
                    // running again.
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Blast] " + note + ": the blast finds its targets by asking for every network view in the scene instead (slower, same result).");
                }
            }

            if (s_instancesField == null)
            {
                return null;
            }

            try
            {
                // as yields null instead of throwing if the value is not that dictionary, and a
                // reflection error also returns null. Either way the caller falls back to the
                // scene search.
                return s_instancesField.GetValue(scene) as Dictionary<ZDO, ZNetView>;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Count(int number, string one, string many = null)
        {
            // Count(1, "tree") gives "1 tree" and Count(3, "tree") gives "3 trees". many replaces
            // the added "s" for irregular plurals, as with wards, portals and beds. Invariant
            // culture keeps the digits unlocalised.
            return number.ToString(CultureInfo.InvariantCulture) + " " + (number == 1 ? one : (many ?? one + "s"));
        }

        private static string Describe(BlastScanResult scan)
        {
            // What the band's rule does with each object, decided by the same recipes the blast applies.
            Recipes recipes = new Recipes(scan.Center, scan.Radius, scan.Settings);
            // Indexed [band, kind, act]. Band, kind and act values must stay below 4, 12 and 14,
            // or the increment below throws.
            int[,,] tally = new int[4, 12, 14];
            int inUse = 0;
            int burnt = 0;
            for (int i = 0; i < scan.Targets.Count; i++)
            {
                BlastTarget target = scan.Targets[i];
                BlastDecision decision;
                try
                {
                    // A target whose decision throws counts as Nothing in its own band, so one bad
                    // object does not stop the report.
                    decision = recipes.Decide(ref target);
                }
                catch (Exception)
                {
                    decision = new BlastDecision { Act = BlastAct.Nothing, Band = target.Band };
                }

                // In-use pieces are only counted here, not tallied, and appear later in the Spared
                // line.
                if (decision.Act == BlastAct.InUse)
                {
                    inUse++;
                    continue;
                }

                // Any decision with Burnt set is counted, whatever its band or kind. The total is
                // printed as the trees that burn away in the damage-band text.
                if (decision.Burnt)
                {
                    burnt++;
                }

                // A decision without a band of its own counts in the target's band.
                tally[decision.Band == default(BlastBand) ? (int)target.Band : (int)decision.Band, (int)target.Info.Kind, (int)decision.Act]++;
            }

            CultureInfo C = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder(1200);
            float radius = scan.Radius;
            // cap is the fireball radius. It is also compared with Settings.Clear to decide
            // whether placeholder {9} adds the whole-removal note.
            float cap = BlastRules.VaporiseRadius(radius);
            sb.AppendFormat(C,
                "Scan at ({0:0}, {1:0}, {2:0}), blast radius {3:0.#} m: fireball to {4:0.#} m{9}, damage to {3:0.#} m, push to {5:0.#} m. "
                + "Read {6} loaded objects in {7:0.0} ms{8}.",
                scan.Center.x, scan.Center.y, scan.Center.z, radius, cap, BlastRules.PushRadius(radius),
                scan.Scanned, scan.Milliseconds, scan.FromTable ? "" : " (the slow way: the game's object table was not reachable)",
                scan.Settings.Clear > cap ? string.Format(C, " (everything goes whole out to {0:0.#} m: the ground the crater moves)", scan.Settings.Clear) : "");

            // Each kind is summed under the acts that remove it here. Small things count both
            // Remove and Spill, and creatures count both Hit and Push.
            sb.Append("\nFireball, removed: ");
            sb.Append(Count(Sum(BlastBand.Vaporise, BlastKind.Tree, tally, BlastAct.Remove), "tree")).Append(", ");
            sb.Append(Count(Sum(BlastBand.Vaporise, BlastKind.Log, tally, BlastAct.Remove), "log")).Append(", ");
            sb.Append(Count(Sum(BlastBand.Vaporise, BlastKind.Small, tally, BlastAct.Remove, BlastAct.Spill), "small thing")).Append(", ");
            sb.Append(Count(Sum(BlastBand.Vaporise, BlastKind.Rock, tally, BlastAct.Remove), "rock")).Append(", ");
            sb.Append(Count(Sum(BlastBand.Vaporise, BlastKind.Pickable, tally, BlastAct.Remove), "pickable")).Append(", ");
            sb.Append(Count(Sum(BlastBand.Vaporise, BlastKind.Piece, tally, BlastAct.RemovePiece), "building piece")).Append("; ");
            sb.Append(Count(Sum(BlastBand.Vaporise, BlastKind.Creature, tally, BlastAct.Hit, BlastAct.Push), "creature")).Append(" hit, ");
            sb.Append(Count(VaporisedThrown(tally), "loose thing")).Append(" thrown.");

            sb.Append("\nDamage band: ");
            // The tree total includes Weaken and Nothing, so it can exceed the fell and burn
            // figures in the parentheses.
            sb.Append(Count(Sum(BlastBand.Damage, BlastKind.Tree, tally, BlastAct.Fell, BlastAct.Remove, BlastAct.Weaken, BlastAct.Nothing), "tree"));
            sb.AppendFormat(C, " ({0} fall and leave their logs, {1} burn away, {2} weakened; FallenTrees {3}), ", Sum(BlastBand.Damage, BlastKind.Tree, tally, BlastAct.Fell), burnt, Sum(BlastBand.Damage, BlastKind.Tree, tally, BlastAct.Weaken), scan.FallenTreeBudget);
            sb.Append(Count(Sum(BlastBand.Damage, BlastKind.Small, tally, BlastAct.Break, BlastAct.Weaken, BlastAct.Nothing, BlastAct.LeaveRock), "small thing"));
            sb.AppendFormat(C, " ({0} break, {1} weakened), ", Sum(BlastBand.Damage, BlastKind.Small, tally, BlastAct.Break), Sum(BlastBand.Damage, BlastKind.Small, tally, BlastAct.Weaken));
            // A rock counts as left standing whether its act is LeaveRock or Nothing.
            sb.Append(Count(Sum(BlastBand.Damage, BlastKind.Rock, tally, BlastAct.Remove, BlastAct.LeaveRock, BlastAct.Nothing), "rock"));
            sb.AppendFormat(C, " ({0} burst, {1} left standing), ", Sum(BlastBand.Damage, BlastKind.Rock, tally, BlastAct.Remove), Sum(BlastBand.Damage, BlastKind.Rock, tally, BlastAct.LeaveRock, BlastAct.Nothing));
            sb.Append(Count(Sum(BlastBand.Damage, BlastKind.Piece, tally, BlastAct.BreakPiece, BlastAct.WearPiece, BlastAct.Nothing), "building piece"));
            sb.AppendFormat(C, " ({0} break, {1} worn), ", Sum(BlastBand.Damage, BlastKind.Piece, tally, BlastAct.BreakPiece), Sum(BlastBand.Damage, BlastKind.Piece, tally, BlastAct.WearPiece));
            sb.Append(Count(Sum(BlastBand.Damage, BlastKind.Creature, tally, BlastAct.Hit, BlastAct.Push), "creature")).Append(" hit, ");
            sb.Append(Count(DamageThrown(tally), "loose thing")).Append(" thrown.");

            sb.Append("\nPush band: ");
            sb.Append(Count(Sum(BlastBand.Push, BlastKind.Creature, tally, BlastAct.Push, BlastAct.Hit), "creature")).Append(" shoved, ");
            sb.Append(Count(PushThrown(tally), "loose thing")).Append(" thrown.");

            sb.Append("\nSpared: ");
            // Spared indices used here: 1 player-built, 2 world-built, 3 inside a ward, 4
            // protected place, 5 tamed, 6 ward, portal or bed, and 8 never touched.
            sb.Append(Count(scan.Spared[1], "player-built piece")).Append(" and ");
            sb.Append(Count(scan.Spared[2], "world-built piece"));
            sb.Append(" by the StructureDamage setting (").Append(scan.Settings.Structures).Append("), ");
            sb.Append(Count(scan.Spared[3], "thing")).Append(" inside a ward, ");
            sb.Append(Count(scan.Spared[4], "thing")).Append(" at a protected place, ");
            sb.Append(Count(scan.Spared[5], "tamed animal")).Append(", ");
            sb.Append(Count(scan.Spared[6], "ward, portal or bed", "wards, portals and beds")).Append(", ");
            sb.Append(Count(inUse, "piece")).Append(" in use, ");
            sb.Append(scan.Spared[8].ToString(C)).Append(" never touched");
            // Categories are written in the dictionary's enumeration order as "count name",
            // separated by commas.
            if (scan.NeverNames.Count > 0)
            {
                sb.Append(" (");
                bool first = true;
                foreach (KeyValuePair<string, int> category in scan.NeverNames)
                {
                    sb.Append(first ? "" : ", ").Append(category.Value.ToString(C)).Append(' ').Append(category.Key);
                    first = false;
                }

                sb.Append(')');
            }

            sb.Append('.');
            // NoOwner and BeyondActiveArea count among all targets. Targets without an owner are
            // described as claimed by the blast.
            sb.AppendFormat(C, "\nOf the {0} targets {1} have no owner yet (the blast claims those) and {2} lie beyond the active area.", scan.Targets.Count, scan.NoOwner, scan.BeyondActiveArea);

            sb.Append("\nWards: ");
            // When the StructureDamage setting makes wards irrelevant, the ward list is not
            // examined.
            if (!Protection.WardsCount(scan.Settings.Structures))
            {
                sb.Append("do not count (StructureDamage = Everything).");
            }
            else if (scan.Wards.Count == 0)
            {
                sb.Append("no active ward in the loaded world.");
            }
            else
            {
                // The ward list is known to be non-empty here, so the MaxValue start is always
                // replaced by a real horizontal distance.
                float nearest = float.MaxValue;
                foreach (Ward ward in scan.Wards)
                {
                    nearest = Mathf.Min(nearest, Protection.Flat(ward.Position, scan.Center));
                }

                sb.AppendFormat(C, "{0} active, the nearest {1:0} m from ground zero.", scan.Wards.Count, nearest);
            }

            sb.Append(" Protected places: ");
            if (scan.Sacred.Count == 0)
            {
                sb.Append("none in reach.");
            }
            else
            {
                for (int i = 0; i < scan.Sacred.Count; i++)
                {
                    ProtectedDisc disc = scan.Sacred[i];
                    // The width is twice the disc's radius; a radius of 20 prints as 40 m wide.
                    sb.AppendFormat(C, "{0}{1} ({2:0} m away, {3:0} m wide)", i == 0 ? "" : ", ", disc.Name, Protection.Flat(disc.Center, scan.Center), 2f * disc.Radius);
                }

                sb.Append('.');
            }

            sb.AppendFormat(C, "\nSettings: ObjectDamage {0:0}, CreatureDamage {1:0}, StructureDamage {2}, SpareTamed {3}, Drops {4}, FallenTrees {5}. The scan changed nothing.",
                scan.Settings.ObjectDamage, scan.Settings.CreatureDamage, scan.Settings.Structures, scan.Settings.SpareTamed ? "on" : "off", scan.Settings.Drops, scan.FallenTreeBudget);

            return sb.ToString();
        }

        /// <summary>
        /// Adds one band and kind across several acts. For example, Sum(Damage, Rock, tally,
        /// LeaveRock, Nothing) is tally[Damage, Rock, LeaveRock] plus tally[Damage, Rock, Nothing].
        /// </summary>
        private static int Sum(BlastBand band, BlastKind kind, int[,,] tally, params BlastAct[] acts)
        {
            int n = 0;
            for (int i = 0; i < acts.Length; i++)
            {
                n += tally[(int)band, (int)kind, (int)acts[i]];
            }

            return n;
        }

        /// <summary>
        /// Loose things thrown by the fireball are items, ragdolls and logs whose act is Throw.
        /// DamageThrown and PushThrown make the same sum for their bands.
        /// </summary>
        private static int VaporisedThrown(int[,,] tally)
        {
            return Sum(BlastBand.Vaporise, BlastKind.Item, tally, BlastAct.Throw)
                 + Sum(BlastBand.Vaporise, BlastKind.Ragdoll, tally, BlastAct.Throw)
                 + Sum(BlastBand.Vaporise, BlastKind.Log, tally, BlastAct.Throw);
        }

        private static int DamageThrown(int[,,] tally)
        {
            return Sum(BlastBand.Damage, BlastKind.Item, tally, BlastAct.Throw)
                 + Sum(BlastBand.Damage, BlastKind.Ragdoll, tally, BlastAct.Throw)
                 + Sum(BlastBand.Damage, BlastKind.Log, tally, BlastAct.Throw);
        }

        private static int PushThrown(int[,,] tally)
        {
            return Sum(BlastBand.Push, BlastKind.Item, tally, BlastAct.Throw)
                 + Sum(BlastBand.Push, BlastKind.Ragdoll, tally, BlastAct.Throw)
                 + Sum(BlastBand.Push, BlastKind.Log, tally, BlastAct.Throw);
        }

    }
}
