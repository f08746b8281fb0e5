/*
 * Holds the blast's arithmetic as pure static rules, a per-frame walker over shock arrivals, and a
 * fixed crater description. BlastRules maps a radius and a distance to a band (vaporise within 0.4
 * of the radius, damage up to it, push up to 1.5 times it), then to falloff, pressure, throw
 * speeds, fates, drop and effect quotas, a launch id and frame budgets. Its guards turn NaN,
 * negative and infinite inputs into zero or a neutral answer. SweepProgress expects arrivals in
 * ascending order, because Take stops at the first one still in the future. BeginFrame resets the
 * per-frame count that Take's budget check reads, and EndFrame reports when arrivals and passes
 * are all done.
 */
namespace WeaponsOfMassDestruction
{
    using System;
    using System.Collections.Generic;
    using Jotunn.Managers;
    using UnityEngine;

    // The blast's decisions, each a pure function of the numbers every peer shares.
    public static class BlastRules
    {
        /// <summary>
        /// The push band reaches 1.5 times the blast radius: a radius of 50 pushes out to 75.
        /// </summary>
        public const float PushFactor = 1.5f;
        public const float ThrowSpeedNear = 22f;
        public const float ThrowSpeedFar = 6f;
        public const float TreeThrowNear = 30f;
        public const float TreeThrowFar = 8f;
        /// <summary>
        /// RockFate leaves the threshold unscaled up to this many pieces and scales it linearly
        /// past them.
        /// </summary>
        public const int SmallRockPieces = 12;
        public const float SmallRockPressure = 2f;
        /// <summary>
        /// Sparse drops keep indices 0, 4, 8 and so on.
        /// </summary>
        public const int SparseDropsEvery = 4;
        public const float EffectHeadStart = 0.25f;
        public const float EffectNearSideReserve = 0.1f;
        public const int MinPerFrame = 1;
        public const int MostFallenTrees = 10000;
        public const int MostFramesSatOut = 30;
        /// <summary>
        /// MaterialFactor matches these ids; Ancient has no case of its own and falls to the
        /// default factor.
        /// </summary>
        public const int MaterialWood = 0;
        public const int MaterialStone = 1;
        public const int MaterialIron = 2;
        public const int MaterialHardWood = 3;
        public const int MaterialMarble = 4;
        public const int MaterialAshstone = 5;
        public const int MaterialAncient = 6;
        public const int MaterialIce = 7;
        public const int MaterialTimberwood = 8;
        /// <summary>
        /// Radii up to this pass through LiveRadius unchanged.
        /// </summary>
        public const float LiveLimit = 200f;
        public const float LiveMargin = 8f;

        public static float VaporiseRadius(float blastRadius) => 0.4f * Radius(blastRadius);

        public static float PushRadius(float blastRadius) => Finite(PushFactor * Radius(blastRadius));

        /// <summary>
        /// For a radius of 50: distance 15 is Vaporise (at most 20), 40 is Damage, 70 is Push (at
        /// most 75), and 80 is None. The negated comparisons also send NaN to None.
        /// </summary>
        public static BlastBand BandAt(float blastRadius, float distance)
        {
            float radius = Radius(blastRadius);
            if (!(radius > 0f) || !(distance >= 0f) || float.IsInfinity(distance)) return BlastBand.None;
            if (distance <= VaporiseRadius(radius)) return BlastBand.Vaporise;
            if (distance <= radius) return BlastBand.Damage;
            return distance <= PushRadius(radius) ? BlastBand.Push : BlastBand.None;
        }

        /// <summary>
        /// The crater reach is clamped between the vaporise radius and the blast radius. With
        /// radius 50: a reach of 35 gives 35, 10 gives 20, and 80 gives 50. NaN or a negative reach
        /// counts as 0.
        /// </summary>
        public static float ClearRadius(float blastRadius, float craterReach)
        {
            float radius = Radius(blastRadius);
            float vaporise = VaporiseRadius(radius);
            float reach = craterReach > 0f && !float.IsInfinity(craterReach) ? craterReach : 0f;
            if (reach > radius) reach = radius;
            return reach > vaporise ? reach : vaporise;
        }

        /// <summary>
        /// Only Damage is promoted to Vaporise inside the clear radius; Push and None pass through
        /// unchanged.
        /// </summary>
        public static BlastBand BandAt(float blastRadius, float distance, float clearRadius)
        {
            BlastBand band = BandAt(blastRadius, distance);
            return band == BlastBand.Damage && distance <= clearRadius ? BlastBand.Vaporise : band;
        }

        /// <summary>
        /// The falloff is 1 out to the vaporise edge and falls linearly to 0 at the radius. With
        /// radius 50 and distance 35, it is (50 − 35) / (50 − 20) = 0.5.
        /// </summary>
        public static float Falloff(float blastRadius, float distance)
        {
            float radius = Radius(blastRadius);
            if (!(radius > 0f) || !(distance >= 0f)) return 0f;
            float vaporise = VaporiseRadius(radius);
            if (distance <= vaporise) return 1f;
            if (distance >= radius) return 0f;
            return Clamp01((radius - distance) / (radius - vaporise));
        }

        /// <summary>
        /// The falloff is squared, so distance 35 at radius 50 delivers 0.25 of the damage: 400
        /// becomes 100.
        /// </summary>
        public static float ObjectPressure(float blastRadius, float distance, float objectDamage)
        {
            float falloff = Falloff(blastRadius, distance);
            return Amount(objectDamage) * falloff * falloff;
        }

        public static float CreatureDamage(float blastRadius, float distance, float creatureDamage)
        {
            float falloff = Falloff(blastRadius, distance);
            return Amount(creatureDamage) * falloff * falloff;
        }

        /// <summary>
        /// Finite turns an infinite shock radius into float.MaxValue.
        /// </summary>
        public static float ShockRadius(float blastRadius, float speed, float seconds) =>
            Finite(ShockFront.Radius(seconds, blastRadius, speed));

        public static float ArrivalTime(float blastRadius, float speed, float distance) =>
            ShockFront.Arrival(distance, blastRadius, speed);

        /// <summary>
        /// The throw speed is 22 inside the vaporise radius and falls to 6 at the push edge, then
        /// drops to 0 beyond it. With radius 50 (vaporise 20, push 75), distance 47.5 is halfway
        /// and gives 14.
        /// </summary>
        public static float ThrowSpeed(float blastRadius, float distance)
        {
            float radius = Radius(blastRadius);
            if (!(radius > 0f) || !(distance >= 0f)) return 0f;
            float vaporise = VaporiseRadius(radius);
            float push = PushRadius(radius);
            if (distance > push) return 0f;
            if (distance <= vaporise) return ThrowSpeedNear;
            return ThrowSpeedNear + (ThrowSpeedFar - ThrowSpeedNear) * Clamp01((distance - vaporise) / (push - vaporise));
        }

        /// <summary>
        /// This interpolates from 30 to 8 across the vaporise-to-radius span, not out to the push
        /// edge. Bad input gets the far value of 8.
        /// </summary>
        public static float TreeDirScale(float blastRadius, float distance)
        {
            float radius = Radius(blastRadius);
            if (!(radius > 0f) || !(distance >= 0f)) return TreeThrowFar;
            float vaporise = VaporiseRadius(radius);
            if (distance <= vaporise) return TreeThrowNear;
            if (distance >= radius) return TreeThrowFar;
            return TreeThrowNear + (TreeThrowFar - TreeThrowNear) * Clamp01((distance - vaporise) / (radius - vaporise));
        }

        /// <summary>
        /// Mass 10 at speed 14 gives 0.8 × 10 × 14 = 112; an overflow gives 0.
        /// </summary>
        public static float PushForce(float mass, float speed)
        {
            if (!(mass > 0f) || !(speed > 0f)) return 0f;
            float force = 0.8f * mass * speed;
            return float.IsInfinity(force) ? 0f : force;
        }

        /// <summary>
        /// A force of 112 on mass 10 slides 0.5 × 112 / 10 = 5.6.
        /// </summary>
        public static float SlideDistance(float mass, float force)
        {
            if (!(mass > 0f) || !(force > 0f) || float.IsInfinity(mass)) return 0f;
            float slide = 0.5f * force / mass;
            return float.IsInfinity(slide) ? 0f : slide;
        }

        public static float MaterialFactor(int materialType)
        {
            switch (materialType)
            {
                case MaterialWood:
                    return 1f;
                case MaterialHardWood:
                case MaterialTimberwood:
                    return 0.8f;
                case MaterialStone:
                case MaterialIce:
                    return 0.5f;
                case MaterialIron:
                case MaterialMarble:
                    return 0.35f;
                case MaterialAshstone:
                    return 0.3f;
                default:
                    return 0.25f;
            }
        }

        /// <summary>
        /// Negative, NaN or infinite pressure deals nothing; otherwise the pressure is scaled by
        /// the material's factor.
        /// </summary>
        public static float PieceDamage(float pressure, int materialType) =>
            Amount(pressure) * MaterialFactor(materialType);

        /// <summary>
        /// Trees and small objects share Standing: break at or above health, otherwise weaken.
        /// </summary>
        public static BlastFate TreeFate(float pressure, float health) => Standing(pressure, health);

        public static BlastFate SmallFate(float pressure, float health) => Standing(pressure, health);

        /// <summary>
        /// The setting rounds half up (2.5 gives 3, 2.4 gives 2). The cap also catches infinity,
        /// and NaN or negative settings give 0.
        /// </summary>
        public static int FallenTreeBudget(float setting)
        {
            if (!(setting > 0f)) return 0;
            if (setting >= MostFallenTrees) return MostFallenTrees;
            return (int)(setting + 0.5f);
        }

        /// <summary>
        /// Only the last `budget` indices fall: with 10 that would fall and a budget of 3, indices
        /// 7, 8 and 9 fall.
        /// </summary>
        public static bool TreeFalls(int index, int wouldFall, int budget) =>
            index >= 0 && index < wouldFall && budget > 0 && wouldFall - index <= budget;

        /// <summary>
        /// This is the complement of TreeFalls: 10 with a budget of 3 burns 7, and a budget of 0
        /// burns all 10.
        /// </summary>
        public static int TreesBurnt(int wouldFall, int budget)
        {
            if (wouldFall <= 0) return 0;
            if (budget <= 0) return wouldFall;
            return wouldFall <= budget ? 0 : wouldFall - budget;
        }

        /// <summary>
        /// A rock goes when the pressure exceeds twice the piece health, scaled past 12 pieces.
        /// With 24 pieces at health 50, the threshold is 2 × 50 × 2 = 200.
        /// </summary>
        public static BlastFate RockFate(int pieces, float pieceHealth, float pressure)
        {
            if (pieces < 1 || !(pieceHealth > 0f) || float.IsInfinity(pieceHealth)
                || !(pressure > 0f) || float.IsInfinity(pressure))
            {
                return BlastFate.Leave;
            }
            float scale = pieces > SmallRockPieces ? pieces / (float)SmallRockPieces : 1f;
            return pressure > SmallRockPressure * pieceHealth * scale ? BlastFate.Remove : BlastFate.Leave;
        }

        /// <summary>
        /// Above 200 the radius is capped at the larger of 200 and the crater reach plus 8, but
        /// never grows past the radius itself. Radius 500 with reach 250 gives 258.
        /// </summary>
        public static float LiveRadius(float blastRadius, float craterReach)
        {
            float radius = Radius(blastRadius);
            if (!(radius > LiveLimit)) return radius;
            float reach = craterReach > 0f && !float.IsInfinity(craterReach) ? craterReach + LiveMargin : 0f;
            float limit = reach > LiveLimit ? reach : LiveLimit;
            return limit < radius ? limit : radius;
        }

        /// <summary>
        /// This predicts removal without touching the world. A creature goes only when the creature
        /// damage reaches its health. In the vaporise band any object with positive damage goes; in
        /// the damage band the outcome depends on its kind's fate rule, and Push or None never
        /// removes anything.
        /// </summary>
        public static bool RecordGoes(RecordKind kind, BlastBand band, float objectDamage, float pressure, float health,
            int material, int rockPieces, float rockPieceHealth, float creatureDamage)
        {
            if (kind == RecordKind.None || band != BlastBand.Vaporise && band != BlastBand.Damage) return false;
            if (kind == RecordKind.Creature)
            {
                return Amount(creatureDamage) > 0f && health > 0f && !float.IsInfinity(health) && creatureDamage >= health;
            }
            if (!(Amount(objectDamage) > 0f)) return false;
            if (band == BlastBand.Vaporise) return true;
            switch (kind)
            {
                case RecordKind.Tree:
                case RecordKind.Small:
                    return Standing(pressure, health) == BlastFate.Break;
                case RecordKind.Rock:
                    return RockFate(rockPieces, rockPieceHealth, pressure) == BlastFate.Remove;
                case RecordKind.Piece:
                    return Standing(PieceDamage(pressure, material), health) == BlastFate.Break;
                default:
                    return false;
            }
        }

        /// <summary>
        /// An unrecognised rule allows nothing.
        /// </summary>
        public static bool PieceAllowed(StructureRule rule, bool playerBuilt, bool inWard)
        {
            switch (rule)
            {
                case StructureRule.Everything:
                    return true;
                case StructureRule.OutsideWards:
                    return !inWard;
                case StructureRule.WorldOnly:
                    return !playerBuilt && !inWard;
                default:
                    return false;
            }
        }

        public static BlastFate PieceFate(StructureRule rule, bool playerBuilt, bool inWard, float dealt, float health) =>
            PieceAllowed(rule, playerBuilt, inWard) ? Standing(dealt, health) : BlastFate.Leave;

        /// <summary>
        /// Tamed creatures to be spared are judged as if player-built.
        /// </summary>
        public static bool TamedAllowed(StructureRule rule, bool spareTamed, bool inWard) =>
            !spareTamed || PieceAllowed(rule, true, inWard);

        public static bool SceneryAllowed(StructureRule rule, bool inWard) =>
            !inWard || rule == StructureRule.Everything;

        /// <summary>
        /// Sparse keeps every fourth drop and Vanilla keeps all of them; any other rule keeps none.
        /// </summary>
        public static bool KeepsDrops(DropsRule rule, int index)
        {
            if (rule == DropsRule.Sparse) return index >= 0 && index % SparseDropsEvery == 0;
            return rule == DropsRule.Vanilla;
        }

        /// <summary>
        /// The allowance is the rate times the elapsed time plus the 0.25 s head start: 20 per
        /// second at 1 s allows 25. An overflow saturates to MaxValue.
        /// </summary>
        public static float EffectAllowance(float seconds, float perSecond)
        {
            float rate = Amount(perSecond);
            float time = seconds > 0f && !float.IsInfinity(seconds) ? seconds : 0f;
            float allowance = rate * (time + EffectHeadStart);
            return float.IsInfinity(allowance) ? float.MaxValue : allowance;
        }

        /// <summary>
        /// The far side gives up 0.1 s worth of rate, so at 20 per second its allowance at 1 s is
        /// 23. Here kept counts effects already shown.
        /// </summary>
        public static bool KeepsEffect(int kept, float seconds, float perSecond, bool nearSide)
        {
            float allowance = EffectAllowance(seconds, perSecond);
            if (!nearSide) allowance -= Amount(perSecond) * EffectNearSideReserve;
            return kept >= 0 && kept < allowance;
        }

        /// <summary>
        /// Each field is folded in through Mix, so peers hashing the same order get the same id.
        /// The Bits helpers make ±0 and every NaN hash alike, and a zero hash is replaced with a
        /// fixed nonzero id.
        /// </summary>
        public static long OrderId(double startTime, long shooter, float targetX, float targetY, float targetZ)
        {
            ulong hash = 6290759430431331156UL;
            hash = Mix(hash ^ Bits(startTime));
            hash = Mix(hash ^ (ulong)shooter);
            hash = Mix(hash ^ Bits(targetX));
            hash = Mix(hash ^ Bits(targetY));
            hash = Mix(hash ^ Bits(targetZ));
            return hash == 0UL ? 5721412L : (long)hash;
        }

        /// <summary>
        /// The setting defaults to 4 and is clamped to 1–16. The result is a quarter of the frame
        /// time, bounded below by the smaller of the setting and 3, and above by twice the setting.
        /// At 10 fps with a setting of 4, the quarter is 25 ms, so it is capped at 8.
        /// </summary>
        public static float FrameBudgetMs(float deltaSeconds, float setting)
        {
            float asked = setting > 0f && !float.IsInfinity(setting) ? setting : 4f;
            asked = asked < 1f ? 1f : asked > 16f ? 16f : asked;
            float least = asked < 3f ? asked : 3f;
            float most = 2f * asked;
            float share = deltaSeconds > 0f && !float.IsInfinity(deltaSeconds) ? 0.25f * deltaSeconds * 1000f : 0f;
            if (share < least) return least;
            return share > most ? most : share;
        }

        /// <summary>
        /// This returns what is left of the budget, but never less than the floor unless the budget
        /// itself is smaller. Budget 8, spent 7, floor 2 gives 2.
        /// </summary>
        public static float RestOfFrameMs(float budgetMs, float spentMs, float leastMs)
        {
            float budget = budgetMs > 0f && !float.IsInfinity(budgetMs) ? budgetMs : 0f;
            float least = leastMs > 0f && !float.IsInfinity(leastMs) ? leastMs : 0f;
            float spent = spentMs > 0f ? spentMs : 0f;
            float rest = float.IsInfinity(spent) ? 0f : budget - spent;
            if (rest > least) return rest;
            return least < budget ? least : budget;
        }

        /// <summary>
        /// A frame sits out only once the budget is spent, and at most 30 frames in a row.
        /// </summary>
        public static bool SitsOut(float budgetMs, float spentMs, int satOut)
        {
            float budget = budgetMs > 0f && !float.IsInfinity(budgetMs) ? budgetMs : 0f;
            return budget > 0f && spentMs >= budget && satOut >= 0 && satOut < MostFramesSatOut;
        }

        /// <summary>
        /// NaN, infinity, zero or a negative on either side leaves the object untouched.
        /// </summary>
        private static BlastFate Standing(float pressure, float health)
        {
            if (!(pressure > 0f) || float.IsInfinity(pressure) || !(health > 0f) || float.IsInfinity(health))
            {
                return BlastFate.Leave;
            }
            return pressure >= health ? BlastFate.Break : BlastFate.Weaken;
        }

        private static float Radius(float value) => value > 0f && !float.IsInfinity(value) ? value : 0f;

        private static float Amount(float value) => value > 0f && !float.IsInfinity(value) ? value : 0f;

        /// <summary>
        /// NaN falls to 0 here.
        /// </summary>
        private static float Clamp01(float value)
        {
            if (!(value > 0f)) return 0f;
            return value < 1f ? value : 1f;
        }

        private static float Finite(float value) => float.IsPositiveInfinity(value) ? float.MaxValue : value;

        /// <summary>
        /// Zero is mapped to 0 so that −0 and +0 hash the same, and every NaN shares one bit
        /// pattern.
        /// </summary>
        private static ulong Bits(double value)
        {
            if (double.IsNaN(value)) return 0x7FF8000000000000UL;
            return value != 0d ? (ulong)BitConverter.DoubleToInt64Bits(value) : 0UL;
        }

        private static ulong Bits(float value)
        {
            if (float.IsNaN(value)) return 0x7FC00000UL;
            return value != 0f ? (uint)BitConverter.ToInt32(BitConverter.GetBytes(value), 0) : 0UL;
        }

        /// <summary>
        /// Alternating shifts and multiplies spread each input bit across the whole word.
        /// </summary>
        private static ulong Mix(ulong value)
        {
            value ^= value >> 30;
            value *= 13787848793156543929UL;
            value ^= value >> 27;
            value *= 10723151780598845931UL;
            value ^= value >> 31;
            return value;
        }
    }

    // Walks the arrivals in time order, a few per frame, and says when a sweep pass is due.
    public sealed class SweepProgress
    {
        public const float PassEvery = 0.1f;

        /// <summary>
        /// These trailing passes run after the edge time, so objects reached late still get swept.
        /// </summary>
        private static readonly float[] LastPasses = { 0.3f, 0.6f, 1.2f };

        private readonly float[] m_arrivals;
        private readonly int m_inFireball;
        private int m_next;
        private int m_pass;
        private int m_takenThisFrame;
        private float m_seconds;
        private bool m_innerDone;
        private readonly List<float> m_passes = new List<float>();

        /// <summary>
        /// Regular passes run every 0.1 s from i = 1 up to one short of the ceiling of edge / 0.1,
        /// capped at 100000. The three trailing passes then follow the edge by 0.3, 0.6 and 1.2 s.
        /// </summary>
        public SweepProgress(float[] arrivals, int inFireball, float edgeSeconds)
        {
            m_arrivals = arrivals ?? new float[0];
            // The fireball count is clamped to 0..Count so FireballJustEmptied can always fire.
            m_inFireball = inFireball < 0 ? 0 : inFireball > m_arrivals.Length ? m_arrivals.Length : inFireball;
            float edge = edgeSeconds > 0f && !float.IsInfinity(edgeSeconds) ? edgeSeconds : 0f;
            int count = (int)Math.Min(100000d, Math.Ceiling((double)(edge / PassEvery)));
            for (int i = 1; i < count; i++)
            {
                m_passes.Add(i * PassEvery);
            }
            foreach (float last in LastPasses)
            {
                m_passes.Add(edge + last);
            }
        }

        public int Count => m_arrivals.Length;
        public int Handled => m_next;
        public int Current => m_next - 1;
        public bool AllHandled => m_next >= m_arrivals.Length;
        public bool InnerDone => m_innerDone;
        public float Seconds => m_seconds;
        public int PassesRun { get; private set; }
        public float WorstLag { get; private set; }

        /// <summary>
        /// Time only moves forward; NaN and infinity are ignored because the comparisons fail for
        /// them.
        /// </summary>
        public void BeginFrame(float seconds)
        {
            if (seconds > m_seconds && !float.IsInfinity(seconds)) m_seconds = seconds;
            m_takenThisFrame = 0;
        }

        /// <summary>
        /// The first arrival in a frame is always taken even over budget, so every frame makes
        /// progress. After a true result, Current indexes the arrival just taken.
        /// </summary>
        public bool Take(double spentMs, float budgetMs)
        {
            if (m_next >= m_arrivals.Length || m_arrivals[m_next] > m_seconds) return false;
            if (m_takenThisFrame >= 1 && spentMs > budgetMs) return false;
            m_next++;
            m_takenThisFrame++;
            return true;
        }

        /// <summary>
        /// This is true exactly once, when the handled count reaches the fireball count. With a
        /// count of 0 it fires on the first call.
        /// </summary>
        public bool FireballJustEmptied()
        {
            if (m_innerDone || m_next < m_inFireball) return false;
            m_innerDone = true;
            return true;
        }

        /// <summary>
        /// Overdue passes collapse into one. If time jumps from 0.15 to 0.45, the passes at 0.2,
        /// 0.3 and 0.4 are skipped past and one true is returned.
        /// </summary>
        public bool PassDue()
        {
            if (m_pass >= m_passes.Count || m_seconds < m_passes[m_pass]) return false;
            while (m_pass < m_passes.Count && m_seconds >= m_passes[m_pass])
            {
                m_pass++;
            }
            PassesRun++;
            return true;
        }

        /// <summary>
        /// WorstLag records how far the clock has run past the next unhandled arrival. If the
        /// passes run out while arrivals remain, another pass is appended 0.3 s ahead, so a final
        /// pass follows them.
        /// </summary>
        public bool EndFrame()
        {
            if (m_next < m_arrivals.Length)
            {
                float lag = m_seconds - m_arrivals[m_next];
                if (lag > WorstLag) WorstLag = lag;
            }
            if (m_pass < m_passes.Count) return false;
            if (m_next >= m_arrivals.Length) return true;
            m_passes.Add(m_seconds + LastPasses[0]);
            return false;
        }
    }

    /// <summary>
    /// An immutable crater record; the constructor copies each argument unchanged.
    /// </summary>
    public readonly struct CraterShape
    {
        public readonly double CenterX;
        public readonly double CenterZ;
        public readonly double BlastRadius;
        public readonly double LipRadius;
        public readonly double Depth;
        public readonly double FloorRadius;
        public readonly double RimHeight;
        public readonly double CrestRadius;
        public readonly double OuterRadius;
        public readonly int Seed;

        internal CraterShape(double centerX, double centerZ, double blastRadius, double lipRadius, double depth,
            double floorRadius, double rimHeight, double crestRadius, double outerRadius, int seed)
        {
            CenterX = centerX;
            CenterZ = centerZ;
            BlastRadius = blastRadius;
            LipRadius = lipRadius;
            Depth = depth;
            FloorRadius = floorRadius;
            RimHeight = rimHeight;
            CrestRadius = crestRadius;
            OuterRadius = outerRadius;
            Seed = seed;
        }

        /// <summary>
        /// NaN depth also counts as empty.
        /// </summary>
        public bool IsEmpty => !(Depth > 0d);
    }
}
