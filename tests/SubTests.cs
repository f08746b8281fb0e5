/*
 * Drives the submarine end to end through console commands, and checks SubRules on its own. The
 * first test depends on the order of its steps: a shout near the shore brings the sub up, and the
 * player boards through its handle. The player then fires at a map click, gets off, and waits
 * until no rocket or blast is left to spill into later tests. The theory fixes the order in which
 * SubRules names a refusal, and when it asks for sea.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace WeaponsOfMassDestruction.Tests
{
    public class SubTests
    {
        [Fact]
        public void The_sub_surfaces_takes_the_player_in_and_fires_a_troll_at_a_map_spot()
        {
            string said = World.Play("goto 85 0", "look 90 0", "/s Curse you Allfather", "wait 8");
            Assert.Contains("[Sub] answered (shout): he comes up at", said);
            Player player = World.Host.Player;

            // Wade out to his side and look at the handle's collider.
            World.Play("goto 102 0");
            Bounds handle = Object.FindObjectsByType<TrollSubHandle>(FindObjectsSortMode.None)
                .Single(h => h.gameObject.activeInHierarchy).GetComponent<BoxCollider>().bounds;
            // Aims 0.2 inside the collider's low x edge and half a metre above its bottom, at the
            // player's own z, so that use lands on the handle's box.
            Vector3 spot = new Vector3(handle.min.x + 0.2f, handle.min.y + 0.5f, player.transform.position.z);
            player.SetLookDir((spot - player.GetHeadPoint()).normalized, 0f);
            said = World.Play("use", "wait 3");
            Assert.Contains("[Sub] boarded", said);
            Assert.True(player.IsAttached());
            Assert.IsType<TrollSub>(player.GetDoodadController());

            // The x of 500 from the click must come back in the sub's line-up log, the launch log
            // and the network launch order alike.
            said = World.Play("key Mouse1 4", "click 500 0", "wait 1");
            Assert.Contains("[Sub] troll lined up at (500.0,", said);
            Assert.Contains("[Launch] the troll submarine:", said);
            Assert.Contains("[Net] launch order from", said);
            Assert.Contains("target=(500.0,", said);
            Assert.Contains("goes up out of his butt", said);

            // Out again, and the rocket let land before the next test.
            said = World.Play("use", "wait 3");
            Assert.Contains("[Sub] left", said);
            Assert.False(player.IsAttached());
            // Allows up to 60 one-second waits while any rocket is flying, a blast is pending or
            // the sweep is running. Pending must be zero at the end, or the next test would meet a
            // blast from this one.
            for (int i = 0; i < 60 && (RocketFlight.InFlight > 0 || Blast.Pending > 0 || Blast.SweepRunning); i++)
            {
                World.Play("wait 1");
            }
            Assert.Equal(0, Blast.Pending);
        }

        [Theory]
        [InlineData(false, false, false, true, false, SubRefusal.Disabled, false)]
        [InlineData(true, false, true, false, true, SubRefusal.NotShouted, false)]
        [InlineData(true, true, false, true, true, SubRefusal.NoWorld, false)]
        [InlineData(true, true, true, true, true, SubRefusal.Indoors, false)]
        [InlineData(true, true, true, false, false, SubRefusal.NoSea, true)]
        [InlineData(true, true, true, false, true, SubRefusal.None, true)]
        public void The_first_unmet_condition_names_the_refusal(bool enabled, bool shouted, bool world, bool indoors,
            bool seaFound, SubRefusal expected, bool asksForSea)
        {
            // SubFacts takes asksForSea before seaFound, the reverse of the theory's parameter
            // order. The rows show the checking order: Disabled wins even indoors, and Indoors
            // wins before any sea is sought. Only the last two rows reach the sea check, where a
            // sea not found gives NoSea.
            SubFacts facts = new SubFacts(enabled, shouted, world, indoors, asksForSea, seaFound);

            Assert.Equal(asksForSea, SubRules.AsksForSea(facts));
            Assert.Equal(expected, SubRules.Decide(facts));
        }
    }
}
