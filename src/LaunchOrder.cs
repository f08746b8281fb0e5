/*
 * Holds one rocket launch as plain fields and moves it through a ZPackage. Write and Read must
 * handle the fields in the same order and with the same types, or every field after a mismatch is
 * read wrong.
 */
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    // One rocket launch as written to and read from a network package: where it starts and
    // lands, its timing, its arc, its blast and who fired it.
    public struct LaunchOrder
    {
        public Vector3 Pad;
        public Vector3 Target;
        public double StartTime;
        public float PadHold;
        public float FlightTime;
        public float Apex;
        public float BlastRadius;
        public long Shooter;
        public float Softness;
        public float CoastFlame;

        /// <summary>
        /// Impact comes after the pad hold and the flight: StartTime 100.0, PadHold 1.5 and
        /// FlightTime 8 give 109.5.
        /// </summary>
        public double ImpactTime => StartTime + PadHold + FlightTime;

        public void Write(ZPackage pkg)
        {
            pkg.Write(Pad);
            pkg.Write(Target);
            pkg.Write(StartTime);
            pkg.Write(PadHold);
            pkg.Write(FlightTime);
            pkg.Write(Apex);
            pkg.Write(BlastRadius);
            pkg.Write(Shooter);
            pkg.Write(Softness);
            pkg.Write(CoastFlame);
        }

        /// <summary>
        /// Fields are read back in exactly Write's order: two vectors, a double, four floats, a
        /// long and two floats.
        /// </summary>
        public static LaunchOrder Read(ZPackage pkg) => new LaunchOrder
        {
            Pad = pkg.ReadVector3(),
            Target = pkg.ReadVector3(),
            StartTime = pkg.ReadDouble(),
            PadHold = pkg.ReadSingle(),
            FlightTime = pkg.ReadSingle(),
            Apex = pkg.ReadSingle(),
            BlastRadius = pkg.ReadSingle(),
            Shooter = pkg.ReadLong(),
            Softness = pkg.ReadSingle(),
            CoastFlame = pkg.ReadSingle()
        };
    }
}
