using System;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// How many Titans may be falling at once, and when the next one may go.
    /// </summary>
    public sealed class TitanBurst
    {
        /// <summary>How many may be falling at once by default.</summary>
        public const int DefaultMost = 3;
        public const int MinMost = 1;
        /// <summary>
        /// Also sizes m_explodes, so raising it grows the stored times.
        /// </summary>
        public const int MaxMost = 8;

        /// <summary>An explosion further ahead than this many seconds is not counted as still falling.</summary>
        public const double LongestFall = 120d;

        /// <summary>
        /// Only the first m_fired entries are read. Fire never writes past Most(most), which is at
        /// most MaxMost.
        /// </summary>
        readonly double[] m_explodes = new double[MaxMost];
        int m_fired;

        /// <summary>The setting held between MinMost and MaxMost.</summary>
        public static int Most(int setting)
        {
            return setting < MinMost ? MinMost : (setting > MaxMost ? MaxMost : setting);
        }

        /// <summary>How many have been let fall since the count was last emptied.</summary>
        public int Fired(double now)
        {
            // Settle may empty the count first, so this drops to 0 once all have landed.
            Settle(now);
            return m_fired;
        }

        /// <summary>How many of those let fall are still on their way down.</summary>
        public int Falling(double now)
        {
            Settle(now);

            int falling = 0;
            for (int i = 0; i < m_fired; i++)
                if (StillFalls(m_explodes[i], now))
                    falling++;
            return falling;
        }

        /// <summary>How many may still be let fall.</summary>
        public int Left(double now, int most)
        {
            Settle(now);
            // A setting lowered below the number already fired gives 0, not a negative count.
            int left = Most(most) - m_fired;
            return left > 0 ? left : 0;
        }

        public bool Room(double now, int most)
        {
            return Left(now, most) > 0;
        }

        /// <summary>Spends one of them on an explosion due at <paramref name="explodes"/>.
        /// false when none is left.</summary>
        public bool Fire(double now, double explodes, int most)
        {
            if (!Room(now, most))
                return false;
            // explodes is a time on the same clock as now, not a duration.
            m_explodes[m_fired++] = explodes;
            return true;
        }

        /// <summary>Seconds until one of them may be let fall: 0 now,
        /// else the longest of what is still falling.</summary>
        public double Wait(double now, int most)
        {
            if (Room(now, most))
                return 0d;

            // Settle frees the count all at once, not one by one. So the wait runs until the last
            // one still falling lands, not the first.
            double longest = 0d;
            for (int i = 0; i < m_fired; i++)
                if (StillFalls(m_explodes[i], now))
                    longest = Math.Max(longest, m_explodes[i] - now);
            return longest;
        }

        /// <summary>Forgets every one let fall.</summary>
        public void Clear()
        {
            // Old times stay in the array but are never read, since only the first m_fired are.
            m_fired = 0;
        }

        /// <summary>Empties the count once none is still falling.</summary>
        void Settle(double now)
        {
            // A NaN time leaves the count as it is.
            if (Double.IsNaN(now))
                return;

            for (int i = 0; i < m_fired; i++)
                if (StillFalls(m_explodes[i], now))
                    return;

            // Reached only when every stored explosion is past or more than LongestFall ahead. So
            // a time set too far ahead cannot hold the limit shut.
            m_fired = 0;
        }

        /// <summary>Whether an explosion is still ahead and no more than LongestFall away.</summary>
        static bool StillFalls(double explodes, double now)
        {
            double left = explodes - now;
            // An explosion due exactly now counts as landed. One exactly LongestFall ahead still
            // counts as falling.
            return left > 0d && left <= LongestFall;
        }
    }
}
