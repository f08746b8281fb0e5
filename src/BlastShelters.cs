using System.Collections.Generic;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The shafts a blast dug, per ground zero.
    ///
    /// Each shaft is recorded once, here, for a limited time, and the cover test asks <see cref="ShelterRules"/> about that one record.
    /// Session state only.
    /// </summary>
    internal static class BlastShelters
    {
        /// <summary>How long a recorded shaft stays live.</summary>
        private const float KeepSeconds = 600f;

        /// <summary>The most shafts held at once; the oldest goes first.</summary>
        private const int Most = 8;

        /// <summary>
        /// Oldest first: Note appends at the end and evicts from the front.
        /// </summary>
        private static readonly List<Entry> s_entries = new List<Entry>();

        private struct Entry
        {
            public float X;
            public float Z;
            /// <summary>
            /// Measured on Time.realtimeSinceStartup, so pausing or scaling game time does not
            /// stretch a record's life.
            /// </summary>
            public float Until;
            public Shelter Shelter;
        }

        /// <summary>
        /// Record (or forget, when there is no shaft) the shaft one explosion dug. Re-recording the same ground zero replaces the entry.
        /// </summary>
        internal static void Note(Vector3 groundZero, Shelter shelter)
        {
            // Forgetting first means a ground zero never holds two entries, and a note with no
            // shaft erases the earlier one.
            Forget(groundZero);
            if (!shelter.Exists)
            {
                return;
            }

            // Expired entries are not purged here and still take up slots. When full, the oldest
            // goes even if it is still live.
            if (s_entries.Count >= Most)
            {
                s_entries.RemoveAt(0);
            }

            // A shaft noted at 100 s stays live until 700 s.
            s_entries.Add(new Entry
            {
                X = groundZero.x,
                Z = groundZero.z,
                Until = Time.realtimeSinceStartup + KeepSeconds,
                Shelter = shelter
            });
        }

        /// <summary>The recorded, still-live shaft of the explosion at this ground zero (empty when none).</summary>
        internal static Shelter For(Vector3 groundZero)
        {
            float now = Time.realtimeSinceStartup;
            // Walking newest first and removing expired entries along the way, For is the only
            // place expired records get cleaned up.
            for (int i = s_entries.Count - 1; i >= 0; i--)
            {
                Entry entry = s_entries[i];
                if (now > entry.Until)
                {
                    s_entries.RemoveAt(i);
                    continue;
                }

                // Exact float equality: callers must pass the very same ground zero, and height is
                // ignored.
                if (entry.X == groundZero.x && entry.Z == groundZero.z)
                {
                    return entry.Shelter;
                }
            }

            // The default shelter is the "none" answer, and callers test Exists.
            return default(Shelter);
        }

        internal static bool Covers(Vector3 groundZero, Vector3 point)
        {
            Shelter shelter = For(groundZero);
            // The rules are consulted only for a live shaft, and only with the point's x and z.
            return shelter.Exists && ShelterRules.Covers(in shelter, point.x, point.z);
        }

        internal static void Forget(Vector3 groundZero)
        {
            // Every entry at this ground zero is removed, live or expired.
            for (int i = s_entries.Count - 1; i >= 0; i--)
            {
                if (s_entries[i].X == groundZero.x && s_entries[i].Z == groundZero.z)
                {
                    s_entries.RemoveAt(i);
                }
            }
        }

        /// <summary>A new session starts clean.</summary>
        internal static void Clear()
        {
            s_entries.Clear();
        }
    }
}
