/*
 * Applies a batch of terrain zone edits as a resumable state machine, so the work can be spread
 * over many calls to Step. The phases run in a fixed order: verify every zone in one step, open
 * one zone per step, snapshot and prepare one zone per step, then in a single step confirm
 * readiness, write and save all zones. The first failure records stage, zone and reason in the
 * result and ends the run. A failed write restores every zone's snapshot; a failed save also saves
 * the restored zones back. TerrainCommit.Run drives the same steps to completion in one call.
 */
using System;
using System.Collections.Generic;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Schreibt eine Menge Zonenbearbeitungen in kleinen Schritten: erst die Vorprüfung aller Zonen,
    /// dann je Schritt das Öffnen bzw. Vorbereiten einer Zone, zuletzt Prüfen, Schreiben und Sichern
    /// aller Zonen am Stück. Scheitert das Schreiben oder Sichern, werden alle Zonen zurückgesetzt.
    /// </summary>
    public sealed class TerrainCommitRun
    {
        /// <summary>
        /// Phase codes for m_phase; the field starts at 0, so a new run begins with Checking.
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
        /// Index of the next zone to open or prepare, reset to 0 whenever those phases change.
        /// </summary>
        private int m_next;

        public TerrainCommitRun(IList<ITerrainEdit> edits)
        {
            m_edits = edits;

            String reason = null;
            // An empty or null list, or any null entry, ends the run right away at stage "check"
            // without calling any zone.
            if (edits == null || edits.Count == 0)
            {
                // Ein Wurf ohne Zonen ist ein Aufbau-Fehler, kein gelungener Wurf ohne Wirkung.
                reason = "there is nothing to write";
            }
            else
            {
                for (int i = 0; i < edits.Count; i++)
                {
                    if (edits[i] == null)
                    {
                        reason = "a zone is missing from the list";
                        break;
                    }
                }
            }

            if (reason != null)
            {
                m_result.Stage = "check";
                m_result.Failure = reason;
                // Done stays false, so the result reads as a failure.
                m_phase = Over;
            }
        }

        /// <summary>Ob Erfolg oder Fehlschlag feststeht.</summary>
        public Boolean Finished
        {
            get { return m_phase == Over; }
        }

        /// <summary>Wie es ausging.</summary>
        public CommitResult Result
        {
            get { return m_result; }
        }

        /// <summary>Wie viele kleine Schritte diese Bearbeitung bisher gemacht hat.</summary>
        public Int32 Steps { get; private set; }

        /// <summary>In welcher Phase diese Bearbeitung gerade steht.</summary>
        public String Doing
        {
            get
            {
                switch (m_phase)
                {
                    case Checking:   return "check";
                    case Opening:    return "open";
                    case Preparing:  return "prepare";
                    case Committing: return "commit";
                    default:         return "over";
                }
            }
        }

        /// <summary>Macht einen kleinen Schritt der Arbeit.</summary>
        /// <returns><c>true</c>, wenn es zu Ende ist &#8212; gelungen oder gescheitert.</returns>
        public Boolean Step()
        {
            if (m_phase == Over)
            {
                return true;
            }

            // Counting happens before the work, so the step that fails is included.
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
                // Only Committing reaches this branch, because Over returned above.
                default:
                    Commit();
                    break;
            }

            return m_phase == Over;
        }

        /// <summary>Die Vorprüfung über alle Zonen.</summary>
        private void CheckAll()
        {
            // Verifies all zones in one step; an exception counts as a failure with its type and
            // message as the reason.
            for (int i = 0; i < m_edits.Count; i++)
            {
                Boolean ok;
                String why;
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

        /// <summary>Öffnet genau eine Zone.</summary>
        private void OpenNext()
        {
            // Opening works on one zone per step, so a batch of n zones needs n steps here.
            ITerrainEdit edit = m_edits[m_next];
            Boolean ok;
            String why;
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

            // After the last zone the run moves on to preparing, starting from the first zone
            // again.
            if (++m_next >= m_edits.Count)
            {
                m_phase = Preparing;
                m_next = 0;
            }
        }

        /// <summary>Merkt sich den Zustand genau einer Zone und bereitet sie vor.</summary>
        private void PrepareNext()
        {
            // The snapshot is taken before Prepare so a later RestoreAll has a state to return to;
            // a throw here fails at stage "snapshot".
            ITerrainEdit edit = m_edits[m_next];
            try
            {
                edit.Remember();
            }
            catch (Exception error)
            {
                Fail("snapshot", edit, Describe(error));
                return;
            }

            Boolean ok;
            String why;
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

            if (++m_next >= m_edits.Count)
            {
                m_phase = Committing;
                m_next = 0;
            }
        }

        /// <summary>
        /// Prüft, schreibt und sichert alle Zonen; scheitert das Schreiben oder Sichern, werden alle
        /// Zonen zurückgesetzt.
        /// </summary>
        private void Commit()
        {
            // The whole commit runs in one step so no zone is left half written between calls.
            int total = m_edits.Count;

            // Letzte Prüfung aller Zonen; noch wird nichts geschrieben.
            for (int i = 0; i < total; i++)
            {
                Boolean ready;
                String why;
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

            // A failed write restores every zone, including those not yet written.
            for (int i = 0; i < total; i++)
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

            for (int i = 0; i < total; i++)
            {
                Boolean saved;
                String why;
                try
                {
                    saved = m_edits[i].Save(out why);
                }
                catch (Exception error)
                {
                    saved = false;
                    why = Describe(error);
                }

                if (saved)
                {
                    m_result.Saved++;
                    continue;
                }

                // Saves run in order and each success adds one, so this is the number of zones
                // already saved, which equals i.
                int cause = m_result.Saved;
                Fail("save", m_edits[i], why);
                // Nothing counts as saved once the batch is rolled back.
                m_result.Saved = 0;

                // Restores every zone in memory, then saves zones 0 through i again so storage
                // gets the old state back.
                RestoreAll();
                for (int j = 0; j <= i; j++)
                {
                    Boolean ok;
                    String detail;
                    try
                    {
                        ok = m_edits[j].Save(out detail);
                    }
                    catch (Exception error)
                    {
                        ok = false;
                        detail = Describe(error);
                    }

                    // Only zones whose new state had reached storage count as rollback failures;
                    // the zone whose save just failed is left out.
                    if (!ok && j < cause)
                    {
                        m_result.RollbackFailures++;
                        m_result.RollbackNote = Join(m_result.RollbackNote,
                            m_edits[j].Name + " could not be saved back (" + detail + ")");
                    }
                }

                return;
            }

            // Done is set only here, after every zone saved.
            m_result.Done = true;
            m_phase = Over;
        }

        /// <summary>
        /// Setzt alle Zonen auf ihren gemerkten Zustand zurück; Fehler dabei werden im Ergebnis vermerkt.
        /// </summary>
        private void RestoreAll()
        {
            // Keeps going after a failed restore so every other zone is still put back.
            for (int i = 0; i < m_edits.Count; i++)
            {
                try
                {
                    m_edits[i].Restore();
                }
                catch (Exception error)
                {
                    m_result.RollbackFailures++;
                    m_result.RollbackNote = Join(m_result.RollbackNote,
                        m_edits[i].Name + " could not be put back in memory ("
                        + Describe(error) + ")");
                }
            }
        }

        /// <summary>
        /// Records the first failure and ends the run; rolling back is left to the caller.
        /// </summary>
        private void Fail(String stage, ITerrainEdit edit, String why)
        {
            m_result.Done = false;
            m_result.Stage = stage;
            m_result.Zone = edit.Name;
            // A null or empty reason becomes "no reason given".
            m_result.Failure = String.IsNullOrEmpty(why) ? "no reason given" : why;
            m_phase = Over;
        }

        private static String Describe(Exception error)
        {
            return error.GetType().Name + ": " + error.Message;
        }

        private static String Join(String a, String b)
        {
            // Collects several rollback messages into one string separated by "; ".
            return String.IsNullOrEmpty(a) ? b : a + "; " + b;
        }
    }

    /// <summary>Führt eine Zonenbearbeitung am Stück bis zum Ende aus.</summary>
    public static class TerrainCommit
    {
        /// <returns>Wie die Bearbeitung ausging.</returns>
        public static CommitResult Run(IList<ITerrainEdit> edits)
        {
            TerrainCommitRun run = new TerrainCommitRun(edits);
            // A run that failed in its constructor ends on the first call without calling any
            // zone.
            while (!run.Step())
            {
            }

            return run.Result;
        }
    }
}
