/*
 * Drives the running world through console commands and checks both the text World.Play hands back
 * and what changed in the world. Each fact first moves the player with goto to its own spot, reads
 * the ground, stored health or objects there through the helpers at the end, runs its commands,
 * then reads again. Several commands can go into one World.Play call, and a following wait gives a
 * sweep or a dig time to finish before anything is measured. The theories call BlastRules and the
 * static helpers of Blast directly with fixed numbers and need no setup, save the near-area
 * theory, which needs the zone system.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace WeaponsOfMassDestruction.Tests
{
    /// <summary>
    /// The blast on the ground in the west, away from the spawn: wmd_scan by the house, wmd_boom
    /// by the trees, wmd_crater and wmd_uncrater on open ground, a rocket's blast at its impact;
    /// then the blast's own rules.
    /// </summary>
    public class BlastTests
    {
        /// <summary>
        /// The aim point is 70 m along +z from the player. Nothing may change: the health stored on
        /// every piece within 5 m of (-40, -40) and the ground at the aim point are read before and
        /// after all three scans and must match. The number of those pieces must also show up in
        /// the scan's text as the things inside a ward.
        /// </summary>
        [Fact]
        public void Wmd_scan_tells_what_a_blast_by_the_house_would_spare_and_changes_nothing()
        {
            World.Play("goto -55 -110");
            Aim(-55f, -40f);
            float ground = Ground(-55f, -40f);
            // Health sorts the pieces by position, so this reading and the one after the scans
            // compare piece by piece.
            float[] house = Health<WearNTear>(-40f, -40f, 5f);

            string said = World.Play("wmd_scan 20");
            string negative = World.Play("wmd_scan -5");
            string word = World.Play("wmd_scan x");

            // The pattern lets the hit point land a few metres off the aim spot: x from -59.9 to
            // -50.0, height in the thirties, z from -49.9 to -30.0.
            Assert.Matches(@"wmd_scan: a blast of radius 20 m under the crosshair at \(-5\d\.\d,3\d\.\d,-[34]\d\.\d\) on terrain, \d+\.\d m from you\. Nothing is changed\.", said);
            // For R = 20 the fireball reaches 0.4 R (8 m), damage R and push 1.5 R (30 m), the
            // same ratios the band theory checks at R = 50.
            Assert.Contains("blast: R=20 m, fireball to 8 m, damage to 20 m, push to 30 m;", said);
            Assert.Contains("0 player-built pieces and 0 world-built pieces by the StructureDamage setting (OutsideWards), " + house.Length + " things inside a ward", said);
            Assert.Contains("Wards: 1 active", said);
            Assert.Matches(@"crater: would be dug: .*; left alone: \d+ ward", said);
            Assert.Contains("wmd_scan: \"-5\" is not a radius. Use: wmd_scan [radius in metres]", negative);
            Assert.Contains("wmd_scan: \"x\" is not a radius.", word);
            // Guards the equality below: if no pieces were found, two empty arrays would match
            // whatever the scan did.
            Assert.True(house.Length >= 5);
            Assert.Equal(house, Health<WearNTear>(-40f, -40f, 5f));
            Assert.Equal(ground, Ground(-55f, -40f));
        }

        [Fact]
        public void Wmd_boom_sweep_breaks_the_trees_and_the_boar_in_reach_leaves_drops_and_the_ground_and_refuses_a_second()
        {
            // The aim point is 80 m along +z; the two trees lie about 35 m from it and the boar
            // about 24 m, all inside the 50 m radius.
            World.Play("goto -62 -60");
            Aim(-62f, 20f);
            float ground = Ground(-62f, 20f);
            TreeBase[] trees = Near<TreeBase>(-27f, 25f, 4f);
            Character boar = Near<Character>(-40f, 10f, 3f).Single();
            int wood = Wood();

            // Order matters: the bogus part is refused before anything starts, then the sweep
            // starts, and the immediate third call is refused because that sweep is still being
            // applied; the wait lets it finish before the checks.
            string bogus = World.Play("wmd_boom 50 bogus");
            string swept = World.Play("wmd_boom 50 sweep");
            string second = World.Play("wmd_boom 50");
            World.Play("wait 10");

            Assert.Contains("wmd_boom: \"bogus\" is neither a radius nor a part. Use: wmd_boom [radius in metres] [looks|sweep|crater|all]", bogus);
            Assert.Matches(@"wmd_boom: sweep, under the crosshair at \(-6\d\.\d,3\d\.\d,[12]\d\.\d\) on terrain, radius=50m, .*looks: not part of it; places taken: none; sweep: under way", swept);
            Assert.Contains("wmd_boom: the last blast is still being applied. Try again in a moment. (nothing done)", second);
            Assert.Equal(2, trees.Length);
            // Unity's == gives true for a destroyed object, which Assert.Null would not see, so
            // this shows each tree was destroyed.
            Assert.All(trees, tree => Assert.True(tree == null));
            Assert.True(boar == null || boar.IsDead());
            // Wood is counted near the aim point, so more than before means the felled trees left
            // drops.
            Assert.True(Wood() > wood);
            // Only the sweep was asked for, so the ground must not move.
            Assert.Equal(ground, Ground(-62f, 20f));
        }

        /// <summary>
        /// The aim point is 50 m along -z. Lip 15 m and depth 7.5 m are 0.6 and 0.3 of the 25 m
        /// radius, the same ratios as the rocket's 120 m and 60 m at R = 200; the centre must sink
        /// by 5 to 8 m, and ground 40 m from the centre, past the radius, must stay as it was.
        /// </summary>
        [Fact]
        public void Wmd_crater_digs_the_crater_far_off_and_only_within_its_reach()
        {
            World.Play("goto -190 -10");
            Aim(-190f, -60f);
            float middle = Ground(-190f, -60f);
            float outside = Ground(-190f, -100f);

            // The wait gives the dig time to finish before the ground is read.
            string said = World.Play("wmd_crater 25", "wait 3");

            Assert.Matches(@"wmd_crater: crater, under the crosshair at \(-190\.0,3\d\.\d,-[56]\d\.\d\) on terrain, radius=25m, 5\d\.\dm from the player: looks: not part of it; crater: lip 15\.0 m, 7\.5 m deep", said);
            Assert.InRange(Ground(-190f, -60f), middle - 8f, middle - 5f);
            Assert.Equal(outside, Ground(-190f, -100f));
        }

        /// <summary>
        /// A crater of radius 20 is dug at (-190, 60) and undone to three decimals; a second undo
        /// finds none and changes nothing. The crater is then dug again with the same look, the
        /// player steps back and clears radius 30 around (-190, 95), which spans 65 to 125 along z
        /// and so covers (-190, 70), 10 m from the centre.
        /// </summary>
        [Fact]
        public void Wmd_uncrater_puts_the_crater_back_says_nothing_done_where_none_is_and_clears_to_the_generated_ground()
        {
            World.Play("goto -190 100");
            Aim(-190f, 60f);
            float before = Ground(-190f, 60f);
            World.Play("wmd_crater 20", "wait 3");
            float dug = Ground(-190f, 60f);

            string back = World.Play("wmd_uncrater", "wait 3");
            float after = Ground(-190f, 60f);
            string again = World.Play("wmd_uncrater");
            World.Play("wmd_crater 20", "wait 3");
            float inside = Ground(-190f, 70f);
            World.Play("goto -190 130");
            Aim(-190f, 95f);
            string cleared = World.Play("wmd_uncrater 30", "wait 3");

            // At the crater test's depth of 0.3 R, a 20 m crater is about 6 m deep, more than the
            // 4 m asked here.
            Assert.True(dug < before - 4f);
            Assert.Contains("wmd_uncrater: ground put back at", back);
            Assert.Matches(@"undone: the ground and its paint in \d+ zone\(s\) are exactly as they were before it\.", back);
            Assert.Equal(before, after, 3);
            Assert.Contains("wmd_uncrater: NOTHING DONE at", again);
            Assert.Contains("no crater of this session lies under that point, and no radius was given to clear", again);
            Assert.Contains("is back to what the world generated", cleared);
            // inside was read before the clear, so the ground there must have risen by more than 1
            // m and end at the generated height to two decimals.
            Assert.True(inside < Ground(-190f, 70f) - 1f);
            Assert.Equal(WorldGenerator.instance.GetHeight(-190f, 70f), Ground(-190f, 70f), 2);
        }

        /// <summary>
        /// Look 270 0 faces -x at level, so the target 400 m off is (-800, 0). With R = 200 the
        /// crater is 60 m deep, so the ground must end 50 to 60.5 m below where it was; the 40 s
        /// wait covers the 17 s flight and the dig.
        /// </summary>
        [Fact]
        public void A_rocket_fired_far_west_goes_off_at_its_impact_with_its_zones_held_and_its_crater_can_be_put_back()
        {
            World.Play("goto -400 0");
            float before = Ground(-800f, 0f);

            string fired = World.Play("look 270 0", "wmd_launch 400");
            string landed = World.Play("wait 40");
            float dug = Ground(-800f, 0f);
            World.Play("goto -560 0");
            // Aims at the height the ground had before, so the crosshair ray goes on into the
            // crater, which wmd_uncrater needs under the point, as the nothing-done reply in the
            // uncrater test shows.
            Aim(-800f, 0f, before);
            string back = World.Play("wmd_uncrater", "wait 3");

            Assert.Contains("wmd_launch: Rocket called in. Target at 400 m.", fired);
            Assert.Matches(@"\[Blast\] #\d+ scheduled \(a rocket\): R=200 m at \(-800\.0, 3\d\.\d, 0\.0\) in 17\.00 s, all, crater Bowl, id [0-9A-F]+; far zones: \d+ zones held", fired);
            Assert.Matches(@"\[Flight\] impact at \(-800\.0, 3\d\.\d, 0\.0\) after 17\.00 s", landed);
            Assert.Matches(@"\[Blast\] #\d+ \(a rocket\) at \(-800\.0, 3\d\.\d, 0\.0\) R=200 id=[0-9A-F]+, all: looks: the fireball, the mushroom cloud on \(.*; sweep: under way; dug: crater under way: lip 120\.0 m, 60\.0 m deep", landed);
            Assert.InRange(dug, before - 60.5f, before - 50f);
            Assert.Contains("wmd_uncrater: ground put back at", back);
            Assert.Equal(before, Ground(-800f, 0f), 3);
        }

        // ----- the rules

        [Theory]
        [InlineData(20f, 0f, BlastBand.Vaporise)]
        [InlineData(20.5f, 0f, BlastBand.Damage)]
        [InlineData(34f, 35f, BlastBand.Vaporise)]
        [InlineData(36f, 35f, BlastBand.Damage)]
        [InlineData(60f, 80f, BlastBand.Push)]
        [InlineData(75f, 0f, BlastBand.Push)]
        [InlineData(75.5f, 0f, BlastBand.None)]
        [InlineData(-1f, 0f, BlastBand.None)]
        public void A_distance_falls_in_its_band_and_ground_the_crater_cleared_counts_as_the_fireball(float distance, float craterReach, BlastBand band)
        {
            // With R = 50 the fireball reaches 20 m and push 75 m, both edges inclusive, and a
            // negative distance is in no band. A 35 m crater widens the fireball to 34 m but not
            // 36 m, yet with an 80 m crater 60 m is still Push, so the cleared radius stays below
            // 60 m there.
            float clear = BlastRules.ClearRadius(50f, craterReach);

            Assert.Equal(band, BlastRules.BandAt(50f, distance, clear));
        }

        [Theory]
        [InlineData(StructureRule.OutsideWards, true, true, 500f, BlastFate.Leave)]
        [InlineData(StructureRule.OutsideWards, true, false, 500f, BlastFate.Break)]
        [InlineData(StructureRule.OutsideWards, true, false, 100f, BlastFate.Weaken)]
        [InlineData(StructureRule.WorldOnly, true, false, 500f, BlastFate.Leave)]
        [InlineData(StructureRule.WorldOnly, false, false, 500f, BlastFate.Break)]
        [InlineData(StructureRule.Everything, true, true, 400f, BlastFate.Break)]
        [InlineData(StructureRule.None, false, false, 500f, BlastFate.Leave)]
        public void A_built_piece_is_spared_by_the_structure_rule_and_otherwise_breaks_when_dealt_its_health(StructureRule rule, bool playerBuilt, bool inWard, float dealt, BlastFate fate)
        {
            // The piece's health is 400 in every row: 500 breaks it, 100 only weakens it, and
            // exactly 400 breaks it under Everything. OutsideWards spares a piece inside a ward,
            // WorldOnly spares player-built ones and None spares all.
            Assert.Equal(fate, BlastRules.PieceFate(rule, playerBuilt, inWard, dealt, 400f));
        }

        [Theory]
        [InlineData(12, 201f, BlastFate.Remove)]
        [InlineData(12, 200f, BlastFate.Leave)]
        [InlineData(24, 401f, BlastFate.Remove)]
        [InlineData(0, 1000f, BlastFate.Leave)]
        public void A_rock_goes_past_twice_its_piece_health_and_a_big_one_needs_more(int pieces, float pressure, BlastFate fate)
        {
            // Piece health is 100: twelve pieces give way past 200 but not at 200, twenty-four
            // give way at 401, and a rock of no pieces stays even at 1000.
            Assert.Equal(fate, BlastRules.RockFate(pieces, 100f, pressure));
        }

        [Theory]
        [InlineData(0, 5, 2, false)]
        [InlineData(3, 5, 2, true)]
        [InlineData(5, 5, 2, false)]
        [InlineData(0, 5, 0, false)]
        public void Only_the_outermost_trees_within_the_budget_fall(int index, int wouldFall, int budget, bool falls)
        {
            // With 5 trees that would fall and a budget of 2, index 3 falls while 0 and 5 do not;
            // 5 less the 2 felled leaves 3 burnt, and a budget of 0 burns all 5.
            Assert.Equal(falls, BlastRules.TreeFalls(index, wouldFall, budget));
            Assert.Equal(budget > 0 ? 3 : 5, BlastRules.TreesBurnt(wouldFall, budget));
        }

        [Theory]
        [InlineData(9.9f, 200f, false)]
        [InlineData(10f, 200f, true)]
        [InlineData(0.4f, 10f, false)]
        [InlineData(0.5f, 10f, true)]
        public void A_rocket_arms_past_a_twentieth_of_its_blast_radius(float flown, float radius, bool arms)
        {
            // Radius 200 arms at 10 m flown and radius 10 at 0.5 m, the boundary itself counting
            // as armed.
            Assert.Equal(arms, Blast.Arms(flown, radius));
        }

        [Theory]
        [InlineData(2, 2, true, true)]
        [InlineData(2, 2, false, false)]
        [InlineData(2, 1, false, true)]
        [InlineData(3, 0, true, false)]
        public void The_near_area_is_a_square_in_the_classic_mode_and_a_disc_otherwise(int dx, int dz, bool classic, bool near)
        {
            // Read only so that the host exists before ZoneSystem.instance is handed to
            // InNearArea.
            _ = World.Host;
            var reference = new Vector2s(-2, 0);

            // Offsets are from the reference zone (-2, 0) with a near distance of 2: (2, 2) is
            // near only in the classic square, (2, 1) is near in the disc as well, and (3, 0) lies
            // beyond even the square.
            Assert.Equal(near, Blast.InNearArea(ZoneSystem.instance, reference, new SimulationDistance(2, 4, classic), new Vector2s(-2 + dx, dz)));
        }

        [Theory]
        [InlineData(BlastParts.All, "all")]
        [InlineData(BlastParts.Sweep | BlastParts.Crater, "sweep+crater")]
        [InlineData(BlastParts.None, "none")]
        [InlineData((BlastParts)15, "all")]
        public void The_parts_of_a_blast_are_named_as_wmd_boom_takes_them(BlastParts parts, string name)
        {
            // Combined parts are joined with +, and a raw 15 is named all just as BlastParts.All
            // is.
            Assert.Equal(name, Blast.PartsName(parts));
        }

        // ----- helpers

        /// <summary>Turns the player's look onto the ground at that spot (or that height there), from where they stand.</summary>
        private static void Aim(float x, float z, float? height = null)
        {
            // Yaw comes from atan2(dx, dz), so 0 faces +z and 90 faces +x: from (-190, -10) toward
            // (-190, -60) dx is 0 and dz -50, giving 180. Pitch is positive when the target lies
            // below the eye.
            Vector3 eye = World.Host.Player.m_eye.position;
            float dx = x - eye.x;
            float dz = z - eye.z;
            float yaw = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
            float pitch = Mathf.Atan2(eye.y - (height ?? Ground(x, z)), Mathf.Sqrt(dx * dx + dz * dz)) * Mathf.Rad2Deg;
            // Invariant formatting writes the numbers with a decimal point whatever the machine's
            // culture.
            World.Play(FormattableString.Invariant($"look {yaw} {pitch}"));
        }

        private static float Ground(float x, float z)
        {
            return ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));
        }

        private static T[] Near<T>(float x, float z, float within) where T : Component
        {
            // Distance is measured flat, ignoring height, and a distance equal to within still
            // counts; the order of the results is not fixed.
            return Object.FindObjectsByType<T>(FindObjectsSortMode.None)
                .Where(one => Flat(one.transform.position, x, z) <= within)
                .ToArray();
        }

        private static float[] Health<T>(float x, float z, float within) where T : Component
        {
            // Sorting by x then z gives two readings of the same pieces the same order; a piece
            // with no stored health reads -1.
            return Near<T>(x, z, within).OrderBy(one => one.transform.position.x).ThenBy(one => one.transform.position.z)
                .Select(one => one.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, -1f)).ToArray();
        }

        private static int Wood()
        {
            // Counts the stacks of wood lying within 120 m of the point the wmd_boom test aims at.
            return Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(drop => drop.m_itemData.m_shared.m_name == "$item_wood" && Flat(drop.transform.position, -62f, 20f) < 120f)
                .Sum(drop => drop.m_itemData.m_stack);
        }

        private static float Flat(Vector3 at, float x, float z)
        {
            float dx = at.x - x;
            float dz = at.z - z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
