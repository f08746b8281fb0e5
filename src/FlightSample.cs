/*
 * One moment of flight: phase and fraction, height, forward and up, pitch in degrees, speed and
 * throttle.
 */
namespace WeaponsOfMassDestruction
{
    public struct FlightSample
    {
        public FlightPhase Phase;
        public float Fraction;
        public float Height;
        public float Forward;
        public float Up;
        public float PitchDegrees;
        public float Speed;
        public float Throttle;
    }
}
