/*
 * Runs a single blast on the local client as a Unity component, from the scan of what lies around
 * the landing to the summary line. Warm may build that scan over several calls before the landing.
 * Run takes the scan if it still matches the landing, or begins a new one, and creates the holder
 * object. Each Update then advances the scan within the frame's budget until it completes, after
 * which targets are handled in the order SweepProgress releases them. Frames that felled trees,
 * and passes that come due, pick up logs, bodies and items near ground zero. Finish or OnDestroy
 * ends the sweep, clears the shared live slot and writes one line, which is also kept as
 * LastReport.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// One blast, worked through on the local client from the landing to the end of its shockwave.
    /// The sweep scans what is around the landing and, every frame, handles one budget's worth of
    /// it as the wave reaches it. Logs, bodies and items the blast makes along the way are picked up
    /// in later passes; a line describing the whole sweep is written when it ends.
    /// </summary>
    public sealed class BlastSweep : MonoBehaviour
    {
        /// <summary>
        /// Metres added to the push radius to give the area searched for new logs, bodies and
        /// items; a push radius of 100 gives 110 m.
        /// </summary>
        private const float NewThingMargin = 10f;
        /// <summary>
        /// Extra metres allowed in FollowUp's first check, which uses each object's stored
        /// position; the live position is then held to the exact limit. With an outer limit of 110
        /// m, this first check lets through anything within 126 m.
        /// </summary>
        private const float StoredSlack = 16f;
        /// <summary>
        /// In NewLog, a log keeps its hit effects only when the running count of new logs is a
        /// multiple of this.
        /// </summary>
        private const int LogEffectEvery = 5;
        /// <summary>
        /// Limit on the unscaled seconds spent in working Updates. Paused frames are not counted
        /// because they return before m_awake grows.
        /// </summary>
        private const float GiveUpAfter = 180f;
        /// <summary>
        /// Used with LogsATree in NewLogsNow to set how far back from the old end of the moving
        /// list the search for new logs starts.
        /// </summary>
        private const int NewestSlack = 16;
        private const int LogsATree = 4;

        /// <summary>
        /// With this true, CalmLogs is set only when the scan reports SparesBuilt.
        /// </summary>
        private static readonly bool LogsKeepLandingDamage = true;
        /// <summary>
        /// Shared buffer that FollowUp fills from BlastScan.Snapshot and empties again in a finally
        /// block. It is static, so it relies on only one sweep working at a time.
        /// </summary>
        private static readonly List<KeyValuePair<ZDO, ZNetView>> s_snapshot = new List<KeyValuePair<ZDO, ZNetView>>(4096);

        #region life

        /// <summary>
        /// The one live sweep. Run refuses while it is set and not over; Finish and OnDestroy clear
        /// it only if it still points at themselves.
        /// </summary>
        private static BlastSweep s_live;

        // The scan built ahead of a blast, kept for the landing it was made for.
        private static BlastScanJob s_ahead;
        /// <summary>
        /// Static and never reset here, so a failed scan ahead is logged once for the whole
        /// session.
        /// </summary>
        private static bool s_warmFailureLogged;

        /// <summary>True while a blast is still being worked through in this world.</summary>
        public static bool Running => s_live != null && !s_live.m_over;

        /// <summary>The last sweep line written, for the receipt console.</summary>
        public static string LastReport { get; private set; }

        /// <summary>
        /// Builds the scan ahead of the blast, spending no more than the given budget per call.
        /// An error is caught here, the scan ahead is dropped, and the failure is reported once:
        /// the scan is then made at the landing instead.
        /// </summary>
        public static bool Warm(BlastPlan plan, float budgetMs)
        {
            // Every early exit returns true, and so does the catch. Only the job's own Advance can
            // return false, so a caller looping until true stops once warming has nothing left to
            // do.
            try
            {
                if (Running)
                {
                    return true;
                }

                if (ZNet.instance == null || ZNetScene.instance == null || ZDOMan.instance == null)
                {
                    return true;
                }

                // Settings and the fallen-tree count are read again on every call, so an existing
                // job is checked against the current values and not the ones it began with.
                BlastSettings settings = BlastSettings.Read(plan.Radius);
                int fallen = BlastScan.FallenTreesNow();

                BlastScanJob job = s_ahead;
                bool wanted = job != null && job.IsFor(plan.Center, plan.Radius, ref settings, fallen) && !job.Stale;
                if (!wanted)
                {
                    string why;
                    // A new job replaces the old one in s_ahead. If Begin returns null, s_ahead
                    // becomes null, and the reason it gives is discarded here.
                    s_ahead = job = BlastScanJob.Begin(plan.Center, plan.Radius, settings, fallen, out why);
                    if (job == null)
                    {
                        return true;
                    }
                }

                return job.Advance(budgetMs);
            }
            catch (Exception e)
            {
                // Dropping the job means Run starts a fresh scan at the landing rather than use a
                // half-built one.
                s_ahead = null;
                if (!s_warmFailureLogged)
                {
                    s_warmFailureLogged = true;
                    WeaponsOfMassDestructionPlugin.Log.LogWarning(
                        "[Blast] the scan ahead failed and is made at the landing instead (said once): " + e);
                }
                return true;
            }
        }

        /// <summary>
        /// Starts the sweep for a landing, or refuses and says why.
        /// </summary>
        public static BlastSweep Run(BlastPlan plan, Action innerCleared)
        {
            // Declared outside the try so that the catch can destroy a holder created before the
            // failure.
            GameObject holder = null;
            try
            {
                // Each refusal goes through Refuse, which logs a warning and returns null; nothing
                // is created.
                if (Running)
                {
                    return Refuse("another sweep is still running");
                }

                ZNet net = ZNet.instance;
                if (net == null || ZNetScene.instance == null || ZDOMan.instance == null || ZRoutedRpc.instance == null)
                {
                    return Refuse("no world is loaded");
                }

                if (Player.m_localPlayer == null)
                {
                    return Refuse("there is no local player on this machine");
                }

                if (Game.instance == null)
                {
                    return Refuse("the game is not running");
                }

                BlastSettings settings = BlastSettings.Read(plan.Radius);
                int fallen = BlastScan.FallenTreesNow();

                // A scan made ahead is used when it was made for this landing and these settings.
                BlastScanJob job = s_ahead;
                // Cleared before the match is tested, so a scan made ahead is used by at most one
                // Run, even one that fails later.
                s_ahead = null;
                bool scanAhead = job != null && job.IsFor(plan.Center, plan.Radius, ref settings, fallen) && !job.Stale;
                if (!scanAhead)
                {
                    string why;
                    job = BlastScanJob.Begin(plan.Center, plan.Radius, settings, fallen, out why);
                    if (job == null)
                    {
                        return Refuse(why);
                    }
                }

                // Called whether the job came from Warm or was just begun. After this, the job is
                // advanced from Step.
                job.Close(plan.ShockSpeed);

                holder = new GameObject("WMD_BlastSweep");
                BlastSweep sweep = holder.AddComponent<BlastSweep>();
                sweep.m_plan = plan;
                sweep.m_innerCleared = innerCleared;
                sweep.m_job = job;
                sweep.m_scanAhead = scanAhead;
                sweep.m_settings = settings;
                sweep.m_pushRadius = BlastRules.PushRadius(plan.Radius);
                // Example: with ImpactTime 1000.0 and the clock at 1000.3, m_impact is 1000.0, so
                // the wave is already 0.3 s old. With ImpactTime 1002.0, m_impact is 1000.3 and
                // the wave age starts from zero.
                double lived = NetSeconds(net);
                sweep.m_impact = plan.ImpactTime <= lived ? plan.ImpactTime : lived;

                // Set only once every field is filled, so an exception above leaves no live sweep
                // behind.
                s_live = sweep;
                return sweep;
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogError("[Blast] sweep not started: " + e);
                if (holder != null)
                {
                    Destroy(holder);
                }

                return null;
            }
        }

        /// <summary>
        /// Always returns null, so that Run can return its result directly.
        /// </summary>
        private static BlastSweep Refuse(string why)
        {
            WeaponsOfMassDestructionPlugin.Log.LogWarning("[Blast] sweep not started: " + why + ".");
            return null;
        }

        #endregion

        private BlastPlan m_plan;
        private Action m_innerCleared;
        private BlastScanJob m_job;            // while the scan is still being taken
        private BlastScanResult m_scan;        // when it has been
        private Recipes m_recipes;
        private BlastSettings m_settings;
        private SweepProgress m_progress;      // what is handled when

        // In network seconds: the landing, or the call that started the sweep, whichever is earlier.
        private double m_impact;
        private float m_pushRadius;
        private float m_seconds;               // the wave's age at the working frame
        private float m_awake;                 // seconds spent in Update, unscaled
        /// <summary>
        /// Set once, by Finish or OnDestroy. Update, Finish and Running all test it, so ending the
        /// sweep twice has no further effect.
        /// </summary>
        private bool m_over;
        /// <summary>
        /// Set just before the crater action is invoked, so the report says it was made even if
        /// that call threw.
        /// </summary>
        private bool m_craterCalled;

        // True when the scan was made ahead of the blast.
        private bool m_scanAhead;

        /// <summary>
        /// Frames spent handling targets after the scan; the frames spent scanning are counted in
        /// m_scanFrames.
        /// </summary>
        private int m_frames;
        private int m_scanFrames;
        /// <summary>
        /// Consecutive frames sat out, passed to SitsOut and reset to zero on the next frame that
        /// works. m_framesSatOut keeps the running total for the report.
        /// </summary>
        private int m_satOut;
        private int m_framesSatOut;
        private double m_workMs;
        private double m_worstMs;
        private double m_scanMs;      // the scan's own work in the sweep's frames

        // The per-outcome totals for the receipt.
        private int m_vaporised, m_felled, m_burnt, m_broken, m_weakened, m_left, m_hit;
        private int m_pushed, m_thrown, m_inUse, m_untouched, m_gone, m_notOurs, m_errors;
        private int m_newLogs, m_newBodies, m_newItems;
        private string m_leftBehind;          // what could not be put back at the end, for the receipt line

        // What the blast made after the scan: logs, bodies and items found around ground zero.
        private readonly List<NewThing> m_new = new List<NewThing>(64);
        /// <summary>
        /// The uid is taken from the snapshot's ZDO, so NewThing records which object was found
        /// even though the view is checked again before use.
        /// </summary>
        private struct NewThing
        {
            public ZNetView View;
            public ZDOID Uid;
            public BlastKind Kind;
        }

        #region update

        /// <summary>
        /// Step runs inside a try, and an exception in it finishes the sweep. The crater action
        /// runs outside that try, so an exception from it is logged but does not stop the sweep.
        /// </summary>
        private void Update()
        {
            if (m_over)
            {
                return;
            }

            Action crater = null;
            try
            {
                crater = Step();
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogError("[Blast] the sweep failed and was stopped: " + e);
                Finish("an error in its update");
                return;
            }

            if (crater != null)
            {
                m_craterCalled = true;
                try
                {
                    crater();
                }
                catch (Exception e)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogError("[Blast] the call that follows the emptied fireball (the crater) failed: " + e);
                }
            }
        }

        /// <summary>
        /// A sweep destroyed without Finish, for example when the world closes, still writes its
        /// line. Recipes.Leave is not called on this path.
        /// </summary>
        private void OnDestroy()
        {
            if (!m_over)
            {
                m_over = true;
                Report("removed before it finished (world closed or object destroyed)");
            }

            if (ReferenceEquals(s_live, this))
            {
                s_live = null;
            }
        }

        // One frame's worth of the sweep. Returns the crater call when the fireball emptied in this frame.
        private Action Step()
        {
            ZNet net = ZNet.instance;
            // Checked on every frame because the world can close while the sweep is running;
            // Finish then reports the reason.
            if (net == null || ZNetScene.instance == null || ZDOMan.instance == null || ZRoutedRpc.instance == null)
            {
                Finish("the world closed");
                return null;
            }

            if (Player.m_localPlayer == null)
            {
                Finish("the local player is gone");
                return null;
            }

            // A paused or frozen frame does no work and returns before m_awake grows, so pauses do
            // not count towards GiveUpAfter.
            if (Time.timeScale <= 0f || Game.IsPaused())
            {
                return null;
            }

            m_awake += Time.unscaledDeltaTime;
            if (m_awake > GiveUpAfter)
            {
                Finish(FormattableString.Invariant($"it was still running after {GiveUpAfter:0} s"));
                return null;
            }

            float frameBudget = BlastRules.FrameBudgetMs(Time.unscaledDeltaTime, m_settings.BudgetMs);
            // Only tested once m_progress exists, so frames spent scanning never sit out.
            // FrameLedger.Spent is the work already recorded for this frame.
            if (m_progress != null && BlastRules.SitsOut(frameBudget, FrameLedger.Spent, m_satOut))
            {
                ++m_satOut;
                ++m_framesSatOut;
                return null;
            }

            m_satOut = 0;
            // The budget for this frame is whatever FrameLedger.Rest leaves of the frame budget
            // after work already recorded.
            float budget = FrameLedger.Rest(frameBudget);

            if (m_progress == null)
            {
                ++m_scanFrames;
                // The stopwatch is stopped and the time recorded in the finally block, so the time
                // still reaches FrameLedger and m_scanMs if Advance throws.
                m_watch.Restart();
                bool scanned;
                try
                {
                    scanned = m_job.Advance(budget);
                }
                finally
                {
                    m_watch.Stop();
                    double ms = m_watch.Elapsed.TotalMilliseconds;
                    m_scanMs += ms;
                    FrameLedger.Add((float)ms);
                }

                // The scan's last frame only builds the progress; targets are first handled on the
                // next frame.
                if (scanned)
                {
                    Begin();
                }

                return null;
            }

            ++m_frames;
            // The wave's age is the extrapolated network clock minus m_impact, so targets are
            // released by network time rather than by the count of local frames.
            m_progress.BeginFrame((float)(NetSeconds(net) - m_impact));
            m_seconds = m_progress.Seconds;
            List<BlastTarget> targets = m_scan.Targets;
            bool emptied = false;

            m_watch.Restart();
            Vector3 listener;
            // The camera is set again on every frame, because the listener can move or be missing.
            m_recipes.SetCamera(FxLocal.TryGetListener(out listener), listener);
            // Paired with EndQuiet in the finally block, so quiet mode never outlasts the frame,
            // even when handling throws.
            Recipes.BeginQuiet();
            try
            {
                // These counts are taken before handling so NewLogsNow knows how many trees fell
                // this frame and where the moving list ended before them.
                int felledBefore = m_felled;
                int movingBefore = ZSyncTransform.Instances.Count;
                // Take is given the time spent so far and the budget; the loop ends when it
                // refuses, and m_progress.Current then indexes the target it released.
                while (m_progress.Take(m_watch.Elapsed.TotalMilliseconds, budget))
                {
                    BlastTarget target = targets[m_progress.Current];
                    Handle(ref target);
                }

                // Read after this frame's handling, so it reflects the targets handled in this
                // frame.
                emptied = m_progress.FireballJustEmptied();

                // The search for new logs runs only on frames that felled a tree; a failure in it
                // is counted and does not stop the frame.
                if (m_felled > felledBefore)
                {
                    try
                    {
                        NewLogsNow(movingBefore, m_felled - felledBefore);
                    }
                    catch (Exception e)
                    {
                        Failed("the look for the logs of this frame", BlastKind.Log, 0f, e);
                    }
                }

                if (m_progress.PassDue())
                {
                    try
                    {
                        FollowUp();
                    }
                    catch (Exception e)
                    {
                        Failed("a pass over what the blast made", BlastKind.None, 0f, e);
                    }
                }
            }
            finally
            {
                Recipes.EndQuiet();
                m_watch.Stop();
            }

            // This total covers target handling, the log search and any pass over new objects, but
            // not the scan, which was timed separately.
            double work = m_watch.Elapsed.TotalMilliseconds;
            m_workMs += work;
            if (work > m_worstMs)
            {
                m_worstMs = work;
            }

            FrameLedger.Add((float)work);

            // The crater action is returned even when the sweep ends in this same frame.
            // m_craterCalled is set first so the report written by Finish says it was made; Update
            // then calls it after Finish.
            Action crater = emptied ? m_innerCleared : null;
            if (m_progress.EndFrame())
            {
                if (crater != null)
                {
                    m_craterCalled = true;
                }

                Finish(null);
            }

            return crater;
        }

        /// <summary>
        /// Moves the finished result into m_scan and drops the job. This is the point at which
        /// m_progress stops being null, which Step uses to tell scanning frames from sweeping ones.
        /// </summary>
        private void Begin()
        {
            BlastScanResult result = m_job.Result;
            m_scan = result;
            m_job = null;
            // CalmLogs is true when the scan found something protected and player-built within
            // reach (SparesBuilt), or when LogsKeepLandingDamage is off.
            m_recipes = new Recipes(m_plan.Center, m_plan.Radius, m_settings)
            {
                CalmLogs = result.SparesBuilt || !LogsKeepLandingDamage
            };

            // The arrival times are copied into their own array in target order, so SweepProgress
            // indices match m_scan.Targets.
            float[] arrivals = new float[result.Targets.Count];
            for (int i = 0; i < arrivals.Length; i++)
            {
                arrivals[i] = result.Targets[i].Arrival;
            }

            // SweepProgress is also given the number of targets in the vaporise band and the
            // wave's arrival time at the full blast radius.
            m_progress = new SweepProgress(arrivals, result.CountIn(BlastBand.Vaporise),
                ShockFront.Arrival(m_plan.Radius, m_plan.Radius, m_plan.ShockSpeed));
        }

        private void Handle(ref BlastTarget target)
        {
            try
            {
                ZNetView view = target.View;
                // The uid comparison catches a view that now carries a different object than the
                // one scanned. A missing, invalid or changed view counts as gone before its turn.
                if (!view || !view.IsValid() || view.GetZDO().m_uid != target.Uid)
                {
                    ++m_gone;
                    return;
                }

                BlastDecision decision = m_recipes.Decide(ref target);
                float seconds = m_seconds;
                // Apply receives the decision by ref, so the Burnt flag read below is the one
                // after Apply has run.
                switch (m_recipes.Apply(ref target, ref decision, seconds))
                {
                    case BlastOutcome.Vaporised:
                        ++m_vaporised;
                        // Burnt is counted only among vaporised targets; it feeds the report's
                        // "burnt away" figure.
                        if (decision.Burnt)
                        {
                            ++m_burnt;
                        }

                        break;
                    case BlastOutcome.Felled:
                        ++m_felled;
                        break;
                    case BlastOutcome.Broken:
                        ++m_broken;
                        break;
                    case BlastOutcome.Weakened:
                        ++m_weakened;
                        break;
                    case BlastOutcome.LeftStanding:
                        ++m_left;
                        break;
                    case BlastOutcome.Hit:
                        ++m_hit;
                        break;
                    case BlastOutcome.Pushed:
                        ++m_pushed;
                        break;
                    case BlastOutcome.Thrown:
                        ++m_thrown;
                        break;
                    case BlastOutcome.InUse:
                        ++m_inUse;
                        break;
                    case BlastOutcome.NotOurs:
                        ++m_notOurs;
                        break;
                    default:
                        ++m_untouched;
                        break;
                }
            }
            catch (Exception e)
            {
                // A failure on one target is counted and the loop in Step goes on to the next
                // target; a missing Info is reported as "?" and None.
                Failed(target.Info != null ? target.Info.Name : "?", target.Info != null ? target.Info.Kind : BlastKind.None, target.Distance, e);
            }
        }

        /// <summary>
        /// Every failure raises m_errors, but only the first is logged in full. Any error also
        /// makes the final line a warning.
        /// </summary>
        private void Failed(string name, BlastKind kind, float distance, Exception e)
        {
            ++m_errors;
            if (m_errors == 1)
            {
                WeaponsOfMassDestructionPlugin.Log.LogError(FormattableString.Invariant(
                    $"[Blast] the sweep could not handle {name} ({kind}, {distance:0.0} m from ground zero) and goes on with the rest. The first failure in full: {e}"));
            }
        }

        #endregion

        #region follow-up

        /// <summary>
        /// Works in two steps. It first gathers candidates from a snapshot using stored positions,
        /// then acts on each one using its live transform.
        /// </summary>
        private void FollowUp()
        {
            m_new.Clear();
            Vector3 center = m_scan.Center;
            // The outer limit is the push radius plus NewThingMargin, the same limit NewLogsNow
            // uses.
            float outer = m_pushRadius + NewThingMargin;

            // Read before the scan is consulted, so that once a thing is recognised by uid as the
            // scan's there is no second entry for it in the same pass.
            try
            {
                BlastScan.Snapshot(s_snapshot);

                HashSet<ZDOID> scanned = m_scan.Seen;
                // Compared with squared distances to avoid a square root per object. Example: an
                // outer limit of 110 m gives (110 + 16)² = 15876.
                float outerSq = (outer + StoredSlack) * (outer + StoredSlack);
                for (int i = 0; i < s_snapshot.Count; i++)
                {
                    ZDO zdo = s_snapshot[i].Key;
                    ZNetView view = s_snapshot[i].Value;
                    if (zdo == null || view == null)
                    {
                        continue;
                    }

                    Vector3 p = zdo.GetPosition();
                    // Objects stored more than 3000 m up are skipped.
                    if (p.y > 3000f || Protection.FlatSqr(p, center) > outerSq)
                    {
                        continue;
                    }

                    // Every uid that passes the distance check is added to Seen, whatever its
                    // kind, so neither later passes nor NewLogsNow look at it again.
                    if (!scanned.Add(zdo.m_uid))
                    {
                        continue;
                    }

                    int prefab = zdo.GetPrefab();
                    if (prefab == 0)
                    {
                        continue;
                    }

                    // Only logs, bodies and items are gathered; any other kind is skipped here.
                    BlastKind kind = BlastScan.Info(prefab, view).Kind;
                    if (kind != BlastKind.Log && kind != BlastKind.Ragdoll && kind != BlastKind.Item)
                    {
                        continue;
                    }

                    m_new.Add(new NewThing { View = view, Uid = zdo.m_uid, Kind = kind });
                }
            }
            finally
            {
                // Emptied in finally so the static buffer does not keep references between passes,
                // even after an exception.
                s_snapshot.Clear();
            }

            for (int i = 0; i < m_new.Count; i++)
            {
                NewThing item = m_new[i];
                try
                {
                    ZNetView view = item.View;
                    if (view == null || !view.IsValid())
                    {
                        continue;
                    }

                    Vector3 p = view.transform.position;
                    float flat = Protection.Flat(p, center);
                    // The live position must lie within the outer limit and within three radii
                    // vertically; a radius of 50 allows 150 m above or below ground zero.
                    if (flat > outer || p.y > 3000f || Mathf.Abs(p.y - center.y) > 3f * m_plan.Radius)
                    {
                        continue;
                    }

                    switch (item.Kind)
                    {
                        case BlastKind.Log:
                            NewLog(view);
                            break;
                        case BlastKind.Ragdoll:
                            // A body is counted only when Lift reports that it was moved.
                            if (m_recipes.Lift(view, flat))
                            {
                                ++m_newBodies;
                            }

                            break;
                        default:
                            // Items inside the sacred disc or a ward's area are left where they
                            // are.
                            if (Sheltered(p))
                            {
                                break;
                            }

                            ItemDrop drop = view.GetComponent<ItemDrop>();
                            // Items without an ItemDrop, and items whose drop reports IsPiece, are
                            // not thrown.
                            if (drop == null || drop.IsPiece())
                            {
                                break;
                            }

                            if (m_recipes.Throw(view, BlastKind.Item, item.Uid, flat))
                            {
                                ++m_newItems;
                            }

                            break;
                    }
                }
                catch (Exception e)
                {
                    Failed("something the blast made", item.Kind, 0f, e);
                }
            }

            m_new.Clear();
        }

        // The logs that fell in this frame: the newest moving objects, looked at from the end of the list.
        private void NewLogsNow(int movingBefore, int felledNow)
        {
            List<IMonoUpdater> moving = ZSyncTransform.Instances;
            Vector3 center = m_scan.Center;
            float outer = m_pushRadius + NewThingMargin;

            // From a little before where the list ended when this frame's burns began, and further
            // back for every tree felled in it.
            int start = Math.Max(0, Math.Min(movingBefore, moving.Count) - NewestSlack - LogsATree * Math.Max(0, felledNow));
            for (int i = moving.Count - 1; i >= start; --i)
            {
                try
                {
                    ZSyncTransform sync = moving[i] as ZSyncTransform;
                    ZNetView view = sync != null ? sync.GetComponent<ZNetView>() : null;
                    if (view == null || !view.IsValid())
                    {
                        continue;
                    }

                    ZDO zdo = view.GetZDO();
                    int prefab = zdo.GetPrefab();
                    if (prefab == 0 || BlastScan.Info(prefab, view).Kind != BlastKind.Log)
                    {
                        continue;
                    }

                    // A uid already in Seen, from the scan or an earlier pass, is skipped. A log
                    // is added to Seen before the distance test, so a log found outside the limit
                    // is not looked at again.
                    if (!m_scan.Seen.Add(zdo.m_uid))
                    {
                        continue;
                    }

                    if (Protection.Flat(view.transform.position, center) > outer)
                    {
                        continue;
                    }

                    NewLog(view);
                }
                catch (Exception e)
                {
                    Failed("a new log", BlastKind.Log, 0f, e);
                }
            }
        }

        /// <summary>
        /// Counts the log and passes it to OwnershipKeeper; a log without an ImpactEffect skips
        /// only the effect changes.
        /// </summary>
        private void NewLog(ZNetView view)
        {
            ImpactEffect burn = view.GetComponent<ImpactEffect>();
            if (burn != null)
            {
                // Only one new log in LogEffectEvery keeps its hit effects, starting with the first.
                if (m_newLogs % LogEffectEvery != 0)
                {
                    burn.m_hitEffect = Recipes.NoEffects;
                }

                m_recipes.Calm(burn);
            }

            ++m_newLogs;

            OwnershipKeeper.Keep(view, 12f);
        }

        /// <summary>
        /// True inside the sacred disc or a ward's area.
        /// </summary>
        private bool Sheltered(Vector3 position)
        {
            // Either test alone is enough to shelter an item.
            return Protection.InsideDisc(m_scan.Sacred, position) || Protection.InsideWard(m_scan.Wards, position);
        }
        #endregion

        #region finishing

        /// <summary>
        /// A null stopped means the sweep ended normally; only then is Recipes.Leave called. Any
        /// other value names the reason and appears in the report as STOPPED.
        /// </summary>
        private void Finish(string stopped)
        {
            if (m_over)
            {
                return;
            }

            m_over = true;

            // s_live is cleared before the report and the Destroy, so a new Run can start even if
            // reporting fails.
            if (ReferenceEquals(s_live, this))
            {
                s_live = null;
            }

            if (stopped == null && m_recipes != null)
            {
                try
                {
                    m_leftBehind = m_recipes.Leave();
                }
                catch (Exception e)
                {
                    // If Leave fails, the failure goes into the receipt text instead of the log,
                    // and finishing continues.
                    m_leftBehind = "left behind: nothing (it failed: " + e.GetType().Name + ": " + e.Message + ")";
                }
            }

            Report(stopped);

            // Destroy is deferred by Unity, so an Update that called Finish can still go on to run
            // the crater action.
            Destroy(gameObject);
        }

        /// <summary>
        /// Writes the short early line if the scan never finished, and the full line otherwise.
        /// Either way the line is stored in LastReport and logged, and any exception while building
        /// it is caught.
        /// </summary>
        private void Report(string stopped)
        {
            try
            {
                var c = System.Globalization.CultureInfo.InvariantCulture;

                if (m_scan == null || m_progress == null)
                {
                    // The sweep ended before the scan was finished.
                    BlastScanJob abandoned = m_job;
                    if (abandoned == null)
                    {
                        // When there is no job left either, no line is written and LastReport
                        // keeps its previous value.
                        return;
                    }

                    string early = string.Format(c,
                        "[Blast] sweep at ({0:0.0},{1:0.0},{2:0.0}) R={3:0.#} c={4:0.#} id={5:X}: " +
                        "STOPPED before it touched anything, while it was still scanning " +
                        "({6}; {7:0.0} ms of scanning in {8} frames, {9:0.0} ms of it ahead): {10}",
                        m_plan.Center.x, m_plan.Center.y, m_plan.Center.z, m_plan.Radius, m_plan.ShockSpeed, m_plan.Id,
                        abandoned.Progress, abandoned.Result.Milliseconds, m_scanFrames, abandoned.Result.AheadMs,
                        stopped ?? "it ended");
                    LastReport = early;
                    WeaponsOfMassDestructionPlugin.Log.LogWarning(early);
                    return;
                }

                var sb = new System.Text.StringBuilder(1100);

                sb.AppendFormat(c,
                    "[Blast] sweep at ({0:0.0},{1:0.0},{2:0.0}) R={3:0.#} c={4:0.#} id={5:X}: scanned {6} in {7:0.0} ms ({8}); ",
                    m_plan.Center.x, m_plan.Center.y, m_plan.Center.z, m_plan.Radius, m_plan.ShockSpeed, m_plan.Id,
                    m_scan.Scanned, m_scan.Milliseconds, m_scan.FromTable ? "table" : "no table: every network view asked");

                sb.AppendFormat(c,
                    "targets {0} (trees {1}, logs {2}, small {3}, rocks {4}, pickables {5}, pieces {6}, creatures {7}, items {8}, bodies {9}) in fireball/damage/push {10}/{11}/{12}; ",
                    m_scan.Targets.Count, m_scan.CountOf(BlastKind.Tree), m_scan.CountOf(BlastKind.Log), m_scan.CountOf(BlastKind.Small), m_scan.CountOf(BlastKind.Rock), m_scan.CountOf(BlastKind.Pickable), m_scan.CountOf(BlastKind.Piece), m_scan.CountOf(BlastKind.Creature), m_scan.CountOf(BlastKind.Item), m_scan.CountOf(BlastKind.Ragdoll), m_scan.CountIn(BlastBand.Vaporise), m_scan.CountIn(BlastBand.Damage), m_scan.CountIn(BlastBand.Push));

                sb.AppendFormat(c,
                    "vaporised {0}, felled {1}, broken {2}, weakened {3}, rocks left {4}, creatures hit {5}, pushed {6}, thrown {7}, untouched {8}, gone before their turn {9}, not ours {10}, not reached {11}, errors {12}; ",
                    m_vaporised, m_felled, m_broken, m_weakened, m_left, m_hit, m_pushed, m_thrown, m_untouched, m_gone, m_notOurs, m_scan.Targets.Count - m_progress.Handled, m_errors);

                sb.AppendFormat(c,
                    "spared {0} (ward {1}, player-built {2}, world-built {3}, protected {4}, tamed {5}, wards/portals/beds {6}, in use {7}, never {8}); ",
                    m_scan.SparedTotal + m_inUse, m_scan.Spared[(int)Spare.Warded], m_scan.Spared[(int)Spare.PlayerBuilt], m_scan.Spared[(int)Spare.WorldBuilt], m_scan.Spared[(int)Spare.Protected], m_scan.Spared[(int)Spare.Tamed], m_scan.Spared[(int)Spare.Special], m_inUse, m_scan.Spared[(int)Spare.WrongTeam]);

                sb.AppendFormat(c,
                    "un-owned {0}, claimed {1}, beyond the active area {2}; effects kept {3}, drops kept {4}; made by the blast: logs {5}{6}, bodies lifted {7}, items thrown {8}, in {9} passes; keeper holds {10}; ",
                    m_scan.NoOwner, m_recipes != null ? m_recipes.Claimed : 0, m_scan.BeyondActiveArea, m_recipes != null ? m_recipes.EffectsKept : 0, m_recipes != null ? m_recipes.DropsKept : 0, m_newLogs, m_recipes != null && m_recipes.CalmLogs ? " (landing damage off" + (m_scan.SparesBuilt ? ": something protected stands within reach)" : ")") : "", m_newBodies, m_newItems, m_progress.PassesRun, OwnershipKeeper.Holding);

                sb.AppendFormat(c,
                    "{0:0.00} s in {1} frames, work {2:0.0} ms, worst frame {3:0.0} ms, worst lag {4:0.00} s, crater call {5}",
                    m_seconds, m_frames, m_workMs, m_worstMs, m_progress.WorstLag, m_craterCalled ? "made" : (m_innerCleared == null ? "not asked for" : (m_progress.InnerDone ? "NOT made (the sweep stopped in that frame)" : "NOT made")));

                sb.AppendFormat(c,
                    "; FallenTrees {0}: of {1} trees that would fall {2} burnt away; scan {3:0.0} ms ahead in {4} call(s){5}, {6:0.0} ms in the sweep's first {7} frame(s), {8} object(s) read that appeared since; sat out {9} frame(s) for the crater's work",
                    m_scan.FallenTreeBudget, m_scan.TreesThatWouldFall, m_burnt, m_scan.AheadMs, m_scan.AheadCalls, m_scanAhead ? "" : " (none was made for this blast)", m_scanMs, m_scanFrames, m_scan.ReadLate, m_framesSatOut);
                if (m_leftBehind != null)
                {
                    sb.Append("; ").Append(m_leftBehind);
                }

                if (stopped != null)
                {
                    // Gives the wave radius at the moment the sweep stopped, taken from the last
                    // working frame's age.
                    sb.AppendFormat(c, "; STOPPED with the wave at r={0:0.0} m: {1}", ShockFront.Radius(m_seconds, m_plan.Radius, m_plan.ShockSpeed), stopped);
                }

                string line = sb.ToString();
                LastReport = line;

                // The line is a warning when the sweep stopped early or any error occurred;
                // otherwise it is info.
                if (stopped != null || m_errors > 0)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogWarning(line);
                }
                else
                {
                    WeaponsOfMassDestructionPlugin.Log.LogInfo(line);
                }
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogError("[Blast] the sweep's line could not be written: " + e);
            }
        }

        #endregion

        #region time
        /// <summary>
        /// One stopwatch is used to time both the scan frames and the sweep frames; each use
        /// restarts it.
        /// </summary>
        private readonly Stopwatch m_watch = new Stopwatch();

        /// <summary>
        /// The network clock extrapolated to the instant this Update runs at: the time since the
        /// last fixed update is added, clamped to between zero and one fixed step.
        /// </summary>
        private static double NetSeconds(ZNet net)
        {
            // Example: with a fixed step of 0.02 s, an offset of 0.035 s is clamped to 0.02, and
            // an offset of −0.01 becomes 0.
            double into = Time.timeAsDouble - Time.fixedTimeAsDouble;
            double update = Time.fixedDeltaTime;
            // Written as !(into > 0.0) so that a NaN offset also becomes zero, since every
            // comparison with NaN is false.
            if (!(into > 0.0))
            {
                into = 0.0;
            }
            else if (into > update)
            {
                into = update;
            }

            return net.GetTimeSeconds() + into;
        }
        #endregion
    }
}
