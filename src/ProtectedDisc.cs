/*
 * A protected disc, given by its centre, radius and a name.
 */
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    public struct ProtectedDisc
    {
        public Vector3 Center;
        public float Radius;
        public string Name;
    }
}
