/*
 * Holds what one scan gathered: the inputs it ran for, its targets, counters and timings, and
 * tallies by kind and band and by spare reason. The scan job fills it and clears it on restart,
 * and the properties sum those tallies.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>What a scan found: the targets it will strike and what it counted.</summary>
    internal sealed class BlastScanResult
    {
        public const int Kinds = 12;
        public const int Bands = 4;
        public const int Reasons = 9;

        public Vector3 Center;
        public float Radius;
        public float Speed;
        public BlastSettings Settings;
        public int Scanned;
        public int NoOwner;
        public int BeyondActiveArea;
        public int SparedBuiltBeyond;
        public double Milliseconds;
        public double AheadMs;
        public int AheadCalls;
        public int ReadLate;
        public bool FromTable;
        public int FallenTreeBudget;
        public int TreesThatWouldFall;
        public int TreesToBurn;

        /// <summary>
        /// Spare reasons 1, 2, 3, 4 and 6 plus SparedBuiltBeyond; any nonzero sum makes it true.
        /// </summary>
        public bool SparesBuilt => Spared[1] + Spared[2] + Spared[3] + Spared[4] + Spared[6] + SparedBuiltBeyond > 0;

        public int SparedTotal
        {
            get
            {
                int total = 0;
                // Starts at 1, so index 0 is left out of the total.
                for (int i = 1; i < Reasons; i++)
                {
                    total += Spared[i];
                }
                return total;
            }
        }

        public int CountOf(BlastKind kind)
        {
            // Sums bands 3, 2 and 1 for the kind; band 0 is left out.
            return Counts[(int)kind, 3] + Counts[(int)kind, 2] + Counts[(int)kind, 1];
        }

        public int CountIn(BlastBand band)
        {
            int total = 0;
            // One band summed across all 12 kinds.
            for (int kind = 0; kind < Kinds; kind++)
            {
                total += Counts[kind, (int)band];
            }
            return total;
        }

        /// <summary>
        /// Room for 1024 targets from the start.
        /// </summary>
        public readonly List<BlastTarget> Targets = new List<BlastTarget>(1024);
        /// <summary>
        /// Ids of objects already read, so a new listing never reads one twice.
        /// </summary>
        public readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();
        public readonly List<Ward> Wards = new List<Ward>();
        public readonly List<ProtectedDisc> Sacred = new List<ProtectedDisc>();
        /// <summary>
        /// Indexed by kind, then band: 12 kinds by 4 bands.
        /// </summary>
        public readonly int[,] Counts = new int[Kinds, Bands];
        public readonly int[] Spared = new int[Reasons];
        public readonly Dictionary<string, int> NeverNames = new Dictionary<string, int>();
    }
}
