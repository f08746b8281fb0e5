/*
 * Tests how a troll delivers the two staffs. Two tests go through the running world: a shout or
 * wmd_summon brings a delivery, after which the count of marked staffs near the player must rise
 * by one. A third test drops a staff at sea. The theories check SummonRules alone: which refusal
 * comes first among the facts, and how far a spoken line may stray from a phrase. The helpers
 * first clear the player's staffs and last-summon key, and afterwards count and measure staffs on
 * the ground, so results do not depend on earlier tests.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace WeaponsOfMassDestruction.Tests
{
    /// <summary>The troll that brings the staff, by shout and by wmd_summon, and the rules that let him come.</summary>
    public class SummonTests
    {
        [Fact]
        public void A_shouted_phrase_brings_the_troll_who_leaves_the_staff_standing()
        {
            World.Play("goto -100 100", "look 0 0");
            EmptyHands();
            int before = Standing(Content.StaffName);

            // Twenty seconds gives the delivery time to land. The same shout straight after is
            // refused with a one-minute wait started by this summon.
            string said = World.Play("/s Forgive me Allfather for I have sinned", "wait 20");

            Assert.Contains("[centre] The Allfather has heard you. Look to the sky.", said);
            Assert.Contains("[Summon] touchdown at", said);
            Assert.Equal(before + 1, Standing(Content.StaffName));
            Assert.Contains("[centre] The Allfather does not answer: ask again in 1 minute.",
                World.Play("/s Forgive me Allfather for I have sinned"));
        }

        [Fact]
        public void Wmd_summon_big_sends_the_stack_of_four_and_leaves_the_big_staff_where_it_says()
        {
            World.Play("goto -100 100", "look 0 0");
            EmptyHands();
            int before = Standing(Content.BigStaffName);

            string said = World.Play("wmd_summon big", "wait 20");

            // The distance announced to the player is read back and compared with where the big
            // staff actually lies, within 1.5 m either way.
            Match lands = Regex.Match(said, @"He lands about (\d+) m in front of you\.");
            Assert.True(lands.Success, said);
            Assert.Contains("picture=a stack of 4 trolls", said);
            Assert.Equal(before + 1, Standing(Content.BigStaffName));
            float away = float.Parse(lands.Groups[1].Value, CultureInfo.InvariantCulture);
            Assert.InRange(Nearest(Content.BigStaffName), away - 1.5f, away + 1.5f);
        }

        [Fact]
        public void A_staff_dropped_at_sea_is_taken_by_the_sea()
        {
            // The staff is handed over with wmd_give and dropped at the spot this test treats as
            // sea.
            World.Play("goto 150 0", "wmd_give");

            string said = World.Play("drop " + Content.StaffName, "wait 5");

            Assert.Contains("[centre] The sea takes the staff.", said);
            Assert.Contains("[Summon] the sea took a Rocket Staff", said);
        }

        [Theory]
        [InlineData("carries", SummonRefusal.CarriesStaff)]
        [InlineData("carries indoors", SummonRefusal.CarriesStaff)]
        [InlineData("indoors", SummonRefusal.Indoors)]
        [InlineData("under way", SummonRefusal.Busy)]
        [InlineData("30 s ago", SummonRefusal.TooSoon)]
        [InlineData("30 s ago, console", SummonRefusal.None)]
        [InlineData("90 s ago", SummonRefusal.None)]
        [InlineData("over water", SummonRefusal.Sea)]
        [InlineData("ocean, blocked", SummonRefusal.Sea)]
        [InlineData("blocked", SummonRefusal.NoSpot)]
        public void A_summon_is_refused_for_the_first_reason_that_holds(string facts, SummonRefusal refusal)
        {
            // Every fact starts favourable, with NaN as the seconds since the last summon, which
            // brings no cooldown refusal unless a row sets a time. Each row turns facts on by the
            // words in its string.
            SummonFacts given = new SummonFacts
            {
                Enabled = true, Shouted = true, WorldRunning = true, StaffKnown = true,
                SecondsSinceLast = double.NaN, CooldownMinutes = 1f, SpotLookedFor = true, SpotClear = true,
                CarriesStaff = facts.Contains("carries"),
                Indoors = facts.Contains("indoors"),
                DeliveryUnderWay = facts.Contains("under way"),
                SkipCooldown = facts.Contains("console"),
                SpotOverWater = facts.Contains("water"),
                SpotInOcean = facts.Contains("ocean"),
            };
            // This clears SpotClear. A row with both ocean and blocked still reports Sea, so the
            // sea is checked before a clear spot, just as carrying a staff is checked before being
            // indoors.
            if (facts.Contains("blocked")) given.SpotClear = false;
            if (facts.Contains("30 s ago")) given.SecondsSinceLast = 30d;
            if (facts.Contains("90 s ago")) given.SecondsSinceLast = 90d;

            SummonDecision decision = SummonRules.Decide(given);

            Assert.Equal(refusal, decision.Refusal);
            // With a one-minute cooldown, 30 s after the last summon leaves 60 − 30 = 30 s to
            // wait; every other refusal, and None, reports 0. SkipCooldown lets the same 30 s row
            // through, and 90 s is already past the minute.
            Assert.Equal(refusal == SummonRefusal.TooSoon ? 30d : 0d, decision.WaitSeconds, 3);
        }

        [Theory]
        [InlineData("forgive me, Allfather, for I have sinned!", true, SummonKind.Staff)]
        [InlineData("Forgiev me Allfater for I have sinned", true, SummonKind.Staff)]
        [InlineData("Forgive me Allfater for I hav sinned", true, SummonKind.Staff)]
        [InlineData("Forgive me Allfater for I hav sined", true, SummonKind.None)]
        [InlineData("Forgive me Allfather for what I'm about to do", true, SummonKind.BigStaff)]
        [InlineData("Forgive me Allfather for what I am about to d", true, SummonKind.BigStaff)]
        [InlineData("Forgive me Allfather for what I am about to do", false, SummonKind.None)]
        [InlineData("I have sinned", true, SummonKind.None)]
        public void A_line_is_taken_for_the_phrase_it_is_at_most_two_letters_off(string said, bool bigEnabled, SummonKind kind)
        {
            // Case and punctuation are ignored, and the whole line may be two letters off in
            // total. Allfater and hav make two; adding sined makes three, which fails. Forgiev
            // together with Allfater still passes, so a swapped pair counts as one. The big phrase
            // counts only when bigEnabled is true.
            Assert.Equal(kind, SummonRules.Asked(said, SummonRules.DefaultPhrase, BigNuke.DefaultPhrases, bigEnabled));
        }

        /// <summary>No staff in the inventory and no wait left, whatever earlier tests did.</summary>
        private static void EmptyHands()
        {
            Player player = World.Host.Player;
            // ToArray copies the items first, so removing from the inventory does not disturb the
            // loop. An item without a drop prefab gets an empty name and is kept.
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToArray())
            {
                string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
                if (name == Content.StaffName || name == Content.BigStaffName)
                {
                    player.GetInventory().RemoveItem(item);
                }
            }
            // Removing this custom-data key clears the stored last summon, so a cooldown left by
            // an earlier test cannot refuse the next one.
            player.m_customData.Remove("wmd_summon_last");
        }

        /// <summary>Staffs of this kind standing in the world (marked so by the delivery) within 40 m of the player.</summary>
        private static int Standing(string name)
        {
            int count = 0;
            foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                ZNetView view = drop.GetComponent<ZNetView>();
                // Only drops whose ZDO holds a nonzero wmd_staff_stands value count, so other
                // staffs lying about are skipped. The 40 m limit is a full 3D distance.
                if (Utils.GetPrefabName(drop.gameObject) == name && view != null && view.IsValid()
                    && view.GetZDO().GetLong("wmd_staff_stands".GetStableHashCode(), 0L) != 0L
                    && Vector3.Distance(drop.transform.position, World.Host.Player.transform.position) < 40f)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>How far from the player, on the ground, the nearest staff of this kind lies.</summary>
        private static float Nearest(string name)
        {
            float away = float.MaxValue;
            foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                Vector3 offset = drop.transform.position - World.Host.Player.transform.position;
                // The height is zeroed, so only ground distance counts. Every drop of that name is
                // considered, marked or not, and float.MaxValue comes back when there is none,
                // which then fails the range check.
                offset.y = 0f;
                if (Utils.GetPrefabName(drop.gameObject) == name) away = Mathf.Min(away, offset.magnitude);
            }
            return away;
        }
    }
}
