using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace WeaponsOfMassDestruction.Tests
{
    /// <summary>
    /// Firing the staff and wmd_launch at the spawn, north: the order that arrived on this peer and
    /// the rocket coming down at the target at the planned time. The blast is held small, so the
    /// spawn and its player are left standing for the other tests.
    /// </summary>
    public class LaunchTests
    {
        [Fact]
        public void The_staff_calls_in_a_rocket_and_a_second_attack_in_its_flight_is_refused_with_the_eitr_given_back()
        {
            World.Play("goto 0 0");
            Settle();
            float radius = Settings.BlastRadius.Value;
            float cost = Settings.EitrCost.Value;
            Settings.BlastRadius.Value = 10f;
            Settings.EitrCost.Value = 20f;
            try
            {
                World.Play("wmd_give", "equip WMD_RocketStaff", "look 0 0.7");
                float full = World.Host.Player.GetEitr();

                string fired = World.Play("attack", "wait 3");
                float paid = World.Host.Player.GetEitr();
                string refused = World.Play("attack");
                float after = World.Host.Player.GetEitr();
                string landed = World.Play("wait 30");

                Assert.Matches(@"\[centre\] Rocket called in\. Target at 1\d\d m\.", fired);
                Assert.Matches(@"\[Net\] launch order from \d+: .* shown=yes", fired);
                Assert.Equal(full - 20f, paid, 3);
                Assert.Contains("A rocket is already on its way.", refused);
                Assert.Equal(paid, after, 3);
                Landed(fired, landed);
            }
            finally
            {
                Settings.BlastRadius.Value = radius;
                Settings.EitrCost.Value = cost;
            }
        }

        [Fact]
        public void Wmd_launch_fires_that_far_along_the_look_and_refuses_a_range_that_is_no_number()
        {
            World.Play("goto 0 0");
            Settle();
            float radius = Settings.BlastRadius.Value;
            Settings.BlastRadius.Value = 10f;
            try
            {
                World.Play("look 0 0.7");

                string bad = World.Play("wmd_launch abc");
                string fired = World.Play("wmd_launch 150");
                string landed = World.Play("wait 30");

                Assert.Contains("\"abc\" is not a distance", bad);
                Assert.DoesNotContain("[Net] launch order", bad);
                Assert.Contains("wmd_launch: Rocket called in. Target at 150 m.", fired);
                Assert.Matches(@"\[Net\] launch order from \d+: .* shown=yes", fired);
                Vector(Landed(fired, landed), out float x, out float z);
                Assert.InRange(x, -0.5f, 0.5f);
                Assert.InRange(z, 149.5f, 150.5f);
            }
            finally
            {
                Settings.BlastRadius.Value = radius;
            }
        }

        /// <summary>Lets a rocket or blast of an earlier test come to an end, so that this launch is not refused.</summary>
        private static void Settle()
        {
            for (int i = 0; i < 120 && (RocketFlight.InFlight > 0 || Blast.Pending > 0 || Blast.SweepRunning); i++)
            {
                World.Play("wait 1");
            }
        }

        /// <summary>
        /// The flight's target in the fired lines, and its impact there at the planned time in the
        /// landed lines; returns the target.
        /// </summary>
        private static string Landed(string fired, string landed)
        {
            Match flight = Regex.Match(fired, @"\[Flight\] rocket on pad \(.*?\) -> target (\(.*?\)).*? impact at ([\d.]+) s");
            Assert.True(flight.Success, fired);
            string target = flight.Groups[1].Value;
            Match impact = Regex.Match(landed, @"\[Flight\] impact at " + Regex.Escape(target) + @" after ([\d.]+) s \(planned ([\d.]+) s");
            Assert.True(impact.Success, landed);
            Assert.Equal(impact.Groups[2].Value, impact.Groups[1].Value);
            Assert.Equal(float.Parse(flight.Groups[2].Value, CultureInfo.InvariantCulture), float.Parse(impact.Groups[2].Value, CultureInfo.InvariantCulture), 1);
            return target;
        }

        private static void Vector(string shown, out float x, out float z)
        {
            string[] parts = shown.Trim('(', ')').Split(',');
            x = float.Parse(parts[0], CultureInfo.InvariantCulture);
            z = float.Parse(parts[2], CultureInfo.InvariantCulture);
        }
    }
}
