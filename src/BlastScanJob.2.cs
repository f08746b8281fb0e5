/*
 * Scans for the objects a blast would strike, in time-boxed pieces across frames. Advance runs
 * Step, a phase machine, until a budget in milliseconds is spent, the job finishes, or it rests.
 * Before the detonation it reads ahead, then rests, and every half second checks whether wards or
 * protected places have changed: if they have, it restarts, and if not, it lists again and reads
 * any new objects. Close marks the detonation, after which the job reads without resting and looks
 * again when its list came from an earlier frame. It ends by sorting and timing the targets. Every
 * finding goes into Result, which Restart clears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The scan run in small pieces over several frames instead of all at once.
    /// </summary>
    internal sealed class BlastScanJob
    {
        /// <summary>
        /// Phases run Places, Listing, Reading, then Resting and LookingAgain/ReadingNew alternate
        /// until Close; Ending runs End and leads to Finished, and Restart sends LookingAgain back
        /// to Places.
        /// </summary>
        private const int Places = 0;
        private const int Listing = 1;
        private const int Reading = 2;
        private const int Resting = 3;
        private const int LookingAgain = 4;
        private const int ReadingNew = 5;
        private const int Ending = 6;
        private const int Finished = 7;

        // A slice of the scan between answers.
        private const int Chunk = 48;
        // By a minute the world's places have changed out from under it.
        private const float AheadSeconds = 60f;
        // How often a resting scan looks again.
        private const float LookAgainEvery = 0.5f;
        // How often a closed scan may start over because the places changed.
        private const int MostRestarts = 2;

        public readonly BlastScanResult Result;

        private readonly ZNetScene m_scene;
        private readonly Vector3 m_center;
        private readonly float m_radius;
        private readonly float m_reach, m_reachSqr, m_vertical;
        /// <summary>
        /// Real time at creation, the base Stale measures from.
        /// </summary>
        private readonly float m_born;
        // The cap on trees that may fall.
        private readonly int m_fallenTrees;
        /// <summary>
        /// Whether wards take part under the chosen structure setting; when false, wards are
        /// neither collected nor compared nor used to spare anything.
        /// </summary>
        private readonly bool m_wardsCount;

        private BlastSettings m_settings;
        private int m_phase = Places;
        /// <summary>
        /// Index of the next view to read in m_views.
        /// </summary>
        private int m_next;
        /// <summary>
        /// Counts recorded by CollectPlaces or by the last matching SamePlaces; zero means the
        /// count is unknown.
        /// </summary>
        private int m_wardStamp, m_locationStamp;
        /// <summary>
        /// Restarts made after Close, capped at MostRestarts.
        /// </summary>
        private int m_restarts;
        /// <summary>
        /// Set once by Close and never cleared.
        /// </summary>
        private bool m_closing;
        /// <summary>
        /// While m_late is set, every object read counts in ReadLate; m_lookedAtClose means the
        /// relist after Close has been made.
        /// </summary>
        private bool m_late, m_lookedAtClose;
        private float m_speed;
        private float m_restedAt;

        private readonly List<ZNetView> m_views = new List<ZNetView>();
        /// <summary>
        /// Frame number of the latest listing, -1 before any; a list made in the current frame is
        /// taken as complete.
        /// </summary>
        private int m_listedIn = -1;

        /// <summary>
        /// Scratch lists shared by all jobs for SamePlaces, emptied before and after each use.
        /// </summary>
        private static readonly List<ProtectedDisc> s_sacredNow = new List<ProtectedDisc>();
        private static readonly List<Ward> s_wardsNow = new List<Ward>();

        private BlastScanJob(ZNetScene scene, Vector3 center, float radius, BlastSettings settings, int fallenTrees)
        {
            m_scene = scene;
            m_center = center;
            m_radius = radius;
            m_settings = settings;
            m_fallenTrees = fallenTrees;
            m_born = Time.realtimeSinceStartup;
            // Reach is the push radius plus 8 m, measured flat; with radius 20 the vertical band
            // is 30 m.
            m_reach = BlastRules.PushRadius(radius) + 8f;
            m_reachSqr = m_reach * m_reach;
            m_vertical = 1.5f * radius;
            m_wardsCount = Protection.WardsCount(settings.Structures);
            // Center, radius, settings and the tree budget are set here once; everything else in
            // Result is gathered and may be cleared by Restart.
            Result = new BlastScanResult { Center = center, Radius = radius, Settings = settings, FallenTreeBudget = fallenTrees };
        }

        /// <summary>The job, or why it could not be begun — when there is no world
        /// loaded, the place or the radius is not a usable number, or ground zero
        /// is inside a dungeon.</summary>
        public static BlastScanJob Begin(Vector3 center, float radius, BlastSettings settings, int fallenTrees, out string problem)
        {
            var scene = ZNetScene.instance;
            if (scene == null || ZNet.instance == null || ZDOMan.instance == null)
            {
                problem = "no world is loaded";
                return null;
            }
            // !(radius > 0f) also rejects a NaN radius, since any comparison with NaN is false.
            if (!IsNumber(center.x) || !IsNumber(center.y) || !IsNumber(center.z) || !(radius > 0f) || float.IsInfinity(radius))
            {
                problem = "the place or the radius is not a usable number";
                return null;
            }
            // Heights above 3000 count as dungeon space, the same cut ReadOne applies to objects.
            if (center.y > 3000f)
            {
                problem = "ground zero is inside a dungeon";
                return null;
            }
            problem = null;
            return new BlastScanJob(scene, center, radius, settings, fallenTrees);
        }

        public bool Done => m_phase == Finished;
        public bool Rested => m_phase == Resting;

        /// <summary>Whether the scan was made too long ago to be trusted.</summary>
        public bool Stale => Time.realtimeSinceStartup - m_born > AheadSeconds || Time.realtimeSinceStartup < m_born;

        /// <summary>
        /// What it had done, for the diagnostics.
        /// </summary>
        public string Progress
        {
            get
            {
                // Resting, LookingAgain and Ending fall to the default text.
                switch (m_phase)
                {
                    case Places: return "it had not begun to read";
                    case Listing: return "it had collected the protected places";
                    case Reading:
                    case ReadingNew: return "it had read " + m_next + " of " + m_views.Count + " objects";
                    case Finished: return "it was made";
                    default: return "it had read everything there was when it was made ahead";
                }
            }
        }

        /// <summary>Whether this one was made for that place, radius and settings.</summary>
        public bool IsFor(Vector3 center, float radius, ref BlastSettings settings, int fallenTrees)
        {
            // Equality is exact, so a center or radius that differs at all needs a new job; the
            // scene must be the same instance, so a reloaded world never matches.
            return ReferenceEquals(m_scene, ZNetScene.instance)
                && m_center.x == center.x && m_center.y == center.y && m_center.z == center.z
                && m_radius == radius && m_fallenTrees == fallenTrees
                && m_settings.ObjectDamage == settings.ObjectDamage
                && m_settings.CreatureDamage == settings.CreatureDamage
                && m_settings.Structures == settings.Structures
                && m_settings.Drops == settings.Drops
                && m_settings.SpareTamed == settings.SpareTamed
                && m_settings.Clear == settings.Clear;
        }

        /// <summary>The detonation arrived: the scan may now keep reading without a
        /// moment's rest, because its answer is needed now.</summary>
        public void Close(float speed)
        {
            // Speed is stored even on a repeated Close, so End uses the latest value.
            m_speed = speed;
            Result.Speed = speed;
            if (m_closing)
            {
                return;
            }
            m_closing = true;
            // A resting job whose list was made this very frame can end at once; otherwise it
            // lists again and reads what is new, counting those reads as late. A job that is not
            // resting keeps its phase, and Step decides when its reading ends.
            if (m_phase == Resting)
            {
                if (m_listedIn == Time.frameCount)
                {
                    m_phase = Ending;
                    return;
                }
                m_late = true;
                m_lookedAtClose = true;
                m_phase = LookingAgain;
            }
        }

        /// <summary>
        /// Reads for up to the budget given, or until it is finished or resting.
        /// Returns whether it is finished or resting.
        /// </summary>
        public bool Advance(double budgetMs)
        {
            if (m_phase == Finished)
            {
                return true;
            }
            // Before Close a rest lasts LookAgainEvery seconds; a clock that reads earlier than
            // the rest's start also ends it.
            if (m_phase == Resting && !m_closing)
            {
                float now = Time.realtimeSinceStartup;
                if (now >= m_restedAt && now - m_restedAt < LookAgainEvery)
                {
                    return true;
                }
                m_phase = LookingAgain;
            }

            // The do-while runs at least one Step, so even a zero budget makes progress.
            long begun = Stopwatch.GetTimestamp();
            double spent;
            do
            {
                Step();
                spent = (Stopwatch.GetTimestamp() - begun) * 1000.0 / Stopwatch.Frequency;
            } while (m_phase != Finished
                && !(m_phase == Resting && !m_closing)
                && spent < budgetMs);

            // AheadMs and AheadCalls count only the time spent before Close.
            Result.Milliseconds += spent;
            if (!m_closing)
            {
                Result.AheadMs += spent;
                Result.AheadCalls++;
            }
            // True tells the caller it may stop for now: finished, or resting ahead of the
            // detonation.
            return m_phase == Finished || m_phase == Resting && !m_closing;
        }

        private void Step()
        {
            switch (m_phase)
            {
                case Places:
                    CollectPlaces();
                    m_phase = Listing;
                    break;

                case Listing:
                    // Cached prefab information from another scene is dropped before listing;
                    // FromTable keeps what this first Views call returned.
                    BlastScan.ForgetPrefabsOfAnotherWorld(m_scene);
                    Result.FromTable = BlastScan.Views(m_views);
                    m_listedIn = Time.frameCount;
                    m_next = 0;
                    m_phase = Reading;
                    break;

                case Reading:
                case ReadingNew:
                {
                    // At most Chunk views per step: with 100 views, the reads end at 48, 96 and
                    // 100.
                    int until = Math.Min(m_views.Count, m_next + Chunk);
                    while (m_next < until)
                    {
                        ReadOne(m_views[m_next]);
                        m_next++;
                    }
                    if (m_next < m_views.Count)
                    {
                        break;
                    }
                    m_views.Clear();
                    m_next = 0;
                    // Before Close it rests; after Close it ends only if the list is from this
                    // frame or the relist after Close has already been read.
                    if (!m_closing)
                    {
                        m_phase = Resting;
                        m_restedAt = Time.realtimeSinceStartup;
                    }
                    else if (m_listedIn == Time.frameCount || m_lookedAtClose)
                    {
                        // The list it read is complete and the world has not moved under it.
                        m_phase = Ending;
                    }
                    else
                    {
                        // One more listing; objects read from here on count as read late.
                        m_late = true;
                        m_lookedAtClose = true;
                        m_phase = LookingAgain;
                    }
                    break;
                }

                case LookingAgain:
                    // Before Close the check runs every time and trusts matching counts; after
                    // Close it runs only while restarts remain, comparing the places themselves
                    // when the counts do not settle it. Once restarts are spent, the gathered
                    // places are kept as they are.
                    if (!m_closing || m_restarts < MostRestarts)
                    {
                        if (!SamePlaces(byListsOnly: !m_closing))
                        {
                            Restart();
                            break;
                        }
                    }
                    // The new list includes objects already read; Seen makes ReadOne skip them, so
                    // only new ones are added.
                    BlastScan.Views(m_views);
                    m_listedIn = Time.frameCount;
                    m_next = 0;
                    m_phase = ReadingNew;
                    break;

                case Ending:
                    End();
                    m_phase = Finished;
                    break;
            }
        }

        /// <summary>Every place that could keep what it holds is gathered once, and the
        /// place counts are recorded so a later look can tell whether anything changed.</summary>
        private void CollectPlaces()
        {
            // The discs use the same reach as m_reach, so SamePlaces compares like with like.
            float reach = BlastRules.PushRadius(m_radius);
            Protection.ProtectedDiscs(m_center, reach + 8f, Result.Sacred);
            if (m_wardsCount)
            {
                // All wards are gathered, not just those in reach; SameWardsInReach filters both
                // lists by reach.
                Protection.CollectWards(Result.Wards);
            }
            m_wardStamp = GamePlaces.WardStamp();
            m_locationStamp = GamePlaces.LocationStamp();
        }

        /// <summary>Whether the places now are the same as then — judged by the
        /// counts when both are known, and otherwise by the places themselves.</summary>
        private bool SamePlaces(bool byListsOnly)
        {
            int ward = GamePlaces.WardStamp(), location = GamePlaces.LocationStamp();
            // All four counts must be nonzero to be trusted.
            bool known = ward != 0 && location != 0 && m_wardStamp != 0 && m_locationStamp != 0;
            if (known)
            {
                // The ward count is ignored when wards do not count.
                if ((!m_wardsCount || ward == m_wardStamp) && location == m_locationStamp)
                {
                    return true;
                }
            }
            // Without known counts, the cheap look before Close assumes nothing changed; the
            // places themselves are gathered only when byListsOnly is false or the known counts
            // differ.
            if (!known && byListsOnly)
            {
                return true;
            }
            var sacred = s_sacredNow;
            var wards = s_wardsNow;
            sacred.Clear();
            wards.Clear();
            try
            {
                Protection.ProtectedDiscs(m_center, m_reach, sacred);
                if (m_wardsCount)
                {
                    Protection.CollectWards(wards);
                }
                if (!SameSacred(sacred, Result.Sacred) || !SameWardsInReach(wards, Result.Wards))
                {
                    return false;
                }
                // A match refreshes the counts, so later looks can settle it by counts again.
                m_wardStamp = ward;
                m_locationStamp = location;
                return true;
            }
            finally
            {
                // Emptied even on an exception, so the shared lists never carry entries into
                // another job.
                sacred.Clear();
                wards.Clear();
            }
        }

        /// <summary>The same discs, whatever order they are in.</summary>
        private static bool SameSacred(List<ProtectedDisc> now, List<ProtectedDisc> then)
        {
            // The counts must match, then each disc now needs one then with the same center and
            // radius.
            if (now.Count != then.Count)
            {
                return false;
            }
            for (int i = 0; i < now.Count; i++)
            {
                bool found = false;
                for (int j = 0; j < then.Count && !found; j++)
                    found = then[j].Center == now[i].Center && then[j].Radius == now[i].Radius;
                if (!found)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The same wards within reach, whatever order they are in.</summary>
        private bool SameWardsInReach(List<Ward> now, List<Ward> then)
        {
            // Only wards touching the reach are compared, so wards changing far away force no
            // restart; each such ward now needs a match then, and the in-reach counts must agree.
            int countNow = 0, countThen = 0;
            for (int i = 0; i < then.Count; i++)
            {
                if (InReach(then[i]))
                {
                    countThen++;
                }
            }
            for (int i = 0; i < now.Count; i++)
            {
                if (!InReach(now[i]))
                {
                    continue;
                }
                countNow++;
                bool found = false;
                for (int j = 0; j < then.Count && !found; j++)
                    found = then[j].Position == now[i].Position && then[j].Radius == now[i].Radius;
                if (!found)
                {
                    return false;
                }
            }
            return countNow == countThen;
        }

        /// <summary>Whether the blast's reach touches the ward at all.</summary>
        private bool InReach(Ward ward)
        {
            // Flat distance less the ward's radius: a ward 30 m away with radius 10 is 20 m from
            // its edge, inside a reach of 25.
            return Protection.Flat(ward.Position, m_center) - ward.Radius <= m_reach;
        }

        /// <summary>Drops what it had gathered and begins the read again.</summary>
        private void Restart()
        {
            // Only restarts after Close count toward MostRestarts; before Close it may restart any
            // number of times.
            if (m_closing)
            {
                m_restarts++;
            }
            m_lookedAtClose = false;
            // Seen is cleared too, so every object is read afresh from Places.
            var r = Result;
            r.Targets.Clear();
            r.Seen.Clear();
            r.Wards.Clear();
            r.Sacred.Clear();
            Array.Clear(r.Counts, 0, r.Counts.Length);
            Array.Clear(r.Spared, 0, r.Spared.Length);
            r.NeverNames.Clear();
            r.Scanned = r.NoOwner = r.BeyondActiveArea = r.SparedBuiltBeyond = r.ReadLate = 0;
            m_views.Clear();
            m_late = false;
            m_phase = Places;
        }

        /// <summary>One object: counted, spared or added as a target.</summary>
        private void ReadOne(ZNetView view)
        {
            // Only a null reference is skipped here; the view's liveness is tested further down.
            ZDO zdo = !ReferenceEquals(view, null) ? view.GetZDO() : null;
            if (zdo == null || !zdo.IsValid())
            {
                return;
            }
            BlastScanResult r = Result;
            // Seen makes each object count once, across every listing.
            if (!r.Seen.Add(zdo.m_uid))
            {
                return;
            }
            r.Scanned++;

            Vector3 center = m_center;
            Vector3 p = zdo.GetPosition();
            // The first cut on the saved position: dungeon heights, the flat reach, and the
            // vertical band with 8 m to spare; with radius 20 the saved height may differ by up to
            // 38 m.
            if (p.y > 3000f || Mathf.Abs(p.y - center.y) > m_vertical + 8f || Protection.FlatSqr(p, center) > m_reachSqr)
            {
                return;
            }

            int prefabHash = zdo.GetPrefab();
            if (prefabHash == 0)
            {
                return;
            }

            PrefabInfo pr = BlastScan.Info(prefabHash, view);
            // Objects of kind None are of no concern to the blast.
            if (pr.Kind == BlastKind.None)
            {
                return;
            }
            // The implicit bool of a Unity object is false once it is destroyed.
            if (!view || !view.IsValid())
            {
                return;
            }
            // Counted once the object passes the cheap filters, before the live check.
            if (m_late)
            {
                r.ReadLate++;
            }
            // The live transform decides where it is, not the saved position.
            Vector3 liveP = view.transform.position;
            // The live height must be inside the band with no slack, so an object can pass on its
            // saved position and still fail here.
            if (liveP.y > 3000f || Mathf.Abs(liveP.y - center.y) > m_vertical)
            {
                return;
            }
            float radius = m_radius;
            float distance = Protection.Flat(liveP, center);
            BlastBand band = BlastRules.BandAt(radius, distance, m_settings.Clear);
            bool concerns = BlastScan.Concerns(pr.Kind, band);
            // Pieces, and non-item objects that have a piece, in the push band are judged even
            // when the band does not concern their kind, but only to count those that would be
            // spared.
            bool builtInPush = band == BlastBand.Push && (pr.Kind == BlastKind.Piece || pr.HasPiece && pr.Kind != BlastKind.Item);
            if (!concerns && !builtInPush)
            {
                return;
            }

            bool warded = m_wardsCount && Protection.InsideWard(r.Wards, liveP);
            bool sacred = Protection.InsideDisc(r.Sacred, liveP);
            // Judge takes the settings by reference.
            SpareReason spare = Protection.Judge(pr, view, warded, sacred, ref m_settings);
            if (!concerns)
            {
                if (spare != SpareReason.None)
                {
                    r.SparedBuiltBeyond++;
                }
                return;
            }
            if (spare != SpareReason.None)
            {
                // Players spared for Never are dropped without any count; other such objects are
                // tallied under their Never label, or else their name.
                if (spare == SpareReason.Never)
                {
                    if (pr.Never == "player")
                    {
                        return;
                    }
                    string name = pr.Never ?? pr.Name;
                    int count;
                    r.NeverNames.TryGetValue(name, out count);
                    r.NeverNames[name] = count + 1;
                }
                // The spare reason indexes Spared directly.
                r.Spared[(int)spare]++;
                return;
            }

            // Counted by kind and band, with tallies for objects that have no owner or lie outside
            // the active area.
            r.Counts[(int)pr.Kind, (int)band]++;
            if (!zdo.HasOwner())
            {
                r.NoOwner++;
            }
            if (m_scene.OutsideActiveArea(liveP))
            {
                r.BeyondActiveArea++;
            }
            // Only trees in the damage band are asked whether they would fall.
            r.Targets.Add(new BlastTarget
            {
                View = view,
                Uid = zdo.m_uid,
                Info = pr,
                Band = band,
                Distance = distance,
                WouldFall = pr.Kind == BlastKind.Tree && band == BlastBand.Damage && Recipes.TreeWouldFall(view, zdo, radius, distance, m_settings.ObjectDamage),
            });
        }

        /// <summary>Orders the targets nearest first, times the shock's arrival at
        /// each and decides which falling trees burn instead.</summary>
        private void End()
        {
            BlastScanResult r = Result;
            List<BlastTarget> targets = r.Targets;
            // Sorted first so that arrival times, and the rank passed to TreeFalls, follow
            // distance.
            targets.Sort(BlastScan.NearestFirst);
            // Counted first, since TreeFalls needs the total.
            int wouldFall = 0;
            for (int i = 0; i < targets.Count; i++)
            {
                if (targets[i].WouldFall)
                {
                    wouldFall++;
                }
            }
            int fallen = 0;
            for (int i = 0; i < targets.Count; i++)
            {
                BlastTarget target = targets[i];
                // Targets in the vaporise band are struck at once; the rest wait for the shock
                // front at the speed given to Close.
                target.Arrival = target.Band == BlastBand.Vaporise ? 0f : ShockFront.Arrival(target.Distance, m_radius, m_speed);
                if (target.WouldFall)
                {
                    // fallen is the tree's rank among would-fall trees, nearest first: the third
                    // such tree passes 2.
                    target.Burns = !BlastRules.TreeFalls(fallen++, wouldFall, m_fallenTrees);
                }
                // The updated target is stored back at its index.
                targets[i] = target;
            }
            r.TreesThatWouldFall = wouldFall;
            r.TreesToBurn = BlastRules.TreesBurnt(wouldFall, m_fallenTrees);
        }

        /// <summary>
        /// True for any finite value; NaN and both infinities fail.
        /// </summary>
        private static bool IsNumber(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
