/*
 * Immutable pair of integer X and Z coordinates with value equality, so zones with the same
 * coordinates compare equal and hash alike.
 */
using System.Globalization;

namespace WeaponsOfMassDestruction
{
    public readonly struct CraterZone : System.IEquatable<CraterZone>
    {
        public readonly int X;
        public readonly int Z;

        public CraterZone(int x, int z)
        {
            X = x;
            Z = z;
        }

        public bool Equals(CraterZone other)
        {
            return X == other.X && Z == other.Z;
        }

        public override bool Equals(object obj)
        {
            return obj is CraterZone other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Scaling X by 397 before XOR keeps swapped pairs apart: (1, 2) gives 399, (2, 1)
                // gives 795; unchecked lets large X wrap instead of throwing.
                return (X * 397) ^ Z;
            }
        }

        public override string ToString()
        {
            // Invariant culture keeps the output locale-independent, e.g. "(3, -4)".
            return "(" + X.ToString(CultureInfo.InvariantCulture) + ", " + Z.ToString(CultureInfo.InvariantCulture) + ")";
        }
    }
}
