using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The blast itself: a pass over everything the wave reaches, spread over frames within a time
    /// budget, that handles each target in the order the wave arrives at it and writes one line when
    /// it is over. Several sweeps may be running at once; each one sits out a frame that another
    /// sweep or the crater has already spent.
    /// </summary>
    /// <remarks>
    /// The calls made for the sweep itself are bracketed with <c>Recipes.BeginQuiet</c> and
    /// <c>Recipes.EndQuiet</c>. The call that follows the emptied fireball (the crater) is handed back
    /// to <c>Update</c> and made there, outside the sweep's own work.
    /// </remarks>
    public sealed class BlastSweep : MonoBehaviour
    {
        // How far past the push radius something the blast made is still looked at.
        private const float NewThingMargin = 10.0f;

        // The extra reach of the snapshot pass over what the blast made, beyond that.
        private const float StoredSlack = 16.0f;

        // One hit effect every N new logs, so a forest going is a noise and not a wall.
        private const int LogEffectEvery = 5;

        // A hard stop for a sweep that cannot reach its end, so a broken run falls silent instead of
        // living forever.
        private const float GiveUpAfter = 180.0f;

        // How many of the movers registered before this frame are looked at again for new logs.
        private const int NewestSlack = 16;

        // Movers looked at per tree felled this frame, for that same pass.
        private const int LogsATree = 4;

        // The most scans kept being made ahead of time.
        private const int MostAhead = 48;

        // The scan-ahead failure is only logged once.
        private static bool s_warmFailureLogged;

        private BlastPlan m_plan;
        private Action m_innerCleared;
        private BlastScanJob m_job;
        private BlastScanResult m_scan;
        private Recipes m_recipes;
        private BlastSettings m_settings;
        private SweepProgress m_progress;
        private double m_impact;
        private float m_pushRadius;
        private float m_seconds;
        private float m_awake;
        private bool m_over;
        private bool m_craterCalled;
        private bool m_scanAhead;
        private string m_leftBehind;

        private int m_vaporised;
        private int m_felled;
        private int m_burnt;
        private int m_broken;
        private int m_weakened;
        private int m_left;
        private int m_hit;
        private int m_pushed;
        private int m_thrown;
        private int m_inUse;
        private int m_untouched;
        private int m_gone;
        private int m_notOurs;
        private int m_errors;
        private int m_scenery;
        private int m_newLogs;
        private int m_newBodies;
        private int m_newItems;

        private int m_frames;
        private int m_scanFrames;
        private int m_satOut;
        private int m_framesSatOut;
        private double m_workMs;
        private double m_worstMs;
        private double m_scanMs;

        private readonly Stopwatch m_watch = new Stopwatch();

        private static readonly bool LogsKeepLandingDamage = true;

        private static readonly System.Collections.Generic.List<BlastSweep> s_live
            = new System.Collections.Generic.List<BlastSweep>();

        // Scans made early, still good. A sweep takes the one that matches its arguments if there is
        // one; stale ones are dropped whenever the list is looked through.
        private static readonly System.Collections.Generic.List<BlastScanJob> s_ahead
            = new System.Collections.Generic.List<BlastScanJob>();

        // The pass over what the blast made, re-filled in place.
        private static readonly System.Collections.Generic.List<
            System.Collections.Generic.KeyValuePair<ZDO, ZNetView>> s_snapshot
            = new System.Collections.Generic.List<
                System.Collections.Generic.KeyValuePair<ZDO, ZNetView>>(4096);

        // Something the blast made, found on the way past.
        private struct NewThing
        {
            public ZNetView View;
            public ZDOID   Uid;
            public BlastKind Kind;
        }
        private readonly System.Collections.Generic.List<NewThing> m_new
            = new System.Collections.Generic.List<NewThing>();

        /// <summary>Whether any sweep is running.</summary>
        public static bool Running
        {
            get
            {
                for (int i = s_live.Count - 1; i >= 0; i--)
                {
                    BlastSweep b = s_live[i];
                    // The overloaded == also drops sweeps whose object was destroyed.
                    if (b == null || b.m_over) s_live.RemoveAt(i);
                }
                return s_live.Count > 0;
            }
        }

        /// <summary>Whether this sweep is running.</summary>
        public bool IsRunning { get { return !m_over; } }

        /// <summary>The last line a sweep wrote (for the server console and the client GUI).</summary>
        public static string LastReport { get; private set; }

        // ------------------------------------------------------------------ warm-up

        /// <summary>
        /// Makes the scan a sweep will want for this plan, a little of it per call: the first call makes
        /// the job; later ones go on until it is done. True when there is nothing more to make — the
        /// scan is done, or nothing could be made (no world, or the job could not begin).
        /// </summary>
        public static bool Warm(BlastPlan plan, float budgetMs)
        {
            try
            {
                if (ZNet.instance == null || ZNetScene.instance == null || ZDOMan.instance == null)
                    return true;

                BlastSettings settings = BlastSettings.Read(plan.Radius, plan.CraterKind);
                int trees = BlastScan.FallenTreesNow();

                BlastScanJob job = Ahead(plan, ref settings, trees, false);
                if (job == null)
                {
                    job = BlastScanJob.Begin(plan.Center, plan.Radius, settings, trees, out _);
                    if (job == null) return true;
                    // At the cap the oldest scan goes first.
                    if (s_ahead.Count >= MostAhead)
                        s_ahead.RemoveAt(0);
                    s_ahead.Add(job);
                }
                return job.Advance(budgetMs);
            }
            catch (Exception e)
            {
                // After any failure every early scan is dropped, and true tells the caller to
                // stop, so the landing scans for itself.
                s_ahead.Clear();
                if (!s_warmFailureLogged)
                {
                    // Static, so it is said once per process, not once per blast.
                    s_warmFailureLogged = true;
                    WeaponsOfMassDestructionPlugin.Log.LogWarning(
                        "[Blast] the scan ahead failed and is made at the landing instead (said once): " + e);
                }
                return true;
            }
        }

        // ------------------------------------------------------------------ construction

        /// <summary>
        /// Starts the sweep for a blast a plan is in flight for. null (and a line) if it will not run:
        /// no world, no local player, no game, or a scan that could not begin.
        /// </summary>
        public static BlastSweep Run(BlastPlan plan, Action innerCleared)
        {
            GameObject go = null;
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || ZNetScene.instance == null || ZDOMan.instance == null
                    || ZRoutedRpc.instance == null) return Refuse("no world is loaded");
                if (Player.m_localPlayer == null) return Refuse("there is no local player on this machine");
                if (Game.instance == null) return Refuse("the game is not running");

                BlastSettings settings = BlastSettings.Read(plan.Radius, plan.CraterKind);
                int trees = BlastScan.FallenTreesNow();

                BlastScanJob job = Ahead(plan, ref settings, trees, true);
                bool warmed = job != null;
                if (!warmed)
                {
                    job = BlastScanJob.Begin(plan.Center, plan.Radius, settings, trees, out string why);
                    if (job == null) return Refuse(why);
                }
                job.Close(plan.ShockSpeed);

                go = new GameObject("WMD_BlastSweep");
                BlastSweep b = go.AddComponent<BlastSweep>();
                b.m_plan = plan;
                b.m_innerCleared = innerCleared;
                b.m_job = job;
                b.m_scanAhead = warmed;
                b.m_settings = settings;
                b.m_pushRadius = BlastRules.PushRadius(plan.Radius);
                double now = NetSeconds(net);
                // The clock starts at the planned impact or at now, whichever is earlier. A blast
                // that already landed is caught up: with impact 100.0 and now 102.5 the first
                // frame begins 2.5 s into the wave. A blast planned for later starts counting from
                // this call instead of waiting.
                b.m_impact = plan.ImpactTime <= now ? plan.ImpactTime : now;
                s_live.Add(b);
                return b;
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogError("[Blast] sweep not started: " + e);
                // A component that failed to set up must not leave an empty object behind.
                if (go != null) UnityEngine.Object.Destroy(go);
                return null;
            }
        }

        // The scan made ahead for this blast, if there is one; stale ones are dropped on the way.
        private static BlastScanJob Ahead(BlastPlan plan, ref BlastSettings settings,
            int fallenTrees, bool take)
        {
            // Walking back keeps RemoveAt from skipping entries and picks the newest matching scan
            // first.
            for (int i = s_ahead.Count - 1; i >= 0; i--)
            {
                BlastScanJob j = s_ahead[i];
                if (j == null || j.Stale)
                {
                    s_ahead.RemoveAt(i);
                    continue;
                }
                if (!j.IsFor(plan.Center, plan.Radius, ref settings, fallenTrees)) continue;
                // Only Run takes a scan out of the list, so two sweeps never share one job. Warm
                // leaves it for the later Run.
                if (take) s_ahead.RemoveAt(i);
                return j;
            }
            return null;
        }

        private static BlastSweep Refuse(string why)
        {
            WeaponsOfMassDestructionPlugin.Log.LogWarning("[Blast] sweep not started: " + why + ".");
            return null;
        }

        // ------------------------------------------------------------------ the frame loop

        private void Update()
        {
            if (m_over) return;

            Action owedToTheWave = null;
            try
            {
                owedToTheWave = Step();
            }
            catch (Exception e)
            {
                // A sweep never takes the game with it: stop, say so.
                WeaponsOfMassDestructionPlugin.Log.LogError("[Blast] the sweep failed and was stopped: " + e);
                // A non-null reason means Leave is skipped and the line is marked STOPPED.
                Finish("an error in its update");
                return;
            }

            if (owedToTheWave != null)
            {
                // Set before the call, so a call that throws still counts as made.
                m_craterCalled = true;
                try { owedToTheWave(); }
                catch (Exception e)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogError(
                        "[Blast] the call that follows the emptied fireball (the crater) failed: " + e);
                }
            }
        }

        private void OnDestroy()
        {
            // After Finish, m_over is already set, so no second line is written. Remove does
            // nothing if the entry is gone.
            if (!m_over)
            {
                // The world went away under it: say so.
                m_over = true;
                // Can come before the scan ended, and Report then takes its early branch.
                Report("removed before it finished (world closed or object destroyed)");
            }
            s_live.Remove(this);
        }

        private Action Step()
        {
            ZNet net = ZNet.instance;
            if (net == null || ZNetScene.instance == null || ZDOMan.instance == null
                || ZRoutedRpc.instance == null)
            {
                Finish("the world closed");
                return null;
            }
            if (Player.m_localPlayer == null)
            {
                Finish("the local player is gone");
                return null;
            }
            // While paused, m_awake does not grow, so a pause never counts toward GiveUpAfter.
            // Outside a pause it counts real time, whatever the time scale.
            if (Time.timeScale <= 0f || Game.IsPaused()) return null;

            m_awake += Time.unscaledDeltaTime;
            // 180 s of unpaused real time since the first update, scanning included.
            if (m_awake > GiveUpAfter)
            {
                Finish(FormattableString.Invariant(
                    $"it was still running after {GiveUpAfter:0} s"));
                return null;
            }

            // What this frame may give the scan and the sweep between them (BlastRules), less what
            // FrameLedger says has already been spent of it this frame.
            float frameMs = BlastRules.FrameBudgetMs(Time.unscaledDeltaTime, m_settings.BudgetMs);

            // Only once the scan is done. Scan frames never sit out. m_satOut tells BlastRules how
            // many frames in a row have been skipped and is reset as soon as one is worked.
            if (m_progress != null && BlastRules.SitsOut(frameMs, FrameLedger.Spent, m_satOut))
            {
                // Another sweep or the crater has spent this frame: sit it out. GiveUpAfter still
                // bounds the whole blast.
                m_satOut++;
                m_framesSatOut++;
                return null;
            }
            m_satOut = 0;

            float workMs = FrameLedger.Rest(frameMs);

            if (m_progress == null)
            {
                // The scan, one frame's worth at a time, before any target is handled.
                m_scanFrames++;
                m_watch.Restart();
                bool done;
                try
                {
                    // The scan's time is charged to FrameLedger in the finally block, so other
                    // sweeps see it even when Advance throws.
                    done = m_job.Advance(workMs);
                }
                finally
                {
                    m_watch.Stop();
                    double scanned = m_watch.Elapsed.TotalMilliseconds;
                    m_scanMs += scanned;
                    FrameLedger.Add((float)scanned);
                }
                if (done) Begin();
                return null;
            }

            m_frames++;
            // The wave's age is network seconds since impact, so each frame's targets depend on
            // elapsed time, not on the frame count.
            m_progress.BeginFrame((float)(NetSeconds(net) - m_impact));
            m_seconds = m_progress.Seconds;

            var targets = m_scan.Targets;
            bool reachedInner = false;

            m_watch.Restart();

            m_recipes.SetCamera(FxLocal.TryGetListener(out Vector3 ear), ear);

            Recipes.BeginQuiet();
            try
            {
                // The targets the wave has reached first, then the logs they let fall this frame, then
                // (when due) a pass over everything else the blast made.
                int felledBefore = m_felled;
                // Counted before any target is handled, so anything registered while trees fall
                // this frame lies at or after this index for NewLogsNow.
                int movingBefore = ZSyncTransform.Instances.Count;

                while (m_progress.Take(m_watch.Elapsed.TotalMilliseconds, workMs))
                {
                    BlastTarget t = targets[m_progress.Current];
                    Handle(ref t);
                }

                // Asked after this frame's targets are handled, so the crater call follows the
                // last vaporised target.
                reachedInner = m_progress.FireballJustEmptied();

                if (m_felled > felledBefore)
                {
                    try { NewLogsNow(movingBefore, m_felled - felledBefore); }
                    catch (Exception e)
                    {
                        // Only looked for in frames where a tree fell.
                        Failed("the look for the logs of this frame", BlastKind.Log, 0f, e);
                    }
                }

                if (m_progress.PassDue())
                {
                    try { FollowUp(); }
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

            double work = m_watch.Elapsed.TotalMilliseconds;
            m_workMs += work;
            if (work > m_worstMs) m_worstMs = work;
            FrameLedger.Add((float)work);

            // The crater call is handed back, not made here. Update makes it after the timing has
            // stopped and FrameLedger has been charged, and outside BeginQuiet/EndQuiet.
            Action owed = reachedInner ? m_innerCleared : null;
            if (m_progress.EndFrame())
            {
                // Set before Finish so the line it writes already says the crater call was made.
                // Destroy only takes effect later, so Update still makes the call after Finish.
                if (owed != null) m_craterCalled = true;
                Finish(null);
            }
            return owed;
        }

        // ------------------------------------------------------------------ the scan

        // The finished scan becomes the sweep's working state: the recipes that handle each target and
        // the progress that hands them out in the order the wave reaches them.
        private void Begin()
        {
            BlastScanResult r = m_job.Result;
            m_scan = r;
            m_job = null;

            m_recipes = new Recipes(m_plan.Center, m_plan.Radius, m_settings)
            {
                // Logs are calmed when something protected stands within reach, or when they are not
                // to keep their landing damage.
                CalmLogs = r.SparesBuilt || !LogsKeepLandingDamage,
            };

            // Arrival times keep the order of the targets, so an index that SweepProgress hands
            // out indexes Targets directly.
            float[] arrivals = new float[r.Targets.Count];
            for (int i = 0; i < arrivals.Length; i++) arrivals[i] = r.Targets[i].Arrival;
            m_progress = new SweepProgress(arrivals,
                r.CountIn(BlastBand.Vaporise),
                ShockFront.Arrival(m_plan.Radius, m_plan.Radius, m_plan.ShockSpeed));
        }

        // ------------------------------------------------------------------ the sweep

        private void Handle(ref BlastTarget target)
        {
            try
            {
                ZNetView view = target.View;
                // A view that now belongs to a different object counts as gone, just like a
                // destroyed one.
                if (!view || !view.IsValid() || view.GetZDO().m_uid != target.Uid)
                {
                    m_gone++; // it left the world between the scan and this frame's turn
                    return;
                }
                BlastDecision d = m_recipes.Decide(ref target);
                float now = m_seconds;
                switch (m_recipes.Apply(ref target, ref d, now))
                {
                case BlastOutcome.Vaporised:
                    m_vaporised++;
                    if (d.Burnt) m_burnt++;
                    // Scenery is also counted among the vaporised.
                    if (target.Info != null && target.Info.Kind == BlastKind.Scenery) m_scenery++;
                    break;
                case BlastOutcome.Felled:      m_felled++;     break;
                case BlastOutcome.Broken:      m_broken++;     break;
                case BlastOutcome.Weakened:    m_weakened++;   break;
                case BlastOutcome.LeftStanding:m_left++;       break;
                case BlastOutcome.Hit:         m_hit++;        break;
                case BlastOutcome.Pushed:      m_pushed++;     break;
                case BlastOutcome.Thrown:      m_thrown++;     break;
                case BlastOutcome.InUse:       m_inUse++;      break;
                case BlastOutcome.NotOurs:     m_notOurs++;    break;
                default:                        m_untouched++;  break;
                }
            }
            catch (Exception e)
            {
                Failed(target.Info != null ? target.Info.Name : "?",
                       target.Info != null ? target.Info.Kind : BlastKind.None,
                       target.Distance, e);
            }
        }

        private void Failed(string name, BlastKind kind, float distance, Exception e)
        {
            m_errors++;
            // Only the first failure is written in full. The rest are counted and show as the
            // error total.
            if (m_errors == 1)
                WeaponsOfMassDestructionPlugin.Log.LogError(FormattableString.Invariant(
                    $"[Blast] the sweep could not handle {name} ({kind}, {distance:0.0} m from ground zero) and goes on with the rest. The first failure in full: {e}"));
        }

        // ------------------------------------------------------------------ what the blast then made

        // Logs, bodies and items that turned up within reach and were not in the scan.
        private void FollowUp()
        {
            m_new.Clear();
            Vector3 center = m_scan.Center;
            float reach = m_pushRadius + NewThingMargin;
            try
            {
                BlastScan.Snapshot(s_snapshot);
                var seen = m_scan.Seen;
                // The stored position can differ from where the object stands now, so the first
                // cut is wider by StoredSlack. The exact reach is then checked against the
                // transform in the second loop. With a push radius P it keeps P + 26 m here and
                // then P + 10 m.
                float storedSqr = (reach + StoredSlack) * (reach + StoredSlack);
                for (int i = 0; i < s_snapshot.Count; i++)
                {
                    ZDO zdo = s_snapshot[i].Key;
                    ZNetView view = s_snapshot[i].Value;
                    // Plain reference checks only. A destroyed view gets through here and is
                    // caught by the !view test in the second loop.
                    if ((object)zdo == null || (object)view == null) continue;

                    Vector3 pos = zdo.GetPosition();
                    if (pos.y > BlastScan.InteriorHeight || Protection.FlatSqr(pos, center) > storedSqr) continue;
                    // Marks everything that passes the position cut as seen, whatever its kind.
                    // Something that is not a log, body or item is therefore never looked at
                    // again, and nothing is handled twice by this pass and NewLogsNow.
                    if (!seen.Add(zdo.m_uid)) continue;

                    int prefab = zdo.GetPrefab();
                    if (prefab == 0) continue;

                    BlastKind kind = BlastScan.Info(prefab, view).Kind;
                    if (kind != BlastKind.Log && kind != BlastKind.Ragdoll && kind != BlastKind.Item) continue;

                    m_new.Add(new NewThing { View = view, Uid = zdo.m_uid, Kind = kind });
                }
            }
            finally
            {
                // All sweeps share this list, so it is emptied even when the loop throws, and no
                // entry lives on into another pass.
                s_snapshot.Clear();
            }

            for (int i = 0; i < m_new.Count; i++)
            {
                NewThing thing = m_new[i];
                try
                {
                    ZNetView view = thing.View;
                    if (!view || !view.IsValid()) continue;

                    Vector3 pos = view.transform.position;
                    float flat = Protection.Flat(pos, center);
                    // Vertically, only things within three radii of the centre height count. With
                    // R = 40, that is 120 m above or below.
                    if (flat > reach || pos.y > BlastScan.InteriorHeight || Mathf.Abs(pos.y - center.y) > 3f * m_plan.Radius)
                        continue;

                    switch (thing.Kind)
                    {
                    case BlastKind.Log:
                        NewLog(view);
                        break;
                    case BlastKind.Ragdoll:
                        if (m_recipes.Lift(view, flat)) m_newBodies++;
                        break;
                    default:
                        // Only items check for shelter here. Logs and bodies are handled inside
                        // sacred discs and wards too.
                        if (!Sheltered(pos))
                        {
                            ItemDrop item = view.GetComponent<ItemDrop>();
                            // Pieces are never thrown, even as item drops.
                            if (item != null && !item.IsPiece()
                                && m_recipes.Throw(view, BlastKind.Item, thing.Uid, flat))
                                m_newItems++;
                        }
                        break;
                    }
                }
                catch (Exception e)
                {
                    Failed("something the blast made", thing.Kind, 0f, e);
                }
            }
            m_new.Clear();
        }

        // The logs the trees felled this frame dropped: the newest movers, read from the end.
        private void NewLogsNow(int movingBefore, int felledNow)
        {
            var movers = ZSyncTransform.Instances;
            Vector3 center = m_scan.Center;
            float reach = m_pushRadius + NewThingMargin;
            // Reads back from the end only as far as the movers that existed before this frame,
            // less a slack, less four per tree felled. With 200 before, 210 now and 3 felled, it
            // looks at indices 209 down to 172. Min covers a list that shrank and Max keeps the
            // index at or above 0.
            int first = Math.Max(0, Math.Min(movingBefore, movers.Count) - NewestSlack
                - LogsATree * Math.Max(0, felledNow));
            for (int i = movers.Count - 1; i >= first; i--)
            {
                try
                {
                    ZSyncTransform sync = movers[i] as ZSyncTransform;
                    ZNetView view = (object)sync != null ? sync.GetComponent<ZNetView>() : null;
                    if (view == null || !view.IsValid()) continue;

                    ZDO zdo = view.GetZDO();
                    int prefab = zdo.GetPrefab();
                    if (prefab == 0 || BlastScan.Info(prefab, view).Kind != BlastKind.Log
                        || !m_scan.Seen.Add(zdo.m_uid)) continue;

                    // Reach is checked against where the log stands now, not where its data says.
                    if (Protection.Flat(view.transform.position, center) <= reach)
                        NewLog(view);
                }
                catch (Exception e)
                {
                    Failed("a new log", BlastKind.Log, 0f, e);
                }
            }
        }

        private void NewLog(ZNetView view)
        {
            ImpactEffect impact = view.GetComponent<ImpactEffect>();
            if (impact != null)
            {
                // Tested before the count goes up, so logs 0, 5, 10 … keep their hit effect and
                // the rest are silenced.
                if (m_newLogs % LogEffectEvery != 0)
                    impact.m_hitEffect = Recipes.NoEffects;
                m_recipes.Calm(impact);
            }
            m_newLogs++;
            OwnershipKeeper.Keep(view, 12f);
        }

        private bool Sheltered(Vector3 position)
        {
            return Protection.InsideDisc(m_scan.Sacred, position)
                || Protection.InsideWard(m_scan.Wards, position);
        }

        // ------------------------------------------------------------------ the end

        private void Finish(string stopped)
        {
            if (m_over) return;
            m_over = true;
            s_live.Remove(this);

            // Only a sweep that reached its end leaves anything behind. A stopped one reports
            // without it.
            if (stopped == null && m_recipes != null)
            {
                try { m_leftBehind = m_recipes.Leave(); }
                catch (Exception e)
                {
                    m_leftBehind = "left behind: nothing (it failed: " + e.GetType().Name + ": " + e.Message + ")";
                }
            }

            Report(stopped);
            UnityEngine.Object.Destroy(gameObject);
        }

        private void Report(string stopped)
        {
            try
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                BlastScanResult r = m_scan;

                // Without a finished scan there is only the scan job to report on, and without
                // that nothing is written.
                if (r == null || m_progress == null)
                {
                    BlastScanJob job = m_job;
                    if (job == null) return;

                    string early = string.Format(inv,
                        "[Blast] sweep at ({0:0.0},{1:0.0},{2:0.0}) R={3:0.#} c={4:0.#} id={5:X}: STOPPED before it touched anything, while it was still scanning ({6}; {7:0.0} ms of scanning in {8} frames, {9:0.0} ms of it ahead): {10}",
                        m_plan.Center.x, m_plan.Center.y, m_plan.Center.z, m_plan.Radius, m_plan.ShockSpeed, m_plan.Id,
                        job.Progress, job.Result.Milliseconds, m_scanFrames, job.Result.AheadMs,
                        stopped ?? "it ended");
                    LastReport = early;
                    WeaponsOfMassDestructionPlugin.Log.LogWarning(early);
                    return;
                }

                StringBuilder sb = new StringBuilder(1100);
                sb.AppendFormat(inv,
                    "[Blast] sweep at ({0:0.0},{1:0.0},{2:0.0}) R={3:0.#} c={4:0.#} id={5:X}: scanned {6} in {7:0.0} ms ({8}); ",
                    m_plan.Center.x, m_plan.Center.y, m_plan.Center.z, m_plan.Radius, m_plan.ShockSpeed, m_plan.Id,
                    r.Scanned, r.Milliseconds, r.FromTable ? "table" : "no table: every network view asked");
                sb.AppendFormat(inv,
                    "targets {0} (trees {1}, logs {2}, small {3}, rocks {4}, pickables {5}, pieces {6}, creatures {7}, items {8}, bodies {9}) in fireball/damage/push {10}/{11}/{12}; ",
                    r.Targets.Count, r.CountOf(BlastKind.Tree), r.CountOf(BlastKind.Log), r.CountOf(BlastKind.Small),
                    r.CountOf(BlastKind.Rock), r.CountOf(BlastKind.Pickable), r.CountOf(BlastKind.Piece),
                    r.CountOf(BlastKind.Creature), r.CountOf(BlastKind.Item), r.CountOf(BlastKind.Ragdoll),
                    r.CountIn(BlastBand.Vaporise), r.CountIn(BlastBand.Damage), r.CountIn(BlastBand.Push));
                sb.AppendFormat(inv,
                    "vaporised {0}, felled {1}, broken {2}, weakened {3}, rocks left {4}, creatures hit {5}, pushed {6}, thrown {7}, untouched {8}, gone before their turn {9}, not ours {10}, not reached {11}, errors {12}; ",
                    m_vaporised, m_felled, m_broken, m_weakened, m_left, m_hit, m_pushed, m_thrown, m_untouched,
                    m_gone, m_notOurs, r.Targets.Count - m_progress.Handled, m_errors);
                sb.AppendFormat(inv,
                    "spared {0} (ward {1}, player-built {2}, world-built {3}, protected {4}, tamed {5}, wards/portals/beds {6}, in use {7}, never {8}); ",
                    r.SparedTotal + m_inUse, r.Spared[3], r.Spared[1], r.Spared[2], r.Spared[4], r.Spared[5],
                    r.Spared[6], m_inUse, r.Spared[8]);
                sb.AppendFormat(inv,
                    "un-owned {0}, claimed {1}, beyond the active area {2}; effects kept {3}, drops kept {4}; made by the blast: logs {5}{6}, bodies lifted {7}, items thrown {8}, in {9} passes; keeper holds {10}; ",
                    r.NoOwner, m_recipes != null ? m_recipes.Claimed : 0, r.BeyondActiveArea,
                    m_recipes != null ? m_recipes.EffectsKept : 0, m_recipes != null ? m_recipes.DropsKept : 0,
                    m_newLogs,
                    m_recipes != null && m_recipes.CalmLogs
                        ? " (landing damage off" + (r.SparesBuilt ? ": something protected stands within reach)" : ")")
                        : "",
                    m_newBodies, m_newItems, m_progress.PassesRun, OwnershipKeeper.Holding);
                sb.AppendFormat(inv,
                    "{0:0.00} s in {1} frames, work {2:0.0} ms, worst frame {3:0.0} ms, worst lag {4:0.00} s, crater call {5}",
                    m_seconds, m_frames, m_workMs, m_worstMs, m_progress.WorstLag,
                    m_craterCalled ? "made"
                        : m_innerCleared == null ? "not asked for"
                        : m_progress.InnerDone ? "NOT made (the sweep stopped in that frame)"
                        : "NOT made");
                sb.AppendFormat(inv,
                    "; FallenTrees {0}: of {1} trees that would fall {2} burnt away; scan {3:0.0} ms ahead in {4} call(s){5}, {6:0.0} ms in the sweep's first {7} frame(s), {8} object(s) read that appeared since; sat out {9} frame(s) for the crater's work or another sweep's",
                    r.FallenTreeBudget, r.TreesThatWouldFall, m_burnt, r.AheadMs, r.AheadCalls,
                    m_scanAhead ? "" : " (none was made for this blast)",
                    m_scanMs, m_scanFrames, r.ReadLate, m_framesSatOut);

                if (m_leftBehind != null)
                    sb.Append("; ").Append(m_leftBehind);

                int scenery = r.CountOf(BlastKind.Scenery);
                if (scenery > 0)
                    sb.AppendFormat(inv, "; the world's scenery that nothing else breaks: {0} found, {1} taken out",
                        scenery, m_scenery);

                if (stopped != null)
                    sb.AppendFormat(inv, "; STOPPED with the wave at r={0:0.0} m: {1}",
                        ShockFront.Radius(m_seconds, m_plan.Radius, m_plan.ShockSpeed), stopped);

                string line = sb.ToString();
                // Kept even when logging is quiet, for the console and the GUI.
                LastReport = line;
                // A warning when the sweep was stopped or anything failed. Otherwise an info line.
                if (stopped != null || m_errors > 0)
                    WeaponsOfMassDestructionPlugin.Log.LogWarning(line);
                else
                    WeaponsOfMassDestructionPlugin.Log.LogInfo(line);
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogError("[Blast] the sweep's line could not be written: " + e);
            }
        }

        // The network time, plus how far this frame is past the last fixed step (at most one step).
        private static double NetSeconds(ZNet net)
        {
            // Adds how far this frame is past the last fixed step, clamped to 0 … fixedDeltaTime.
            // The negated test also turns NaN into 0. With a 0.02 s step, 10.035 against 10.020
            // adds 0.015 s, and 10.050 against 10.020 adds only 0.02 s.
            double ahead = Time.timeAsDouble - Time.fixedTimeAsDouble;
            double step = Time.fixedDeltaTime;
            if (!(ahead > 0d)) ahead = 0d;
            else if (ahead > step) ahead = step;
            return net.GetTimeSeconds() + ahead;
        }
    }
}
