/*
 * Writes a list of terrain edits as one all-or-nothing step machine. Every edit is verified, then
 * opened one per Step, then snapshotted and prepared one per Step, and finally all edits are
 * checked for readiness, written and saved in a single Step. Any failure records the stage, zone
 * name and reason in the result and ends the run. A write or save failure restores every edit from
 * its snapshot, and a save failure also saves the restored edits again. TerrainCommit.Run drives
 * Step to the end.
 */
using System;
using System.Collections.Generic;

namespace WeaponsOfMassDestruction
{
    public sealed class TerrainCommitRun
    {
        /// <summary>
        /// Phases run in this order. Over is terminal and is reached both on success and on any
        /// failure.
        /// </summary>
        private const int Checking = 0;
        private const int Opening = 1;
        private const int Preparing = 2;
        private const int Committing = 3;
        private const int Over = 4;

        private readonly IList<ITerrainEdit> m_edits;
        private CommitResult m_result;
        private int m_phase;
        /// <summary>
        /// Index of the next edit to open or prepare. It is reset to 0 on each phase change.
        /// </summary>
        private int m_next;

        public TerrainCommitRun(IList<ITerrainEdit> edits)
        {
            m_edits = edits;
            string problem = null;
            // A null or empty list, or any null entry, fails at once in the check stage, so Step
            // never runs a phase.
            if (edits == null || edits.Count == 0)
            {
                problem = "there is nothing to write";
            }
            else
            {
                for (int i = 0; i < edits.Count; i++)
                {
                    if (edits[i] == null)
                    {
                        problem = "a zone is missing from the list";
                        break;
                    }
                }
            }

            if (problem != null)
            {
                m_result.Stage = "check";
                m_result.Failure = problem;
                m_phase = Over;
            }
        }

        public bool Finished
        {
            get { return m_phase == Over; }
        }

        public CommitResult Result
        {
            get { return m_result; }
        }

        /// <summary>
        /// Counts the Step calls that did work. Calls made after the run is over are not counted.
        /// </summary>
        public int Steps { get; private set; }

        public string Doing
        {
            get
            {
                switch (m_phase)
                {
                    case Checking:
                        return "check";
                    case Opening:
                        return "open";
                    case Preparing:
                        return "prepare";
                    case Committing:
                        return "commit";
                    default:
                        return "over";
                }
            }
        }

        /// <summary>
        /// Returns true once the run has ended, whether it succeeded or failed. Checking and
        /// Committing finish in one call each, while Opening and Preparing take one call per edit.
        /// </summary>
        public bool Step()
        {
            if (m_phase == Over)
            {
                return true;
            }

            Steps++;
            switch (m_phase)
            {
                case Checking:
                    CheckAll();
                    break;
                case Opening:
                    OpenNext();
                    break;
                case Preparing:
                    PrepareNext();
                    break;
                default:
                    Commit();
                    break;
            }
            return m_phase == Over;
        }

        private void CheckAll()
        {
            for (int i = 0; i < m_edits.Count; i++)
            {
                bool ok;
                string why;
                // An exception from an edit becomes a failure reason made of the exception's type
                // and message, the same way in every stage.
                try
                {
                    ok = m_edits[i].Verify(out why);
                }
                catch (Exception error)
                {
                    ok = false;
                    why = Describe(error);
                }

                if (!ok)
                {
                    Fail("check", m_edits[i], why);
                    return;
                }
            }
            m_phase = Opening;
            m_next = 0;
        }

        private void OpenNext()
        {
            ITerrainEdit edit = m_edits[m_next];
            bool ok;
            string why;
            try
            {
                ok = edit.Open(out why);
            }
            catch (Exception error)
            {
                ok = false;
                why = Describe(error);
            }

            if (!ok)
            {
                Fail("open", edit, why);
                return;
            }

            m_next++;
            if (m_next >= m_edits.Count)
            {
                m_phase = Preparing;
                m_next = 0;
            }
        }

        private void PrepareNext()
        {
            ITerrainEdit edit = m_edits[m_next];
            try
            {
                // The snapshot is taken before Prepare so that RestoreAll can later put the edit
                // back. A throw here fails in the snapshot stage.
                edit.Remember();
            }
            catch (Exception error)
            {
                Fail("snapshot", edit, Describe(error));
                return;
            }

            bool ok;
            string why;
            try
            {
                ok = edit.Prepare(out why);
            }
            catch (Exception error)
            {
                ok = false;
                why = Describe(error);
            }

            if (!ok)
            {
                Fail("prepare", edit, why);
                return;
            }

            m_next++;
            if (m_next >= m_edits.Count)
            {
                m_phase = Committing;
                m_next = 0;
            }
        }

        private void Commit()
        {
            int count = m_edits.Count;

            // Every edit must report ready before any is written, so a not-ready edit fails before
            // this step changes anything.
            for (int i = 0; i < count; i++)
            {
                bool ready;
                string why;
                try
                {
                    ready = m_edits[i].Ready(out why);
                }
                catch (Exception error)
                {
                    ready = false;
                    why = Describe(error);
                }

                if (!ready)
                {
                    Fail("ready", m_edits[i], why);
                    return;
                }
            }

            // A write that throws restores every edit from its snapshot, including edits not yet
            // written.
            for (int i = 0; i < count; i++)
            {
                try
                {
                    m_edits[i].Write();
                }
                catch (Exception error)
                {
                    Fail("write", m_edits[i], Describe(error));
                    RestoreAll();
                    return;
                }
            }

            for (int i = 0; i < count; i++)
            {
                bool saved;
                string why;
                try
                {
                    saved = m_edits[i].Save(out why);
                }
                catch (Exception error)
                {
                    saved = false;
                    why = Describe(error);
                }

                // Counts successful saves. The count ends nonzero only if every save succeeds.
                if (saved)
                {
                    m_result.Saved++;
                    continue;
                }

                // On a save failure the in-memory copies are restored, and edits 0 through i are
                // saved again so the restored state is stored. Every earlier save succeeded, so
                // savedBefore equals i, and only a failed resave of an already-saved edit counts
                // as a rollback failure. For example, a failure at i = 2 resaves edits 0, 1 and 2,
                // but only failures on 0 or 1 are counted.
                int savedBefore = m_result.Saved;
                Fail("save", m_edits[i], why);
                m_result.Saved = 0;
                RestoreAll();
                for (int back = 0; back <= i; back++)
                {
                    bool resaved;
                    string note;
                    try
                    {
                        resaved = m_edits[back].Save(out note);
                    }
                    catch (Exception error)
                    {
                        resaved = false;
                        note = Describe(error);
                    }

                    if (!resaved && back < savedBefore)
                    {
                        m_result.RollbackFailures++;
                        m_result.RollbackNote = Join(m_result.RollbackNote, m_edits[back].Name + " could not be saved back (" + note + ")");
                    }
                }
                return;
            }

            m_result.Done = true;
            m_phase = Over;
        }

        /// <summary>
        /// Tries every edit even after one throws, adding each failure to RollbackFailures and to
        /// the joined RollbackNote.
        /// </summary>
        private void RestoreAll()
        {
            for (int i = 0; i < m_edits.Count; i++)
            {
                try
                {
                    m_edits[i].Restore();
                }
                catch (Exception error)
                {
                    m_result.RollbackFailures++;
                    m_result.RollbackNote = Join(m_result.RollbackNote, m_edits[i].Name + " could not be put back in memory (" + Describe(error) + ")");
                }
            }
        }

        /// <summary>
        /// Marks the run failed and over, naming the edit. A null or empty reason is replaced with
        /// a fixed text.
        /// </summary>
        private void Fail(string stage, ITerrainEdit edit, string why)
        {
            m_result.Done = false;
            m_result.Stage = stage;
            m_result.Zone = edit.Name;
            m_result.Failure = string.IsNullOrEmpty(why) ? "no reason given" : why;
            m_phase = Over;
        }

        private static string Describe(Exception error)
        {
            return error.GetType().Name + ": " + error.Message;
        }

        /// <summary>
        /// Joins notes with "; ", leaving out the separator while nothing has been collected yet.
        /// </summary>
        private static string Join(string first, string second)
        {
            if (string.IsNullOrEmpty(first))
            {
                return second;
            }
            return first + "; " + second;
        }
    }

    public static class TerrainCommit
    {
        /// <summary>
        /// Runs the whole commit in one call and returns the final result.
        /// </summary>
        public static CommitResult Run(IList<ITerrainEdit> edits)
        {
            var run = new TerrainCommitRun(edits);
            while (!run.Step())
            {
            }
            return run.Result;
        }
    }
}
