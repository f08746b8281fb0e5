using System;

namespace WeaponsOfMassDestruction;

/// <summary>
/// Every decision that can be right or wrong without an arena: which creatures a blast
/// kills outright and which flinch, what a standing object does, whether the per-frame
/// budget allows another piece.  No Unity types, no ZoneSystem, no randomness - every
/// answer is a function of the numbers passed in.
/// </summary>
public static class BlastRules
{
    /// <summary>The push outside the damage ring reaches out to this multiple of the radius.</summary>
    public const float PushFactor = 1.5f;

    /// <summary>Outward speed of an object standing on the damage ring itself, metres per second.</summary>
    public const float ThrowSpeedNear = 22f;

    /// <summary>Outward speed of an object standing on the push ring, metres per second.</summary>
    public const float ThrowSpeedFar = 6f;

    /// <summary>Throw angle of a torn tree close to the blast, degrees above horizontal.</summary>
    public const float TreeThrowNear = 30f;

    /// <summary>Throw angle of a torn tree at the damage ring, degrees above horizontal.</summary>
    public const float TreeThrowFar = 8f;

    /// <summary>Up to this many pieces, a rock faces the blast as one.</summary>
    public const int SmallRockPieces = 12;

    /// <summary>A rock goes when the pressure passes this multiple of its piece health.</summary>
    public const float SmallRockPressure = 2f;

    /// <summary>One object in this many keeps its drops.</summary>
    public const int SparseDropsEvery = 4;

    /// <summary>The fraction of an effect's playing counted as used before a frame begins.</summary>
    public const float EffectHeadStart = 0.25f;

    /// <summary>The share of an effect's playing parked for a hit close to the blast, so far hits cannot use it up first.</summary>
    public const float EffectNearSideReserve = 0.1f;

    /// <summary>A frame always makes some progress, whatever its budget says.</summary>
    public const int MinPerFrame = 1;

    /// <summary>The most trees a blast fells, whatever the setting says.</summary>
    public const int MostFallenTrees = 10000;

    /// <summary>A frame may sit out the enemies' turn this many times before it must work.</summary>
    public const int MostFramesSatOut = 30;

    /// <summary>Wood.</summary>
    public const int MaterialWood = 0;

    /// <summary>Built stone.</summary>
    public const int MaterialStone = 1;

    /// <summary>Built iron.</summary>
    public const int MaterialIron = 2;

    /// <summary>Hardwood.</summary>
    public const int MaterialHardWood = 3;

    /// <summary>Marble.</summary>
    public const int MaterialMarble = 4;

    /// <summary>Ashstone.</summary>
    public const int MaterialAshstone = 5;

    /// <summary>Ancient.</summary>
    public const int MaterialAncient = 6;

    /// <summary>Built ice.</summary>
    public const int MaterialIce = 7;

    /// <summary>Built timberwood.</summary>
    public const int MaterialTimberwood = 8;

    /// <summary>A landmark's own hardness.</summary>
    public const float SceneryHealth = 1000f;

    /// <summary>The most a blast reaches for something that can move, metres.</summary>
    public const float LiveLimit = 200f;

    /// <summary>How far past the crater's reach the ground is still looked at, metres.</summary>
    public const float LiveMargin = 8f;

    /// <summary>The most damaged ring: nearer than this the blast takes nearly all of it.</summary>
    public static float VaporiseRadius(float blastRadius) => 0.4f * Radius(blastRadius);

    /// <summary>The widest push ring, before the normal falloff runs out.</summary>
    public static float PushRadius(float blastRadius) => Finite(PushFactor * Radius(blastRadius));

    /// <summary>The band a plain distance falls in for a blast of this normal radius.</summary>
    public static BlastBand BandAt(float blastRadius, float distance)
    {
        // The rings run from the middle out: Vaporise to 0.4R, Damage to R, Push to 1.5R. With R =
        // 50 the edges are 20, 50 and 75. A NaN distance fails every comparison and ends as None.
        float normal = Radius(blastRadius);
        if (normal <= 0f || distance < 0f || float.IsInfinity(distance)) return BlastBand.None;
        if (distance <= VaporiseRadius(normal)) return BlastBand.Vaporise;
        if (distance <= normal) return BlastBand.Damage;
        return distance <= PushRadius(normal) ? BlastBand.Push : BlastBand.None;
    }

    /// <summary>
    /// The distance inside which the blast clears the land: the whole Damage disc, or the
    /// whole vanish radius if the crater has not reached that far.
    /// </summary>
    public static float ClearRadius(float blastRadius, float craterReach)
    {
        // With R = 50 the vanish edge is 20. A crater reach of 35 gives 35, a reach of 10 gives
        // 20, and a reach of 80 gives 50.
        float normal = Radius(blastRadius);
        float vanish = VaporiseRadius(normal);
        // A missing, negative or infinite crater reach counts as none, which leaves just the
        // vanish radius.
        float reach = craterReach > 0f && !float.IsInfinity(craterReach) ? craterReach : 0f;
        if (reach > normal) reach = normal;
        return reach > vanish ? reach : vanish;
    }

    /// <summary>The band a distance falls in once the land the blast cleared is known.</summary>
    public static BlastBand BandAt(float blastRadius, float distance, float clearRadius)
    {
        BlastBand band = BandAt(blastRadius, distance);
        // Damage-band ground the crater already cleared is treated as Vaporise. The other bands
        // pass through unchanged.
        return band != BlastBand.Damage || distance > clearRadius ? band : BlastBand.Vaporise;
    }

    /// <summary>The fraction of full effect still left at a given range, over the two rings that do something.</summary>
    public static float Falloff(float blastRadius, float distance)
    {
        float normal = Radius(blastRadius);
        if (normal <= 0f || !(distance >= 0f)) return 0f;
        float vanish = VaporiseRadius(normal);
        if (distance <= vanish) return 1f;
        // Falloff is already zero at the damage ring, so the Push band gets no pressure or damage,
        // only a throw. With R = 50 at 35 m it is (50 - 35) / 30 = 0.5.
        return distance >= normal ? 0f : Clamp01((normal - distance) / (normal - vanish));
    }

    /// <summary>What a standing object's Destructible is given for a blast: the hit, squared-off falloff.</summary>
    public static float ObjectPressure(float blastRadius, float distance, float objectDamage)
    {
        float power = Falloff(blastRadius, distance);
        // Squaring makes the middle of the Damage band take a quarter of the hit, not half.
        return Amount(objectDamage) * power * power;
    }

    /// <summary>What a creature is dealt: the hit, falling away the same way.</summary>
    public static float CreatureDamage(float blastRadius, float distance, float creatureDamage)
    {
        // This is the same square as objects get, so at 35 m of R = 50 a creature takes 25% of the
        // hit.
        float power = Falloff(blastRadius, distance);
        return Amount(creatureDamage) * power * power;
    }

    /// <summary>The radius reached after a time, under the same shock formula the swarm uses.</summary>
    public static float ShockRadius(float blastRadius, float speed, float seconds) =>
        Finite(ShockFront.Radius(seconds, blastRadius, speed));

    /// <summary>The seconds since the fireball ignited before a distance is reached.</summary>
    public static float ArrivalTime(float blastRadius, float speed, float distance) =>
        ShockFront.Arrival(distance, blastRadius, speed);

    /// <summary>
    /// How fast something standing this far out is thrown outward, metres per second: fast
    /// near the damage ring and slowing to a walk at the push ring, nothing outside it.
    /// </summary>
    public static float ThrowSpeed(float blastRadius, float distance)
    {
        float normal = Radius(blastRadius);
        if (normal <= 0f || !(distance >= 0f)) return 0f;
        float vanish = VaporiseRadius(normal);
        float push = PushRadius(normal);
        if (distance > push) return 0f;
        // Unlike falloff, the speed runs on to the push ring. With R = 50 (vanish 20, push 75),
        // 47.5 m gives 22 - 16 × 0.5 = 14 m/s, 75 m gives 6 m/s, and anything beyond gives 0.
        return distance <= vanish
            ? ThrowSpeedNear
            : ThrowSpeedNear + (ThrowSpeedFar - ThrowSpeedNear)
                * Clamp01((distance - vanish) / (push - vanish));
    }

    /// <summary>How steep a thrown tree goes, by how far out it stood: steep close in, flat at the damage ring.</summary>
    public static float TreeDirScale(float blastRadius, float distance)
    {
        float normal = Radius(blastRadius);
        // Unusable input gets the flat angle, not zero.
        if (normal <= 0f || !(distance >= 0f)) return TreeThrowFar;
        float vanish = VaporiseRadius(normal);
        if (distance <= vanish) return TreeThrowNear;
        // With R = 50 a tree at 35 m goes at 30 - 22 × 0.5 = 19 degrees.
        return distance >= normal
            ? TreeThrowFar
            : TreeThrowNear + (TreeThrowFar - TreeThrowNear)
                * Clamp01((distance - vanish) / (normal - vanish));
    }

    /// <summary>The push a mass takes from a speed.</summary>
    public static float PushForce(float mass, float speed)
    {
        if (mass <= 0f || speed <= 0f) return 0f;
        // For example, a 10 kg mass at 14 m/s takes 0.8 × 10 × 14 = 112.
        float force = 0.8f * mass * speed;
        return float.IsInfinity(force) ? 0f : force;
    }

    /// <summary>How far a mass slides over its whole life under a constant push.</summary>
    public static float SlideDistance(float mass, float force)
    {
        if (mass <= 0f || force <= 0f || float.IsInfinity(mass)) return 0f;
        // For example, a force of 112 on 10 kg slides 5.6 m. An overflow gives zero, not infinity.
        float distance = 0.5f * force / mass;
        return float.IsInfinity(distance) ? 0f : distance;
    }

    /// <summary>How much of a blast's pressure a built material takes: wood everything, stone half.</summary>
    public static float MaterialFactor(int materialType)
    {
        // Any code not listed, Ancient among them, takes the default quarter.
        switch (materialType)
        {
            case MaterialWood: return 1f;
            case MaterialHardWood:
            case MaterialTimberwood: return 0.8f;
            case MaterialStone:
            case MaterialIce: return 0.5f;
            case MaterialIron:
            case MaterialMarble: return 0.35f;
            case MaterialAshstone: return 0.3f;
            default: return 0.25f;
        }
    }

    /// <summary>The hit a built piece's pressure is reported to its WearNTear.</summary>
    public static float PieceDamage(float pressure, int materialType) =>
        Amount(pressure) * MaterialFactor(materialType);

    /// <summary>What a blast does to a tree of a given hardness.</summary>
    public static BlastFate TreeFate(float pressure, float health) => Standing(pressure, health);

    /// <summary>What a blast does to a small plant of a given hardness.</summary>
    public static BlastFate SmallFate(float pressure, float health) => Standing(pressure, health);

    /// <summary>Prefab names of landmarks the scan treats as scenery.</summary>
    public static readonly string[] SceneryNames =
    {
        "SwampTree2", "SwampTree2_log", "SwampTree2_darkland", "StatueEvil", "YggdrasilRoot",
    };

    /// <summary>True for a prefab name the scan must not treat as rock or tree.</summary>
    public static bool IsScenery(string prefabName)
    {
        // The match is ordinal and case-sensitive, so the names must be spelled exactly as listed.
        if (string.IsNullOrEmpty(prefabName)) return false;
        foreach (string name in SceneryNames)
            if (string.Equals(name, prefabName, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>A landmark goes only when the hit would break it; otherwise it stays.</summary>
    public static BlastFate SceneryFate(float pressure, float health) =>
        Standing(pressure, health) == BlastFate.Break ? BlastFate.Remove : BlastFate.Leave;

    /// <summary>How many trees a blast may fell: zero turns falling off, and anything above the most is capped.</summary>
    public static int FallenTreeBudget(float setting)
    {
        if (!(setting > 0f)) return 0;
        // Rounds half up: 2.5 gives 3 and 2.4 gives 2. NaN fails the first test and gives zero.
        return setting >= MostFallenTrees ? MostFallenTrees : (int)(setting + 0.5f);
    }

    /// <summary>True while the tree at this index of the crash order falls rather than burns.</summary>
    public static bool TreeFalls(int index, int wouldFall, int budget) =>
        index >= 0 && index < wouldFall && budget > 0 && wouldFall - index <= budget;

    /// <summary>How many of the trees that would fall burn instead.</summary>
    public static int TreesBurnt(int wouldFall, int budget) =>
        wouldFall <= 0 ? 0 : budget > 0 ? (wouldFall > budget ? wouldFall - budget : 0) : wouldFall;

    /// <summary>What a blast does to a boulder: a small rock faces it as one, a bigger rock needs more pressure.</summary>
    public static BlastFate RockFate(int pieces, float pieceHealth, float pressure)
    {
        // A rock needs at least one piece to be judged at all.
        if (pieces < 1 || pieceHealth <= 0f || float.IsInfinity(pieceHealth) ||
            pressure <= 0f || float.IsInfinity(pressure))
            return BlastFate.Leave;
        // Up to 12 pieces, a rock goes above 2 × piece health. At 24 pieces it needs above 4 ×
        // piece health.
        float facing = pieces > SmallRockPieces ? pieces / (float)SmallRockPieces : 1f;
        return pressure > SmallRockPressure * pieceHealth * facing ? BlastFate.Remove : BlastFate.Leave;
    }

    /// <summary>
    /// The widest distance anything that can move is looked for with: the blast radius,
    /// but never beyond the live limit.
    /// </summary>
    public static float LiveRadius(float blastRadius)
    {
        float normal = Radius(blastRadius);
        // For example, a 300 m blast still looks for movers only within 200 m.
        return normal > LiveLimit ? LiveLimit : normal;
    }

    /// <summary>The widest distance anything that lives on the ground is looked for with: far enough to come back out of a crater.</summary>
    public static float GroundRadius(float blastRadius, float craterReach)
    {
        float near = LiveRadius(blastRadius);
        // Without a usable blast radius nothing is looked for, whatever the crater reach.
        if (near <= 0f) return 0f;
        // With a 300 m blast and a 250 m crater reach the ground is looked at to 258 m. A reach
        // below the live radius changes nothing.
        float reach = craterReach > 0f && !float.IsInfinity(craterReach) ? craterReach + LiveMargin : 0f;
        return reach > near ? reach : near;
    }

    /// <summary>
    /// True for a record the blast removes: a creature it kills, or an object in the
    /// Vaporise band or one the Damage band breaks.
    /// </summary>
    public static bool RecordGoes(RecordKind kind, BlastBand band, float objectDamage, float pressure,
        float health, int material, int rockPieces, float rockPieceHealth, float creatureDamage)
    {
        // && binds tighter than ||, so this rejects a None kind and also every band other than
        // Vaporise and Damage.
        if (kind == RecordKind.None || band != BlastBand.Vaporise && band != BlastBand.Damage) return false;
        if (kind == RecordKind.Creature)
            return Amount(creatureDamage) > 0f && health > 0f && !float.IsInfinity(health) && creatureDamage >= health;
        if (!(Amount(objectDamage) > 0f)) return false;
        // In the Vaporise band any object with a usable hit goes, whatever its health.
        if (band == BlastBand.Vaporise) return true;
        switch (kind)
        {
            case RecordKind.Tree:
            case RecordKind.Small:
                return Standing(pressure, health) == BlastFate.Break;
            case RecordKind.Rock:
                return RockFate(rockPieces, rockPieceHealth, pressure) == BlastFate.Remove;
            case RecordKind.Piece:
                // The material share comes off the pressure before it is compared with health.
                return Standing(PieceDamage(pressure, material), health) == BlastFate.Break;
            default: return false;
        }
    }

    /// <summary>True while a built piece may be dealt anything at all under the rule chosen.</summary>
    public static bool PieceAllowed(StructureRule rule, bool playerBuilt, bool inWard)
    {
        switch (rule)
        {
            case StructureRule.Everything: return true;
            case StructureRule.OutsideWards: return !inWard;
            case StructureRule.WorldOnly: return !playerBuilt && !inWard;
            // A rule not listed here protects everything.
            default: return false;
        }
    }

    /// <summary>What a blast does to one piece: left while the rule protects it, broken only when dealt enough.</summary>
    public static BlastFate PieceFate(StructureRule rule, bool playerBuilt, bool inWard, float dealt, float health) =>
        !PieceAllowed(rule, playerBuilt, inWard) ? BlastFate.Leave : Standing(dealt, health);

    /// <summary>True while a surviving tamed creature may be dealt damage or panicked, under the two rules together.</summary>
    public static bool TamedAllowed(StructureRule rule, bool spareTamed, bool inWard) =>
        !spareTamed || PieceAllowed(rule, true, inWard);

    /// <summary>True while a piece of scenery may be dealt anything, under the one rule it is judged by.</summary>
    public static bool SceneryAllowed(StructureRule rule, bool inWard) =>
        !inWard || rule == StructureRule.Everything;

    /// <summary>True for an object that still drops loot when a blast breaks it.</summary>
    public static bool KeepsDrops(DropsRule rule, int index)
    {
        switch (rule)
        {
            case DropsRule.Vanilla: return true;
            // Sparse keeps indices 0, 4, 8 and so on. A negative index never keeps its drops.
            case DropsRule.Sparse: return index >= 0 && index % SparseDropsEvery == 0;
            default: return false;
        }
    }

    /// <summary>
    /// How much of an effect's playing a frame may spend on one kind of hit: its rate for
    /// the whole reach, plus the head start for the ones already on their way.
    /// </summary>
    public static float EffectAllowance(float seconds, float perSecond)
    {
        float rate = Amount(perSecond);
        float span = seconds > 0f && !float.IsInfinity(seconds) ? seconds : 0f;
        // For example, 2 s at 10 per second allows 10 × 2.25 = 22.5. An overflow becomes MaxValue
        // rather than infinity.
        float result = rate * (span + EffectHeadStart);
        return float.IsInfinity(result) ? float.MaxValue : result;
    }

    /// <summary>True while a hit may take its effect, given this kind's allowance and how many it took already.</summary>
    public static bool KeepsEffect(int kept, float seconds, float perSecond, bool nearSide)
    {
        float allowance = EffectAllowance(seconds, perSecond);
        // A far-side hit gives up a tenth of a second's rate. At 10 per second, 22.5 drops to
        // 21.5, so 22 far hits pass against 23 near ones.
        if (!nearSide) allowance -= Amount(perSecond) * EffectNearSideReserve;
        return kept >= 0 && kept < allowance;
    }

    /// <summary>
    /// A per-blast number that ignores the order the players are in: start time, shooter
    /// and aim folded through a mixer, so two joins of one shot end in one state.
    /// </summary>
    public static long OrderId(double startTime, long shooter, float targetX, float targetY, float targetZ)
    {
        // Each input is folded in turn, so the same shot on every machine yields the same id.
        ulong mixed = 6290759430431331156UL;
        mixed = Mix(mixed ^ Bits(startTime));
        mixed = Mix(mixed ^ (ulong)shooter);
        mixed = Mix(mixed ^ Bits(targetX));
        mixed = Mix(mixed ^ Bits(targetY));
        mixed = Mix(mixed ^ Bits(targetZ));
        // The result is never zero.
        return mixed == 0 ? 5721412L : unchecked((long)mixed);
    }

    /// <summary>How long one frame may spend on a blast: a share of the frame time, kept between a floor and twice the setting.</summary>
    public static float FrameBudgetMs(float deltaSeconds, float setting)
    {
        // A missing setting means 4 ms. Any setting is held to 1..16 ms.
        float configured = setting > 0f && !float.IsInfinity(setting) ? setting : 4f;
        configured = configured < 1f ? 1f : configured > 16f ? 16f : configured;
        float floor = configured < 3f ? configured : 3f;
        float frame = 2f * configured;
        // 0.25 × seconds × 1000 is a quarter of the frame in milliseconds.
        float allowance = deltaSeconds > 0f && !float.IsInfinity(deltaSeconds)
            ? 0.25f * deltaSeconds * 1000f : 0f;
        // With setting 4 the result lies in 3..8. A 16 ms frame gives 4 ms, and a 100 ms frame
        // gives 25, held to 8.
        return allowance < floor ? floor : allowance > frame ? frame : allowance;
    }

    /// <summary>
    /// What is left of a frame after the milliseconds already spent on it, kept back from zero to
    /// the least the creatures are allowed - and never above the budget itself.
    /// </summary>
    public static float RestOfFrameMs(float budgetMs, float spentMs, float leastMs)
    {
        float budget = budgetMs > 0f && !float.IsInfinity(budgetMs) ? budgetMs : 0f;
        float least = leastMs > 0f && !float.IsInfinity(leastMs) ? leastMs : 0f;
        float spent = spentMs > 0f ? spentMs : 0f;
        // An infinite spend leaves nothing, so the least allowed is returned.
        float left = float.IsInfinity(spent) ? 0f : budget - spent;
        // With budget 8, spent 7 and least 2, the result is 2. A least above the budget gives the
        // budget.
        if (left < least) return least > budget ? budget : least;
        return left;
    }

    /// <summary>True while a frame that has spent its budget may still sit out this hand's, once more.</summary>
    public static bool SitsOut(float budgetMs, float spentMs, int satOut)
    {
        float budget = budgetMs > 0f && !float.IsInfinity(budgetMs) ? budgetMs : 0f;
        // A zero budget never sits out. After 30 sat-out frames a frame must work.
        return budget > 0f && spentMs >= budget && satOut >= 0 && satOut < MostFramesSatOut;
    }

    /// <summary>Breaks when the pressure reaches the health, weakens below it, and leaves anything with unusable numbers.</summary>
    private static BlastFate Standing(float pressure, float health)
    {
        if (!(pressure > 0f) || float.IsInfinity(pressure) ||
            !(health > 0f) || float.IsInfinity(health)) return BlastFate.Leave;
        // Pressure equal to health breaks the object.
        return pressure >= health ? BlastFate.Break : BlastFate.Weaken;
    }

    private static float Radius(float value) => !(value > 0f) || float.IsInfinity(value) ? 0f : value;

    private static float Amount(float value) => !(value > 0f) || float.IsInfinity(value) ? 0f : value;

    /// <summary>
    /// NaN maps to zero.
    /// </summary>
    private static float Clamp01(float value) => !(value > 0f) ? 0f : !(value < 1f) ? 1f : value;

    /// <summary>
    /// Only positive infinity is capped. Negative infinity passes through.
    /// </summary>
    private static float Finite(float value) => float.IsPositiveInfinity(value) ? float.MaxValue : value;

    /// <summary>
    /// All NaNs map to one pattern, and -0.0 and 0.0 both map to zero, so equal values always mix
    /// alike.
    /// </summary>
    private static ulong Bits(double value) => double.IsNaN(value) ? 0x7FF8000000000000UL :
        value == 0.0 ? 0UL : unchecked((ulong)BitConverter.DoubleToInt64Bits(value));

    /// <summary>
    /// The float bits are widened through uint, so a negative float does not sign-extend into the
    /// high word.
    /// </summary>
    private static ulong Bits(float value) => float.IsNaN(value) ? 0x7FC00000UL :
        value == 0f ? 0UL : unchecked((uint)BitConverter.ToInt32(BitConverter.GetBytes(value), 0));

    /// <summary>
    /// Each xor-shift and each odd multiply can be undone, so distinct inputs stay distinct.
    /// </summary>
    private static ulong Mix(ulong value)
    {
        value ^= value >> 30; value *= 0xBF58476D1CE4E5B9UL;
        value ^= value >> 27; value *= 0x94D049BB133111EBUL;
        value ^= value >> 31;
        return value;
    }
}
