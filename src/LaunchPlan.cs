/*
 * Gathers a launch: target point and surface, the pad, distance, apex and its reason, pad hold,
 * flight time, softness, coast flame, and GroundKnown out of GroundAsked.
 */
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    public struct LaunchPlan
    {
        public Vector3 Target;
        public string TargetSurface;
        public PadSpot Pad;
        public float Distance;
        public float Apex;
        public string ApexReason;
        public float PadHold;
        public float FlightTime;
        public float Softness;
        public float CoastFlame;
        public int GroundKnown;
        public int GroundAsked;
    }
}
