namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// A disc in double-precision x and z. PaintToo extends its keep rule to paint.
    /// </summary>
    public struct CraterKeep
    {
        public double X;
        public double Z;
        public double Radius;
        public int Reason;
        public bool PaintToo;

        /// <summary>
        /// The blast shield's shelter. When it exists, the keep is this wedge and not the disc.
        /// </summary>
        public Shelter Wedge;
    }
}
