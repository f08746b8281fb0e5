using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Terrain jobs spread over frames: a job's single write runs under the
    /// frame's time budget, then one zone is rebuilt a frame, and at the end
    /// the grass is reset and sleeping bodies near the job are woken. The
    /// rebuild at once (<see cref="RunNow"/>) rebuilds every zone and waits
    /// none.
    ///
    /// The driver lives on its own hidden GameObject, so a prefab with
    /// another mod's components attached cannot poison it.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    internal sealed class CraterRebuilds : MonoBehaviour
    {
        // The most write steps a frame may take, besides the time budget.
        internal static int MostStepsAFrame = int.MaxValue;

        /// <summary>
        /// One driver for the session; it survives scene loads, and a destroyed driver compares
        /// equal to null, so the next Add makes a new one.
        /// </summary>
        private static CraterRebuilds s_driver;

        private readonly List<Job> jobs = new List<Job>();

        /// <summary>
        /// Jobs still waiting for their write to be done. A job whose write is
        /// done (<see cref="Job.Committed"/>) no longer counts.
        /// </summary>
        public static bool Writing
        {
            get
            {
                // Copied to a local so the null test and the loop see the same driver.
                CraterRebuilds driver = s_driver;
                if (driver == null)
                {
                    return false;
                }

                for (int k = 0; k < driver.jobs.Count; k++)
                {
                    if (!driver.jobs[k].Committed)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// Jobs on file at all, a write or a rebuild's zones yet to come.
        public static bool Busy
        {
            get
            {
                CraterRebuilds driver = s_driver;
                return driver != null && driver.jobs.Count > 0;
            }
        }

        /// <summary>
        /// How many queued jobs have left the queue, done or dropped, since the game started.
        /// </summary>
        public static int Ended { get; private set; }

        /// <summary>
        /// Whether a job is still in the queue, its write or some of its zones yet to come.
        /// </summary>
        public static bool Holds(Job job)
        {
            CraterRebuilds driver = s_driver;
            return driver != null && driver.jobs.Contains(job);
        }

        /// <summary>
        /// Queues a job, first commit first. False when the driver cannot be
        /// set up: the caller says so and does the work now, its own way.
        /// </summary>
        public static bool Add(Job job)
        {
            try
            {
                if (s_driver == null)
                {
                    // Hidden and never saved, so the driver stays out of the scene hierarchy and
                    // out of saved scenes.
                    GameObject home = new GameObject("WMD_CraterRebuilds");
                    home.hideFlags = HideFlags.HideAndDontSave;
                    DontDestroyOnLoad(home);
                    s_driver = home.AddComponent<CraterRebuilds>();
                }

                s_driver.jobs.Add(job);
                // Update may have switched the component off when the queue ran empty, so each Add
                // switches it on again.
                s_driver.enabled = true;
                return true;
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log?.LogWarning(
                    "[Blast] " + job.Title + ": the work cannot be spread over frames (" + e.GetType().Name + ": " + e.Message + "), doing all of it now");
                return false;
            }
        }

        /// <summary>
        /// Finishes a job at once, every zone, in the caller's own frame.
        /// </summary>
        public static void RunNow(Job job)
        {
            // Each RebuildNext call handles at most one loaded map and skips unloaded ones, so the
            // loop runs until the cursor reaches the end.
            while (job.Next < job.Maps.Length)
            {
                RebuildNext(job);
            }

            Finish(job, null);
        }

        private void Update()
        {
            if (jobs.Count == 0)
            {
                // An empty queue switches the component off, so Update costs nothing until the
                // next Add.
                enabled = false;
                return;
            }

            // Only the head of the queue is worked on, so jobs finish strictly in the order they
            // were added.
            Job job = jobs[0];
            try
            {
                // A job belongs to the scene it was made in; after a world change its maps and
                // records are no longer in use.
                if (ZNetScene.instance == null || ZNetScene.instance != job.Scene || ZoneSystem.instance == null)
                {
                    // The world closed before every turn came: the job is
                    // dropped.
                    jobs.RemoveAt(0);
                    Ended++;
                    Finish(job, "the world closed");
                    return;
                }

                if (!job.Committed)
                {
                    Write(job);
                    // The write takes up the whole turn, so no zone is rebuilt in the frame where
                    // a write step ran.
                    return;
                }

                // Frame holds the last frame that must pass before the next rebuild, so the first
                // zone waits for a later frame.
                if (Time.frameCount <= job.Frame)
                {
                    // The next zone waits until a later frame.
                    return;
                }

                RebuildNext(job);
                if (job.Next >= job.Maps.Length)
                {
                    jobs.RemoveAt(0);
                    Ended++;
                    Finish(job, null);
                }
            }
            catch (Exception e)
            {
                // Remove rather than RemoveAt(0), because Write may already have removed the job
                // before the exception.
                if (jobs.Remove(job))
                {
                    Ended++;
                }

                WeaponsOfMassDestructionPlugin.Log?.LogError(
                    "[Blast] " + job.Title + ": " + (job.Committed
                        ? "rebuilding stopped after " + job.Rebuilt + " of " + (job.Maps?.Length ?? 0) + " zone(s): "
                        : "the write was dropped before any record was changed: ") + e);
            }
        }

        /// <summary>
        /// Pushes the job's single terrain write (<see cref="TerrainCommitRun"/>)
        /// along: steps before the commit stage run until the frame's time
        /// budget is spent or the commit stage is reached; the commit stage
        /// takes one step a frame. The time spent is counted in the frame's
        /// ledger and in the job.
        /// </summary>
        private void Write(Job job)
        {
            long t = System.Diagnostics.Stopwatch.GetTimestamp();
            TerrainCommitRun run = job.Commit;
            // Whether this turn is a commit is read before any step runs, so the time is booked to
            // CommitMs or WriteMs by where the turn began.
            bool commit = run.Doing == "commit";
            if (!commit)
            {
                float budget = FrameLedger.RestOfBudget();
                int taken = 0;
                // Do-while: at least one step runs even when the budget is already spent, so the
                // write always moves forward.
                do
                {
                    run.Step();
                    taken++;
                    // The loop stops on reaching the commit stage, so the commit starts in a frame
                    // of its own.
                    if (run.Finished || run.Doing == "commit" || taken >= MostStepsAFrame)
                    {
                        break;
                    }
                } while (Crater.Milliseconds(t) < budget);
            }
            else
            {
                run.Step();
            }

            float spent = Crater.Milliseconds(t);
            FrameLedger.Add(spent);
            if (commit)
            {
                // The commit stage is one step a frame and CommitMs is overwritten, so it holds
                // only the last commit step.
                job.CommitMs = spent;
            }
            else
            {
                job.WriteMs += spent;
                job.WriteFrames++;
            }

            if (!run.Finished)
            {
                return;
            }

            job.Committed = true;
            // OnCommitted returns true when it keeps the job queued for zone rebuilds; null or
            // false ends the job with no Finish line.
            if (job.OnCommitted == null || !job.OnCommitted(job))
            {
                // No rebuild to wait for: the job ends here.
                jobs.Remove(job);
                Ended++;
            }
        }

        private static void RebuildNext(Job job)
        {
            while (job.Next < job.Maps.Length)
            {
                // The cursor moves on before Poke, so a zone that throws is counted as failed and
                // is never tried again.
                int index = job.Next++;
                Heightmap map = job.Maps[index];
                if (map == null)
                {
                    // A null map is a zone unloaded before its turn: it is counted and the loop
                    // moves on without using this frame's turn.
                    job.Gone++;
                    continue;
                }

                long t = System.Diagnostics.Stopwatch.GetTimestamp();
                try
                {
                    // Milliseconds keeps -1-like negatives for zones not rebuilt, and Finish reads
                    // that to skip them.
                    map.Poke(0, job.PaintOnly[index]);
                    job.Milliseconds[index] = Crater.Milliseconds(t);
                    job.Rebuilt++;
                }
                catch (Exception e)
                {
                    job.Failed++;
                    if (job.FirstError == null)
                    {
                        job.FirstError = e.GetType().Name + ": " + e.Message;
                    }
                }

                // Failed rebuilds are counted in the ledger too, since their time was spent all
                // the same.
                FrameLedger.Add(Crater.Milliseconds(t));
                return;
            }
        }

        private static void Finish(Job job, string cutShort)
        {
            StringBuilder line;
            // An uncommitted job has changed nothing, so it gets a short line and no grass reset
            // or waking.
            if (!job.Committed || job.Head == null || job.Maps == null)
            {
                // Before its write landed (or the job was never valid):
                // nothing was changed, the line only needs to be in the log.
                string stopped = (job.Pending ?? "[Blast] " + job.Title + " not written: ") + (cutShort ?? "it was dropped") +
                                 " while its zones were being prepared (at the " + (job.Commit != null ? job.Commit.Doing : "start") + "); nothing was changed";
                if (job.Title == "crater")
                {
                    Crater.LastLine = stopped;
                }

                WeaponsOfMassDestructionPlugin.Log?.LogWarning(stopped);
                return;
            }

            // The capacity leaves about 384 characters for the zone list and the wrap-up after the
            // head.
            line = new StringBuilder(job.Head, job.Head.Length + 384);
            try
            {
                float total = 0f;
                float worst = 0f;
                int recut = 0;
                line.Append("; rebuilt ").Append(job.Rebuilt).Append(" of ").Append(job.Maps.Length).Append(" zone(s), one a frame");
                if (job.Rebuilt > 0)
                {
                    line.Append(": ");
                    bool first = true;
                    for (int k = 0; k < job.Maps.Length; k++)
                    {
                        // A negative value marks a zone with no measured rebuild (unloaded or
                        // failed); it is left out of total and worst.
                        if (job.Milliseconds[k] < 0f)
                        {
                            continue;
                        }

                        line.Append(first ? "" : " / ").Append(FxLocal.Num(job.Milliseconds[k], 1)).Append(job.PaintOnly[k] ? " (paint)" : "");
                        first = false;
                        total += job.Milliseconds[k];
                        worst = Mathf.Max(worst, job.Milliseconds[k]);
                        if (!job.PaintOnly[k])
                        {
                            // Only zones whose shape was rebuilt count here; paint-only zones do
                            // not move the ground, so they wake nothing.
                            recut++;
                        }
                    }

                    line.Append(" ms (total ").Append(FxLocal.Num(total, 1)).Append(", worst ").Append(FxLocal.Num(worst, 1)).Append(')');
                }

                if (job.Gone > 0)
                {
                    line.Append(", ").Append(job.Gone).Append(" unloaded before their turn (they show it when they load)");
                }
                if (job.Failed > 0)
                {
                    line.Append(", ").Append(job.Failed).Append(" FAILED (").Append(job.FirstError).Append(')');
                }

                if (cutShort != null)
                {
                    // This world's zones are gone: no grass reset and no
                    // bodies woken.
                    line.Append(", stopped: ").Append(cutShort);
                }
                else
                {
                    if (ClutterSystem.instance != null)
                    {
                        ClutterSystem.instance.ResetGrass(job.Center, job.Reach);
                        line.Append("; grass reset within ").Append(FxLocal.Num(job.Reach, 1)).Append(" m");
                    }

                    // Bodies are woken only when some ground was reshaped, because paint alone
                    // moves nothing under them.
                    if (job.Wake > 0f && recut > 0)
                    {
                        line.Append("; woke ").Append(Wake(job.Center, job.Wake)).Append(" sleeping bodies");
                    }
                }

                if (job.Tail != null)
                {
                    line.Append(job.Tail);
                }
            }
            catch (Exception e)
            {
                // The measured output is worth keeping, the wrap-up is not.
                line.Append("; the wrap-up failed (").Append(e.GetType().Name).Append(": ").Append(e.Message).Append(')');
            }

            string text = line.ToString();
            if (job.Title == "crater")
            {
                Crater.LastLine = text;
            }

            if (job.Failed > 0)
            {
                WeaponsOfMassDestructionPlugin.Log?.LogWarning(text);
            }
            else
            {
                WeaponsOfMassDestructionPlugin.Log?.LogInfo(text);
            }
        }

        private static int Wake(Vector3 center, float radius)
        {
            // The box is 2×radius wide and 400 m tall around the centre, so bodies well above or
            // below the ground are found too.
            Collider[] hit = Physics.OverlapBox(center, new Vector3(radius, 200f, radius), Quaternion.identity, Physics.AllLayers, QueryTriggerInteraction.Ignore);
            int woke = 0;
            for (int k = 0; k < hit.Length; k++)
            {
                Rigidbody body = hit[k] != null ? hit[k].attachedRigidbody : null;
                // Kinematic bodies are skipped, since waking them does not make them fall.
                if (body != null && !body.isKinematic && body.IsSleeping())
                {
                    body.WakeUp();
                    woke++;
                }
            }

            return woke;
        }

        /// <summary>
        /// One job of terrain writing. <b>Commit</b> is the job's single world
        /// write, run to the end before <b>OnCommitted</b> is asked whether
        /// zones are still to be rebuilt; <b>Maps</b> are the zones rebuilt
        /// one a frame afterwards.
        /// </summary>
        internal sealed class Job
        {
            public string Title;
            public string Head;
            public string Pending;
            public string Tail;
            public Vector3 Center;
            public float Reach;
            public float Wake;
            public ZNetScene Scene;
            public TerrainCommitRun Commit;
            public System.Func<Job, bool> OnCommitted;
            public bool Committed;
            public float WriteMs;
            public float CommitMs;
            public int WriteFrames;
            public int Frame;
            public Heightmap[] Maps;
            public bool[] PaintOnly;
            public float[] Milliseconds;
            public int Next;
            public int Rebuilt;
            public int Gone;
            public int Failed;
            public string FirstError;
        }
    }
}
