using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// What a blast took without popping: the loot each removed object would have given is counted at the
    /// moment it is removed, and then laid out on the ground in a band around the crater.
    /// </summary>
    internal sealed class BlastYield
    {
        /// <summary>
        /// How many stacks a blast leaves, at the most. The stacks are shuffled before the cut, so what
        /// is dropped is taken at random. The whole sum is still logged.
        /// </summary>
        internal const int MostStacks = 400;

        // A rock's drop table is rolled at most this many times; the counts are scaled up to its pieces.
        private const int MostRockRolls = 6;

        // Stops a chain of sub-logs being followed without end.
        private const int MostLogDepth = 4;

        // How far past the cleared radius the band of stacks starts.
        private const float BeyondClear = 2f;

        // How far inside the blast radius the band of stacks ends.
        private const float InsideRadius = 3f;

        // The band is at least this wide.
        private const float LeastWidth = 10f;

        private const int KindsNamed = 6;

        private readonly Dictionary<GameObject, int> m_amounts = new Dictionary<GameObject, int>();
        private readonly Dictionary<GameObject, int> m_rolled = new Dictionary<GameObject, int>();
        private bool m_failureLogged;

        public int Sources { get; private set; }

        /// <summary>What this one, about to be removed, would have given, where that is known.</summary>
        public void Add(ZNetView view, PrefabInfo info)
        {
            try
            {
                if (view == null || info == null)
                    return;
                // Every object with a view and info is counted as a source, even when it gives
                // nothing. This is what lets Leave report "asked and had nothing to give".
                Sources++;
                switch (info.Kind)
                {
                    case BlastKind.Tree:
                        var tree = view.GetComponent<TreeBase>();
                        if (tree != null)
                        {
                            Roll(tree.m_dropWhenDestroyed, 1);
                            Log(tree.m_logPrefab, 1, 0);
                        }
                        break;
                    case BlastKind.Log:
                        var log = view.GetComponent<TreeLog>();
                        if (log != null)
                            Log(log, 1, 0);
                        break;
                    case BlastKind.Rock:
                        // Without a rock of its own, the rock inside its Destructible is read.
                        MineRock5 fractured = view.GetComponent<MineRock5>();
                        // MineRock is looked up only when there is no MineRock5, so at most one of
                        // the two is ever set.
                        MineRock old = fractured == null ? view.GetComponent<MineRock>() : null;
                        if (fractured == null && old == null)
                            fractured = Protection.RockInside(view.GetComponent<Destructible>());
                        Rock(fractured != null ? fractured.m_dropItems
                            : old != null ? old.m_dropItems
                            : null, info.RockPieces);
                        break;
                    case BlastKind.Small:
                        MineRock5 small = Protection.RockInside(view.GetComponent<Destructible>());
                        if (small != null)
                            Rock(small.m_dropItems, info.RockPieces);
                        else
                            Roll(Table(view.GetComponent<DropOnDestroyed>()), 1);
                        break;
                    case BlastKind.Pickable:
                        // Only counted while it is there to be taken.
                        Pickable pickable = view.GetComponent<Pickable>();
                        ZDO pzdo = view.GetZDO();
                        // A pickable already marked picked in its ZDO has nothing left to give and
                        // is skipped.
                        if (pickable != null && pzdo != null && !pzdo.GetBool(ZDOVars.s_picked, false))
                            Count(m_amounts, pickable.m_itemPrefab, pickable.m_amount);
                        break;
                    case BlastKind.Piece:
                        Materials(view.GetComponent<Piece>());
                        Roll(Table(view.GetComponent<DropOnDestroyed>()), 1);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only the first failure in a blast is written, so a blast that removes thousands
                // of objects does not flood the log with the same warning.
                if (!m_failureLogged)
                {
                    m_failureLogged = true;
                    WeaponsOfMassDestructionPlugin.Log?.LogWarning(
                        "[Blast] what a removed object would have left could not be counted (said once a blast): "
                        + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        private void Log(GameObject logPrefab, int count, int depth)
        {
            TreeLog prefab = logPrefab == null ? null : logPrefab.GetComponent<TreeLog>();
            if (prefab != null)
                Log(prefab, count, depth);
        }

        private void Log(TreeLog log, int count, int depth)
        {
            Roll(log.m_dropWhenDestroyed, count);
            int pieces = log.m_subLogPoints != null ? log.m_subLogPoints.Length : 0;
            // Each sub-log level multiplies the count by the number of sub-log points. The depth
            // cap keeps a prefab that names itself, directly or through a loop, from recursing
            // forever.
            if (depth < MostLogDepth && log.m_subLogPrefab != null && pieces > 0)
                Log(log.m_subLogPrefab, count * pieces, depth + 1);
        }

        private void Rock(DropTable table, int pieces)
        {
            if (table == null || table.IsEmpty())
                return;
            // Rolls once per piece, at most MostRockRolls times, and scales the counts up to all pieces.
            int full = pieces > 0 ? pieces : 1;
            int rolls = full < MostRockRolls ? full : MostRockRolls;
            // m_rolled is scratch space shared between calls and must be empty before the rolls.
            // It is cleared again afterwards so nothing leaks into the next rock.
            m_rolled.Clear();
            for (int i = 0; i < rolls; i++)
            {
                var drops = table.GetDropList();
                for (int j = 0; j < drops.Count; j++)
                    Count(m_rolled, drops[j], 1);
            }
            // With 15 pieces there are 6 rolls, so each count is scaled by 2.5. An item seen 3
            // times in those rolls counts as 8, because RoundToInt rounds to even.
            float scale = (float)full / rolls;
            foreach (var kind in m_rolled)
                Count(m_amounts, kind.Key, Mathf.RoundToInt(kind.Value * scale));
            m_rolled.Clear();
        }

        private void Roll(DropTable table, int times)
        {
            if (table == null || times <= 0 || table.IsEmpty())
                return;
            for (int i = 0; i < times; i++)
            {
                var drops = table.GetDropList();
                for (int j = 0; j < drops.Count; j++)
                    Count(m_amounts, drops[j], 1);
            }
        }

        private void Materials(Piece piece)
        {
            if (piece == null || piece.m_resources == null)
                return;
            // A piece a player placed gives back its whole cost; anything else a third.
            bool placed = piece.IsPlacedByPlayer();
            foreach (var requirement in piece.m_resources)
            {
                if (requirement != null && requirement.m_resItem != null
                    && requirement.m_recover && requirement.m_amount > 0)
                    Count(m_amounts, requirement.m_resItem.gameObject,
                        placed ? requirement.m_amount : Mathf.Max(1, requirement.m_amount / 3));
            }
        }

        private static DropTable Table(DropOnDestroyed drop) { return drop != null ? drop.m_dropWhenDestroyed : null; }

        private static void Count(Dictionary<GameObject, int> into, GameObject item, int amount)
        {
            if (item == null || amount <= 0)
                return;
            int current;
            into.TryGetValue(item, out current);
            long next = (long)current + amount;
            // The sum is done in long and held at int.MaxValue, so a huge count sticks at the top
            // instead of wrapping negative.
            into[item] = next > int.MaxValue ? int.MaxValue : (int)next;
        }

        /// <summary>
        /// Lays what was counted out around the crater and returns a description of it, or null when
        /// nothing was counted at all. Called once, from the blast that makes the crater.
        /// </summary>
        public string Leave(Vector3 center, float radius, float clear, DropsRule rule)
        {
            try
            {
                if (Sources == 0)
                    return null;
                var stacks = new System.Collections.Generic.List<Stack>();
                var kinds = new System.Collections.Generic.List<KeyValuePair<string, int>>();
                long items = 0;
                foreach (var kind in m_amounts)
                {
                    ItemDrop drop = kind.Key != null ? kind.Key.GetComponent<ItemDrop>() : null;
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null || kind.Value <= 0)
                        continue;
                    // A stack size of zero or less would make the split loop below run forever, so
                    // the size is held to at least 1.
                    int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                    kinds.Add(new KeyValuePair<string, int>(kind.Key.name, kind.Value));
                    items += kind.Value;
                    int left = kind.Value;
                    // The kind is split into full stacks plus one remainder. For example, 130 with
                    // a stack size of 50 gives 50, 50 and 30.
                    while (left > 0)
                    {
                        stacks.Add(new Stack() { Prefab = kind.Key, Amount = Mathf.Min(left, max) });
                        left -= max;
                    }
                }
                // The counts are emptied once turned into stacks, so a second call finds nothing
                // laid out twice. Sources is left as it was.
                m_amounts.Clear();
                if (stacks.Count == 0)
                    return Text($"left behind: nothing ({Sources} of the things removed whole were asked and had nothing to give; Drops {rule})");

                // Seeded from ground zero's position and the stack count, so the same blast at the
                // same spot shuffles and places the same way. The float-to-int casts drop
                // fractions, so nearby centers can share a seed.
                var random = new System.Random(unchecked((int)(center.x * 13f) ^ (int)(center.z * 7f) ^ stacks.Count));
                // A Fisher-Yates shuffle: each slot from the end swaps with a random slot at or
                // before it. This makes the cut below a random pick rather than one that favours
                // whichever kinds the dictionary listed first.
                for (int i = stacks.Count - 1; i > 0; i--)
                {
                    int j = random.Next(i + 1);
                    Stack kept = stacks[i];
                    stacks[i] = stacks[j];
                    stacks[j] = kept;
                }
                // With 450 stacks the cut is 50, and the 400 that stay are the first 400 after the
                // shuffle.
                int cut = stacks.Count > MostStacks ? stacks.Count - MostStacks : 0;
                if (cut > 0)
                    stacks.RemoveRange(MostStacks, cut);
                float inner = Mathf.Max(0f, clear) + BeyondClear;
                // The band ends InsideRadius short of the blast radius but is never narrower than
                // LeastWidth. With clear 20 and radius 25, inner is 22 and outer is max(22, 32),
                // which is 32.
                float outer = Mathf.Max(radius - InsideRadius, inner + LeastWidth);
                BlastYieldRunner.Begin(stacks, center, inner, outer, random.Next());

                kinds.Sort((a, b) => b.Value.CompareTo(a.Value));
                var text = new StringBuilder(200);
                text.Append("left behind: ");
                for (int i = 0; i < kinds.Count && i < KindsNamed; i++)
                    text.Append(i > 0 ? ", " : "").Append(kinds[i].Value).Append(' ').Append(kinds[i].Key);
                if (kinds.Count > KindsNamed)
                    text.Append(Text($" and {kinds.Count - KindsNamed} more kind(s)"));
                text.Append(Text($": {items} in all, {stacks.Count} stack(s) laid out {inner:0} to {outer:0} m from ground zero"));
                if (cut > 0)
                    text.Append(Text($" ({cut} more stack(s) than the {MostStacks} a blast leaves were not left)"));
                text.Append(Text($" (what {Sources} of the things removed whole would have given; Drops {rule})"));
                return text.ToString();
            }
            catch (Exception ex)
            {
                WeaponsOfMassDestructionPlugin.Log?.LogWarning(
                    "[Blast] what the blast removed could not be left behind: " + ex);
                return "left behind: nothing (it failed: " + ex.GetType().Name + ")";
            }
        }

        internal struct Stack
        {
            public GameObject Prefab;
            public int Amount;
        }

        private static string Text(System.FormattableString text)
        {
            // The invariant culture keeps decimal points and digits the same in the log whatever
            // the player's locale.
            return text.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Makes the stacks a blast left on the ground around its crater, a few each frame within a small
    /// time budget, and logs how it went.
    /// </summary>
    public sealed class BlastYieldRunner : UnityEngine.MonoBehaviour
    {
        // Time each frame may spend making stacks.
        private const float BudgetMs = 2f;

        // Past this, the rest is left out and said so.
        private const float Limit = 60f;

        // How many random points in the band are tried for dry ground.
        private const int SpotTries = 8;

        // Stacks are made this far above the ground they land on.
        private const float DropHeight = 0.6f;

        // Ground must be at least this far above the water to count as dry.
        private const float DryAbove = 0.5f;

        private List<BlastYield.Stack> m_stacks;
        private System.Random m_random;
        private ZNetScene m_scene;
        private Vector3 m_center;
        private float m_inner;
        private float m_outer;
        private float m_started;
        private int m_next;
        private int m_made;
        private int m_wet;
        private int m_blind;
        private bool m_over;

        internal static void Begin(List<BlastYield.Stack> stacks, Vector3 center, float inner, float outer, int seed)
        {
            if (stacks == null || stacks.Count == 0 || ZNetScene.instance == null)
                return;
            var runner = new GameObject("WMD_Yield").AddComponent<BlastYieldRunner>();
            runner.m_stacks = stacks;
            runner.m_random = new System.Random(seed);
            runner.m_scene = ZNetScene.instance;
            runner.m_center = center;
            runner.m_inner = inner;
            // An outer edge at or inside the inner one is pushed 1 m out, so the band always has
            // some width for Spot to choose from.
            runner.m_outer = outer > inner ? outer : inner + 1f;
            runner.m_started = Time.realtimeSinceStartup;
        }

        private void Update()
        {
            if (m_over)
                return;
            try
            {
                // A scene change or shutdown ends the run. Stacks made after that would belong to
                // a world that is gone.
                if (m_stacks == null || m_scene != ZNetScene.instance || ZNet.instance == null
                    || ZoneSystem.instance == null)
                {
                    End("the world closed");
                    return;
                }
                if (Time.realtimeSinceStartup - m_started > Limit)
                {
                    End(System.FormattableString.Invariant(
                        $"given up after {Limit:0} s"));
                    return;
                }
                long start = Stopwatch.GetTimestamp();
                // A budget of 2 ms is converted to Stopwatch ticks. At least one stack is always
                // made per frame, because the check comes after each Make.
                long budget = (long)(BudgetMs / 1000.0 * Stopwatch.Frequency);
                while (m_next < m_stacks.Count)
                {
                    // m_next advances before the budget check, so a frame that runs out of time
                    // resumes at the next stack and never makes one twice.
                    Make(m_stacks[m_next++]);
                    if (Stopwatch.GetTimestamp() - start > budget)
                        return;
                }
                End(null);
            }
            catch (Exception ex)
            {
                End("it failed (" + ex.GetType().Name + ": " + ex.Message + ")");
            }
        }

        private void Make(BlastYield.Stack stack)
        {
            if (stack.Prefab == null || stack.Amount <= 0)
                return;
            Vector3 spot = Spot();
            GameObject gameObject = UnityEngine.Object.Instantiate(stack.Prefab, spot,
                Quaternion.Euler(0f, (float)(m_random.NextDouble() * 360.0), 0f));
            ItemDrop drop = gameObject != null ? gameObject.GetComponent<ItemDrop>() : null;
            if (drop == null)
                return;
            drop.SetStack(stack.Amount);
            // Runs the game's own setup for a newly made item drop. The false argument is passed
            // through as the game defines it.
            ItemDrop.OnCreateNew(drop, false);
            m_made++;
        }

        // Tries SpotTries random points in the band for dry ground; failing that, the first wet point
        // raised above the water, or the first point at ground zero's height where no ground was found.
        private Vector3 Spot()
        {
            float water = ZoneSystem.instance.m_waterLevel;
            Vector3 fallback = default(Vector3);
            int wet = 0;
            for (int i = 0; i < SpotTries; i++)
            {
                double angle = m_random.NextDouble() * Math.PI * 2.0;
                // The square root of a uniform pick between inner² and outer² spreads points
                // evenly over the area of the ring. A plain uniform distance would crowd them
                // toward the inner edge.
                double distance = Math.Sqrt(m_inner * m_inner
                    + m_random.NextDouble() * ((double)m_outer * m_outer - (double)m_inner * m_inner));
                Vector3 point = new Vector3(m_center.x + (float)(distance * Math.Cos(angle)),
                    m_center.y, m_center.z + (float)(distance * Math.Sin(angle)));
                // The first point is kept at ground zero's height as the last resort in case no
                // try finds any ground.
                if (i == 0)
                {
                    fallback = point;
                    fallback.y = m_center.y + DropHeight;
                }
                float ground;
                if (ZoneSystem.instance.GetGroundHeight(point, out ground))
                {
                    point.y = ground + DropHeight;
                    if (ground >= water + DryAbove)
                        return point;
                    // Only the first wet hit becomes the fallback. It is raised to at least
                    // DropHeight above the water so the stack does not start submerged.
                    if (wet++ == 0)
                    {
                        fallback = point;
                        fallback.y = Mathf.Max(point.y, water + DropHeight);
                    }
                }
            }
            // Each Spot call that finds no dry ground adds to exactly one of the two tallies the
            // summary reports.
            if (wet > 0)
                m_wet++;
            else
                m_blind++;
            return fallback;
        }

        private void End(string stopped)
        {
            // Set first so that an exception while logging cannot lead Update to call End again.
            m_over = true;
            try
            {
                int stacks = m_stacks != null ? m_stacks.Count : 0;
                string line = System.FormattableString.Invariant(
                    $"[Blast] left behind at {FxLocal.Vec(m_center)}: {m_made} of {stacks} stack(s) laid out {m_inner:0} to {m_outer:0} m out in {Time.realtimeSinceStartup - m_started:0.00} s ({m_wet} on wet ground, {m_blind} where no ground was loaded)")
                    + (stopped != null ? "; STOPPED: " + stopped : "");
                if (stopped != null)
                    WeaponsOfMassDestructionPlugin.Log?.LogWarning(line);
                else
                    WeaponsOfMassDestructionPlugin.Log?.LogInfo(line);
            }
            catch (Exception)
            {
            }
            m_stacks = null;
            // The runner destroys its own object. It lives only as long as one blast's layout.
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    /// <summary>
    /// A crater's survey kept for later, with the scene it was made in and when it was made.
    /// </summary>
    public sealed class CraterTicket
    {
        internal readonly Crater.Survey Survey;
        internal readonly ZNetScene Scene;
        internal readonly float MadeAt;
        internal bool Used;

        /// <summary>
        /// The plan still being made over the next frames, or null when the check made all of it.
        /// </summary>
        internal Crater.Looker Unfinished;

        /// <summary>
        /// The terrain job the dig queued, or null before the dig.
        /// </summary>
        internal CraterRebuilds.Job Job;

        /// <summary>
        /// Whether the refusal that ended the plan has been logged, so it is logged once.
        /// </summary>
        internal bool EndSaid;

        internal CraterTicket(Crater.Survey survey)
        {
            Survey = survey;
            Scene = ZNetScene.instance;
            MadeAt = UnityEngine.Time.time;
        }
    }
}
