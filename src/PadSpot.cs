/*
 * A launch pad spot: point, surface name, yaw, a Clear flag and a Choice note.
 */
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    public struct PadSpot
    {
        public Vector3 Point;
        public string Surface;
        public float Yaw;
        public bool Clear;
        public string Choice;
    }
}
