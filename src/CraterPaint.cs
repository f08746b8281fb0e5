/*
 * Holds a crater colour as R, G and B, with Dirt and Burnt values and a Changed flag.
 */
namespace WeaponsOfMassDestruction
{
    public struct CraterPaint
    {
        public float R;
        public float G;
        public float B;
        public float Dirt;
        public float Burnt;
        public bool Changed;
    }
}
