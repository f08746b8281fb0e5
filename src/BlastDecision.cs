/*
 * Bundles one blast decision: the act and band, distance, pressure, health, damage dealt, and
 * burst and burnt flags.
 */
namespace WeaponsOfMassDestruction
{
    internal struct BlastDecision
    {
        public BlastAct Act;
        public BlastBand Band;
        public float Distance;
        public float Pressure;
        public float Health;
        public float Dealt;
        public bool Burst;
        public bool Burnt;
    }
}
