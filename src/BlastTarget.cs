/*
 * Carries one thing a blast may reach: its view, id, prefab info, band, distance, arrival and two
 * flags.
 */
namespace WeaponsOfMassDestruction
{
    internal struct BlastTarget
    {
        public ZNetView View;
        public ZDOID Uid;
        public PrefabInfo Info;
        public BlastBand Band;
        public float Distance;
        public float Arrival;
        public bool WouldFall;
        public bool Burns;
    }
}
