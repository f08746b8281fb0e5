using System;
using System.Linq;
using Xunit;

namespace WeaponsOfMassDestruction.Tests
{
    /// <summary>The Troll Titan: summoned, boarded, flown to orbit, one map shot, landed and left; and the rules of his stair and his wait.</summary>
    public class TitanTests
    {
        [Fact]
        public void The_titan_is_boarded_flown_to_orbit_fires_a_map_shot_lands_and_leaves()
        {
            World.Play("goto 0 -150", "look 180 0");

            string said = World.Play("/s Allfather take me to Valhalla", "wait 30",
                "key Forward 8", "wait 8.1", "use", "wait 5", "look 0 0", "use", "wait 2");

            Assert.Contains("[Titan] answered (shout)", said);
            Assert.Contains("inside 'wmd_titan' (built into the plugin)", said);
            Assert.Contains("[Titan] opened: the stair is out", said);
            Assert.Contains("[Titan] the player rides the lift up", said);
            Assert.Contains("[popup] Troll Titan: Ready to blast off?", said);

            said = World.Play("answer yes", "wait 50");
            Assert.Contains("[Titan] in orbit at", said);
            Assert.True(World.Host.Player.transform.position.y > 300f, said);

            // Leaving the game up there saves the logout point on the ground below him.
            World.Host.Leave();
            Assert.True(global::Game.instance.GetPlayerProfile().LogoutPoint.y < 100f);

            said = World.Play("key Mouse1 3", "click 0 -420", "wait 5");
            Assert.Contains("[Net] launch order from", said);
            Assert.Contains("[Strike] single troll out of his butt", said);

            said = World.Play("use", "click -150 -150", "wait 60");
            Assert.Contains("[Titan] came down again at", said);
            Assert.Contains("[Titan] the player rode down to the top of his stair", said);
            Assert.True(World.Host.Player.transform.position.y < 60f, said);

            said = World.Play("key Forward 10", "wait 200");
            Assert.Contains("[Titan] leaving: nobody came in for 3 min", said);
        }

        // Ground under every section end at one height, from his soles: the stair stops at the
        // first section from the third on whose last step is within reach, and not where a
        // section would be driven more than 2.5 m into the ground.
        [Theory]
        [InlineData(0f, 13)]
        [InlineData(8f, 5)]
        [InlineData(11f, 3)]
        [InlineData(12f, -1)]
        [InlineData(float.NaN, -1)]
        public void The_stair_takes_as_many_sections_as_the_ground_lets_it(float ground, int sections)
        {
            Assert.Equal(sections, TitanRules.StairPieces(Enumerable.Repeat(ground, 24).ToArray()));
        }

        // The wait is held between half a minute and thirty.
        [Theory]
        [InlineData(29.9, 0.1f, false)]
        [InlineData(30.0, 0.1f, true)]
        [InlineData(179.0, 3f, false)]
        [InlineData(1799.0, 100f, false)]
        [InlineData(1800.0, 100f, true)]
        [InlineData(180.0, float.NaN, true)]
        public void He_leaves_after_the_wait_held_to_its_limits(double seconds, float minutes, bool leaves)
        {
            Assert.Equal(leaves, TitanRules.Leaves(seconds, minutes));
        }
    }
}
