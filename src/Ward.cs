using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// A ward's position and radius.
    /// </summary>
    internal struct Ward
    {
        /// <summary>
        /// As a struct, each copy carries its own position and radius.
        /// </summary>
        public Vector3 Position;
        public float Radius;
    }
}
