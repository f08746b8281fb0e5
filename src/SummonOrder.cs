/*
 * Holds one summoned rocket's spot, approach, phase timings and summoner, and sends it through a
 * ZPackage in a fixed field order that Write and Read share. TouchdownTime and EndTime derive the
 * landing and end moments from the start time and the phase lengths.
 */
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    // What every client needs to fly the same summoned rocket.
    public struct SummonOrder
    {
        public Vector3 Spot;
        public Vector3 Heading;
        public float EntryDistance;
        public float EntryHeight;
        public double StartTime;
        public float Approach;
        public float Turn;
        public float Burn;
        public float Stand;
        public long Summoner;
        public Vector3 SummonerAt;

        public double TouchdownTime
        {
            // For example, start 100 with approach 3.3, turn 1.8 and burn 3.2 gives touchdown at
            // 108.3.
            get { return StartTime + Approach + Turn + Burn; }
        }

        public double EndTime
        {
            get { return TouchdownTime + Stand; }
        }

        /// <summary>
        /// The package carries no field names, so this order must match Read exactly. A new field
        /// goes in at the same place in both methods.
        /// </summary>
        public void Write(ZPackage pkg)
        {
            pkg.Write(Spot);
            pkg.Write(Heading);
            pkg.Write(EntryDistance);
            pkg.Write(EntryHeight);
            pkg.Write(StartTime);
            pkg.Write(Approach);
            pkg.Write(Turn);
            pkg.Write(Burn);
            pkg.Write(Stand);
            pkg.Write(Summoner);
            pkg.Write(SummonerAt);
        }

        public static SummonOrder Read(ZPackage pkg)
        {
            SummonOrder order = new SummonOrder();
            order.Spot = pkg.ReadVector3();
            order.Heading = pkg.ReadVector3();
            order.EntryDistance = pkg.ReadSingle();
            order.EntryHeight = pkg.ReadSingle();
            order.StartTime = pkg.ReadDouble();
            order.Approach = pkg.ReadSingle();
            order.Turn = pkg.ReadSingle();
            order.Burn = pkg.ReadSingle();
            order.Stand = pkg.ReadSingle();
            order.Summoner = pkg.ReadLong();
            order.SummonerAt = pkg.ReadVector3();
            return order;
        }
    }
}
