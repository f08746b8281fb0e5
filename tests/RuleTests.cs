/*
 * Checks the pure rules behind a launch, the shock front and the flight path by calling them
 * directly. LaunchRules.Decide clamps an aimed distance and can refuse a blast outright.
 * ShockFront converts between a radius and the time it is reached. FlightPath is sampled through
 * time to check its phases and its landing.
 */
using Xunit;

namespace WeaponsOfMassDestruction.Tests
{
    /// <summary>The range rules a launch rests on, and the shock front the sweep times its damage by.</summary>
    public class RuleTests
    {
        [Theory]
        [InlineData(true, 150f, true, 150f, RangeNote.AsAimed)]
        [InlineData(true, 20f, true, 80f, RangeNote.TooClose)]
        [InlineData(true, 500f, true, 152f, RangeNote.TooFar)]
        [InlineData(false, 0f, true, 152f, RangeNote.Sky)]
        public void A_launch_is_kept_between_the_safe_distance_and_the_loaded_area(bool hit, float aimed, bool allowed, float distance, RangeNote note)
        {
            // Every row passes 40 as the third argument, with 2 and 192. The expected 80 is 2 × 40
            // and the expected 152 is 192 − 40, so a short aim is pushed out to 80, and a long or
            // sky aim is pulled in to 152.
            LaunchDecision decision = LaunchRules.Decide(hit, aimed, 40f, 2f, 192f);

            Assert.Equal(allowed, decision.Allowed);
            Assert.Equal(distance, decision.Distance);
            Assert.Equal(note, decision.Note);
        }

        [Fact]
        public void A_blast_too_big_for_the_loaded_area_is_refused()
        {
            // By the same bounds, 70 gives a near limit of 2 × 70 = 140 that passes the far limit
            // of 192 − 70 = 122, so no distance is left to allow. 64 fits exactly, since 2 × 64 =
            // 128 = 192 − 64.
            LaunchDecision decision = LaunchRules.Decide(true, 100f, 70f, 2f, 192f);

            Assert.False(decision.Allowed);
            Assert.Equal(RangeNote.NoRoom, decision.Note);
            Assert.Equal(64f, LaunchRules.FitRadius(192f, 2f, 70f));
        }

        [Fact]
        public void The_shock_front_reaches_a_point_when_its_radius_gets_there()
        {
            float seconds = ShockFront.Arrival(80f, 50f, 30f);

            Assert.Equal(2f, seconds, 3);
            Assert.Equal(80f, ShockFront.Radius(seconds, 50f, 30f), 3);
            // A point at 10, inside the 50 given as the second argument, counts as already
            // reached. A NaN speed gives the same time as DefaultSpeed.
            Assert.Equal(0f, ShockFront.Arrival(10f, 50f, 30f));
            Assert.Equal(ShockFront.Arrival(80f, 50f, ShockFront.DefaultSpeed), ShockFront.Arrival(80f, 50f, float.NaN));
        }

        [Fact]
        public void A_flight_goes_pad_boost_coast_descent_and_comes_down_on_the_target_at_its_time()
        {
            FlightPath path = new FlightPath(150f, 36f, 30f, 200f, 3f, 14f);
            FlightPhase last = FlightPhase.OnPad;
            float lastFraction = 0f;

            // Steps of 0.05 up to 17.5 run past the expected impact at 17 = 3 + 14, so the loop
            // ends in Done. The 1e-5 slack absorbs float rounding in Fraction.
            for (double t = 0d; t <= 17.5d; t += 0.05d)
            {
                FlightSample sample = path.At(t);
                Assert.True(sample.Phase >= last, "the phases run in order");
                Assert.True(sample.Fraction >= lastFraction - 1e-5f, "the rocket never flies back");
                last = sample.Phase;
                lastFraction = sample.Fraction;
            }

            Assert.Equal(FlightPhase.OnPad, path.At(2.9d).Phase);
            Assert.Equal(FlightPhase.Done, last);
            Assert.Equal(17f, path.ImpactTime, 3);
            // At impact the height equals the third argument, 30. The apex is 200 above the second
            // argument: 36 + 200 = 236.
            Assert.Equal(30f, path.At(17d).Height, 2);
            Assert.Equal(236f, path.At(path.ApexTime).Height, 1);
        }
    }
}
