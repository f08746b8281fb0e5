/*
 * Counts crater work: vertices lowered, raised and limited, and holes, plus the deepest and
 * highest values.
 */
namespace WeaponsOfMassDestruction
{
    public struct CraterTally
    {
        public int Vertices;
        public int Lowered;
        public int Raised;
        public int Limited;
        public int Holes;
        public float Deepest;
        public float Highest;
    }
}
