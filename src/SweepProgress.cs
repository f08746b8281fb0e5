using System;
using System.Collections.Generic;

namespace WeaponsOfMassDestruction;

/// <summary>
/// Tracks, frame by frame, which arrivals of a blast's shock have been handled and when
/// the sweeping passes are due: regular passes while the shock runs, and finishing sweeps
/// after its end.  Pure: it counts arrivals and passes, not what they did to anything.
/// </summary>
public sealed class SweepProgress
{
    /// <summary>Spacing of the regular passes while the shock still runs, in seconds.</summary>
    public const float PassEvery = 0.1f;

    /// <summary>The finishing sweeps at these offsets past the shock's end, in seconds.</summary>
    private static readonly float[] LastPasses = { 0.3f, 0.6f, 1.2f };

    private readonly float[] m_arrivals;
    private readonly int m_inFireball;
    private readonly List<float> m_passes = new List<float>();
    private int m_next;
    private int m_pass;
    private int m_takenThisFrame;
    private float m_seconds;
    private bool m_innerDone;

    /// <summary>A NaN, infinite or negative edge counts as zero.</summary>
    public SweepProgress(float[] arrivals, int inFireball, float edgeSeconds)
    {
        // A null list behaves as an empty trip, and the fireball count is kept within the list's
        // length.
        m_arrivals = arrivals ?? new float[0];
        m_inFireball = inFireball < 0 ? 0 : inFireball > m_arrivals.Length ? m_arrivals.Length : inFireball;
        float edge = edgeSeconds > 0f && !float.IsInfinity(edgeSeconds) ? edgeSeconds : 0f;
        // With an edge of 0.35 s this gives ceil(3.5) = 4, so regular passes run at 0.1, 0.2 and
        // 0.3. The finishing sweeps follow at 0.65, 0.95 and 1.55. At most 100000 regular passes
        // are made.
        int regular = (int)Math.Min(100000.0, Math.Ceiling(edge / PassEvery));
        for (int i = 1; i < regular; i++) m_passes.Add(i * PassEvery);
        foreach (float late in LastPasses) m_passes.Add(edge + late);
    }

    /// <summary>How many arrivals the trip will produce.</summary>
    public int Count => m_arrivals.Length;

    /// <summary>How far the arrivals have been looked at, whether or not they were made to matter.</summary>
    public int Handled => m_next;

    /// <summary>The last arrival taken, or -1 before the first of them.</summary>
    public int Current => m_next - 1;

    /// <summary>True once every arrival has been taken.</summary>
    public bool AllHandled => m_next >= m_arrivals.Length;

    /// <summary>True once the first shell's arrivals have run out.</summary>
    public bool InnerDone => m_innerDone;

    /// <summary>The furthest time the shock has reached so far, seconds.</summary>
    public float Seconds => m_seconds;

    /// <summary>How many passes have run.</summary>
    public int PassesRun { get; private set; }

    /// <summary>The most seconds the shock passed an arrival's timestamp before it was taken.</summary>
    public float WorstLag { get; private set; }

    /// <summary>Sets how far the arrivals are allowed to run this frame, and starts the frame's count afresh.</summary>
    public void BeginFrame(float seconds)
    {
        // Time only moves forward. An earlier, NaN or infinite time is ignored.
        if (seconds > m_seconds && !float.IsInfinity(seconds)) m_seconds = seconds;
        m_takenThisFrame = 0;
    }

    /// <summary>Takes the next arrival once its time is reached; after the first of the frame, only while the budget lasts.</summary>
    public bool Take(double spentMs, float budgetMs)
    {
        // Arrivals are taken in array order, so one not yet due holds back all after it, even
        // earlier-timed ones.
        if (m_next >= m_arrivals.Length || m_arrivals[m_next] > m_seconds) return false;
        // The first due arrival of a frame is taken even past budget, so a frame always makes
        // progress.
        if (m_takenThisFrame >= BlastRules.MinPerFrame && spentMs > budgetMs) return false;
        m_next++;
        m_takenThisFrame++;
        return true;
    }

    /// <summary>True the first time the fireball's own arrivals run out.</summary>
    public bool FireballJustEmptied()
    {
        // With a fireball count of zero this is true on the first call.
        if (m_innerDone || m_next < m_inFireball) return false;
        m_innerDone = true;
        return true;
    }

    /// <summary>True when a pass has been reached and not asked for already; passes reached together count as one.</summary>
    public bool PassDue()
    {
        // Several passes that fall due together collapse into one run.
        if (m_pass >= m_passes.Count || m_seconds < m_passes[m_pass]) return false;
        while (m_pass < m_passes.Count && m_seconds >= m_passes[m_pass]) m_pass++;
        PassesRun++;
        return true;
    }

    /// <summary>Records how far behind the arrivals are running, keeps the last pass pending until the shell reaches its end, and says whether the sweep is over.</summary>
    public bool EndFrame()
    {
        if (m_next < m_arrivals.Length)
        {
            // Lag is measured against the next untaken arrival. A negative value never replaces
            // the worst.
            float lag = m_seconds - m_arrivals[m_next];
            if (lag > WorstLag) WorstLag = lag;
        }
        // The sweep ends only when both the passes and the arrivals are spent.
        if (m_pass < m_passes.Count) return false;
        if (m_next >= m_arrivals.Length) return true;
        // Arrivals remain after the last pass, so one more pass is added 0.3 s from now. This
        // repeats until the arrivals are gone.
        m_passes.Add(m_seconds + LastPasses[0]);
        return false;
    }
}
