namespace WeaponsOfMassDestruction
{
    // The geometry of the crater while it opens, away from the rocket.
    //
    // Distances are in metres and horizontal.
    //
    // Pure maths, for the same reason as the rest of these rules: the timing can then be
    // checked with a harness rather than by watching a crater open.
    public static class ShockFront
    {
        // The share of the blast radius that is already open the instant the rocket
        // gets there.
        public const float InnerFraction = 0.4f;

        // How fast the crater spreads, in metres a second, where no usable speed is given.
        public const float DefaultSpeed = 30f;

        // Anything slower than this is replaced by DefaultSpeed.
        private const float MinSpeed = 1f;

        // How long after the impact the spreading wall reaches a point this far away, in
        // seconds, for a blast of the given radius spreading at the given speed.
        //
        // The distance left after the part that opens at once (InnerFraction of the blast
        // radius), divided by the speed. Clamped at zero: inside that part the crater is
        // there already.
        public static float Arrival(float distance, float blastRadius, float speed)
        {
            // Blast 50 opens 20 m at once, so a point 80 m away waits for 60 m of wall: at 30 m/s,
            // 2 seconds.
            float wall = Clean(distance) - InnerFraction * Clean(blastRadius);
            if (!(wall > 0f)) return 0f;

            return wall / Speed(speed);
        }

        // The radius the ring has reached this many seconds after the impact: the part
        // open at once, then spreading at the speed.
        public static float Radius(float seconds, float blastRadius, float speed)
        {
            // This is the inverse of Arrival outside the part that opens at once.
            return InnerFraction * Clean(blastRadius) + Speed(speed) * Clean(seconds);
        }

        // An unusable or too slow speed is the default one.
        private static float Speed(float speed)
        {
            // The default also replaces speeds below 1 m/s, so the wall never takes unbounded
            // time.
            return float.IsNaN(speed) || float.IsInfinity(speed) || speed < MinSpeed
                ? DefaultSpeed : speed;
        }

        private static float Clean(float value)
        {
            // NaN, negative and infinite values all become zero, so neither time nor distance can
            // go negative.
            return !(value > 0f) || float.IsInfinity(value) ? 0f : value;
        }
    }
}
