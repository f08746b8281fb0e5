/*
 * Holds one aim's result: hit flag, point, look and direction vectors, distance and a creature
 * name.
 */
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    public struct Aim
    {
        public bool Hit;
        public Vector3 Point;
        public Vector3 Look;
        public Vector3 Direction;
        public float Distance;
        public string Creature;
    }
}
