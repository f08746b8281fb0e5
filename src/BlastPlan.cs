using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Describes one blast. Radius and ShockSpeed together give when the shock arrives at each
    /// distance.
    /// </summary>
    public struct BlastPlan
    {
        public Vector3 Center;
        public float Radius;
        public float ShockSpeed;
        public double ImpactTime;
        public long Id;
        public long Shooter;
        public BlastParts Parts;

        /// <summary>
        /// The crater kind its maker chose. The default is a bowl.
        /// </summary>
        public CraterKind CraterKind;
    }
}
