/*
 * Measures how smoothly the game runs after a blast flash and logs one summary line when the watch
 * ends. BlastPerf.Begin creates a single hidden GameObject carrying a PerfWatcher the first time
 * it is called, and later calls extend the same watch. Note collects short timing notes for the
 * current frame in a shared buffer. The watcher takes those notes in LateUpdate and keeps them
 * with that frame's record. A record only becomes a slow-frame entry once the next frame's delta
 * shows how long the frame took. When the watch finishes, it destroys its object, and OnDestroy
 * clears BlastPerf's reference so the next Begin starts a fresh watch.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    // Drives the blast every frame.
    public sealed class BlastRunner : MonoBehaviour
    {
        /// <summary>
        /// Each frame and the runner's destruction are passed on to Blast with this runner as the
        /// argument.
        /// </summary>
        void Update() { Blast.Tick(this); }
        void OnDestroy() { Blast.RunnerGone(this); }
    }

    internal static class BlastPerf
    {
        /// <summary>
        /// Seconds a watch lasts after the latest Begin; each Begin moves the end forward, so a run
        /// of flashes is watched as one.
        /// </summary>
        internal const float WindowSeconds = 30f;
        /// <summary>
        /// Frames taking at least this many milliseconds count as slow, and those taking at least
        /// twice as long (100 ms) are counted a second time.
        /// </summary>
        internal const float SlowMs = 50f;

        /// <summary>
        /// The one live watcher: null until the first Begin, and null again once it destroys
        /// itself.
        /// </summary>
        static PerfWatcher s_watcher;
        static readonly StringBuilder s_notes = new StringBuilder(160);
        /// <summary>
        /// The frame the notes belong to, so notes left over from an earlier frame are dropped and
        /// never carried into a later one.
        /// </summary>
        static int s_notesFrame = -1;

        /// <summary>
        /// Registers a label for the watch. Any error is swallowed so that measuring can never stop
        /// a blast.
        /// </summary>
        internal static void Begin(string what)
        {
            try
            {
                if (s_watcher == null)
                {
                    GameObject host = new GameObject("WMD_Perf");
                    s_watcher = host.AddComponent<PerfWatcher>();
                }
                s_watcher.Watch(what);
            }
            catch (Exception) { }
        }

        internal static long Start() { return System.Diagnostics.Stopwatch.GetTimestamp(); }
        /// <summary>
        /// Turns the Stopwatch ticks since Start into milliseconds. For example, with a Frequency
        /// of 10,000,000, a difference of 250,000 ticks gives 25.0 ms.
        /// </summary>
        internal static void Note(string what, long started) { Note(what, (float)((System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0 / System.Diagnostics.Stopwatch.Frequency)); }

        internal static void Note(string what, float milliseconds)
        {
            try
            {
                // Notes are ignored while no watch is running.
                if (s_watcher == null) { return; }
                if (Time.frameCount != s_notesFrame)
                {
                    s_notesFrame = Time.frameCount;
                    s_notes.Length = 0;
                }
                // After 120 characters, further notes this frame are dropped. The check runs
                // before appending, so the text can end somewhat past 120.
                if (s_notes.Length > 120) { return; }
                if (s_notes.Length > 0) { s_notes.Append(", "); }
                // Gives for example "scan 3.2 ms", always with a dot as the decimal separator.
                s_notes.Append(what).Append(' ').Append(milliseconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append(" ms");
            }
            catch (Exception) { }
        }

        internal static string TakeNotes()
        {
            // An empty string comes back when the buffer holds another frame's notes, so stale
            // notes are never attached to this frame.
            if (Time.frameCount != s_notesFrame || s_notes.Length == 0) { return ""; }
            string text = s_notes.ToString();
            s_notes.Length = 0;
            return text;
        }

        internal static void Gone(PerfWatcher watcher)
        {
            // Only the current watcher clears the reference, so a stale watcher being destroyed
            // cannot cut off a newer one.
            if (ReferenceEquals(s_watcher, watcher)) { s_watcher = null; }
        }
    }

    // One watch on the frames after a flash: how many there were, how long they took,
    // and what the blast had spent in the frames it ran in.
    internal sealed class PerfWatcher : MonoBehaviour
    {
        /// <summary>
        /// One frame's record: its length, seconds since the watch began, the blast's counted work,
        /// the notes taken and whether a gen-0 collection happened.
        /// </summary>
        struct Slow { public float Ms; public float At; public float Work; public string Notes; public bool Garbage; }

        const int Listed = 10;

        readonly List<Slow> m_slow = new List<Slow>();
        readonly List<string> m_what = new List<string>();
        float m_from;
        float m_until;
        int m_frames;
        int m_over;
        int m_overDouble;
        int m_garbage;
        int m_lastCollections = -1;
        float m_total;
        float m_worstWork;
        bool m_hasLast;
        Slow m_last;

        /// <summary>
        /// The first label sets the start time. Up to eight distinct labels are kept for the log
        /// line, and the end time only ever grows.
        /// </summary>
        internal void Watch(string what)
        {
            float now = Time.realtimeSinceStartup;
            if (m_what.Count == 0) { m_from = now; }
            if (m_what.Count < 8 && !m_what.Contains(what)) { m_what.Add(what); }
            m_until = Mathf.Max(m_until, now + BlastPerf.WindowSeconds);
        }

        void LateUpdate()
        {
            try
            {
                // A watch for a world that was closed ends at once.
                if (ZNetScene.instance == null) { Finish("the world closed"); return; }

                float now = Time.realtimeSinceStartup;
                // Read here, the delta is the time since the previous frame. It is therefore given
                // to m_last, the record built at the end of the previous LateUpdate. The first
                // frame, which has no such record, is not counted.
                float ms = Time.unscaledDeltaTime * 1000f;
                if (m_hasLast && ms > 0f && !float.IsInfinity(ms))
                {
                    m_frames++;
                    m_total += ms;
                    if (ms >= BlastPerf.SlowMs)
                    {
                        m_over++;
                        if (ms >= BlastPerf.SlowMs * 2f) { m_overDouble++; }
                        m_last.Ms = ms;
                        Keep(m_last);
                    }
                }

                int collections = GC.CollectionCount(0);
                // The first pass only sets the baseline (-1 before that). Later, any change in the
                // gen-0 count marks this frame.
                bool garbage = m_lastCollections >= 0 && collections != m_lastCollections;
                m_lastCollections = collections;
                if (garbage) { m_garbage++; }

                // The largest per-frame work seen over the watch is kept for the summary.
                float work = FrameLedger.Spent;
                if (work > m_worstWork) { m_worstWork = work; }

                // Built without Ms; the next frame fills in Ms before the record is kept as slow.
                m_last = new Slow { At = now - m_from, Work = work, Notes = BlastPerf.TakeNotes(), Garbage = garbage };
                m_hasLast = true;

                if (now > m_until) { Finish(null); }
            }
            catch (Exception) { Destroy(gameObject); }
        }

        /// <summary>
        /// Keeps memory bounded while keeping the slowest frames. When a 41st entry arrives, the
        /// list is sorted slowest first and cut back to 20.
        /// </summary>
        void Keep(Slow frame)
        {
            m_slow.Add(frame);
            if (m_slow.Count > 40)
            {
                m_slow.Sort(delegate(Slow a, Slow b) { return b.Ms.CompareTo(a.Ms); });
                m_slow.RemoveRange(20, m_slow.Count - 20);
            }
        }

        /// <summary>
        /// The average rate is frames × 1000 / total ms; for example, 600 frames over 30,000 ms
        /// gives 20 a second. A reason given by the caller appears in parentheses.
        /// </summary>
        void Finish(string why)
        {
            try
            {
                float span = Time.realtimeSinceStartup - m_from;
                m_slow.Sort(delegate(Slow a, Slow b) { return b.Ms.CompareTo(a.Ms); });

                StringBuilder text = new StringBuilder(512);
                text.Append("[Perf] ").Append(span.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture))
                  .Append(" s from the flash of ").Append(string.Join(", ", m_what.ToArray()))
                  .Append(why != null ? " (" + why + ")" : "")
                  .Append(": ").Append(m_frames)
                  .Append(" frame(s), ").Append((m_total > 0f ? m_frames * 1000f / m_total : 0f).ToString("0", System.Globalization.CultureInfo.InvariantCulture))
                  .Append(" a second on average; ").Append(m_over).Append(" of ").Append(BlastPerf.SlowMs.ToString("0", System.Globalization.CultureInfo.InvariantCulture))
                  .Append(" ms or more, ").Append(m_overDouble).Append(" of ").Append((BlastPerf.SlowMs * 2f).ToString("0", System.Globalization.CultureInfo.InvariantCulture))
                  .Append(" ms or more; the game collected its garbage ").Append(m_garbage).Append(" time(s); the blast's own counted work at most ")
                  .Append(m_worstWork.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append(" ms in a frame");
                if (m_slow.Count > 0)
                {
                    text.Append("; the slowest:");
                    for (int i = 0; i < m_slow.Count && i < Listed; i++)
                    {
                        Slow frame = m_slow[i];
                        text.Append(i == 0 ? " " : "; ").Append(frame.Ms.ToString("0", System.Globalization.CultureInfo.InvariantCulture))
                            .Append(" ms at +").Append(frame.At.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture))
                            .Append(" s (blast work ").Append(frame.Work.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append(" ms")
                            .Append(string.IsNullOrEmpty(frame.Notes) ? "" : "; " + frame.Notes)
                            .Append(frame.Garbage ? "; garbage collected" : "").Append(')');
                    }
                }
                WeaponsOfMassDestructionPlugin.Log.LogInfo(text.ToString());
            }
            catch (Exception) { }
            // Runs even when building the text failed, so the watch always ends.
            Destroy(gameObject);
        }

        void OnDestroy() { BlastPerf.Gone(this); }
    }
}
