/*
 * One moment of landing: phase and fraction, height, pitch in degrees, nose forward and up, speed,
 * sink, throttle and look.
 */
namespace WeaponsOfMassDestruction
{
    public struct LandingSample
    {
        public LandingPhase Phase;
        public float Fraction;
        public float Height;
        public float PitchDegrees;
        public float NoseForward;
        public float NoseUp;
        public float Speed;
        public float Sink;
        public float Throttle;
        public float Look;
    }
}
