using System;
using System.Collections.Generic;

namespace WeaponsOfMassDestruction;

/// <summary>
/// A lot of ground on the crater grid, named by two whole coordinates.
/// </summary>
public readonly struct CraterZone : IEquatable<CraterZone>
{
    /// <summary>The first coordinate of the lot.</summary>
    public readonly int X;

    /// <summary>The second coordinate of the lot.</summary>
    public readonly int Z;

    /// <summary>The lot named by its two coordinates.</summary>
    public CraterZone(int x, int z)
    {
        // Any pair of ints names a lot. Nothing is range-checked.
        X = x;
        Z = z;
    }

    /// <summary>True for the same lot as another.</summary>
    public bool Equals(CraterZone other) => X == other.X && Z == other.Z;

    /// <inheritdoc/>
    public override bool Equals(object obj) => obj is CraterZone z && Equals(z);

    /// <inheritdoc/>
    public override int GetHashCode() => unchecked((X * 397) ^ Z);

    /// <inheritdoc/>
    public override string ToString() =>
        "(" + X.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", "
            + Z.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
}

/// <summary>
/// The parameters of one blast's crater: its middle, its radii, its depth and rim, and
/// what lies past the crest.  Radii are in metres.
/// </summary>
public readonly struct CraterShape
{
    /// <summary>The crater's middle, where east runs with x and north with z.</summary>
    public readonly double CenterX;

    /// <summary>The crater's middle, north and south.</summary>
    public readonly double CenterZ;

    /// <summary>The whole blast radius, metres.</summary>
    public readonly double BlastRadius;

    /// <summary>The lip's first rise at the floor's edge.</summary>
    public readonly double LipRadius;

    /// <summary>The deepest a bowl cuts below the land.</summary>
    public readonly double Depth;

    /// <summary>The flat bottom's radius; zero for a lip-only crater.</summary>
    public readonly double FloorRadius;

    /// <summary>The crest's height above the old ground.</summary>
    public readonly double RimHeight;

    /// <summary>The crest's radius.</summary>
    public readonly double CrestRadius;

    /// <summary>Where the last of the rise runs out to zero.</summary>
    public readonly double OuterRadius;

    /// <summary>The seed of the crater's variation.</summary>
    public readonly int Seed;

    /// <summary>What happens past the crest.</summary>
    public readonly CraterKind Kind;

    /// <summary>
    /// This is null for a plain bowl made through the short constructor.
    /// </summary>
    internal readonly TerraceField Terraces;

    /// <summary>
    /// This form always makes a Bowl without terraces.
    /// </summary>
    internal CraterShape(double centerX, double centerZ, double blastRadius, double lipRadius, double depth,
        double floorRadius, double rimHeight, double crestRadius, double outerRadius, int seed) : this(centerX, centerZ,
        blastRadius, lipRadius, depth, floorRadius, rimHeight, crestRadius, outerRadius, seed,
        CraterKind.Bowl, null) { }

    /// <summary>
    /// Values are stored as given, with no check that the radii are ordered or the depth positive.
    /// </summary>
    internal CraterShape(double centerX, double centerZ, double blastRadius, double lipRadius, double depth,
        double floorRadius, double rimHeight, double crestRadius, double outerRadius, int seed, CraterKind kind,
        TerraceField terraces)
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
        Kind = kind;
        Terraces = terraces;
    }

    /// <summary>True when the crater has no depth.</summary>
    public bool IsEmpty => !(Depth > 0.0);
}

/// <summary>
/// What the crater pass intends to do across one area of terrain, before a single
/// vertex is touched: the same facts the applied pass counts.
/// </summary>
public sealed class CraterPlan
{
    /// <summary>Ground left alone because of a sacred disc.</summary>
    public const int BySacred = 0;

    /// <summary>Ground left alone because of a ward.</summary>
    public const int ByWard = 1;

    /// <summary>Ground left alone because of a location.</summary>
    public const int ByLocation = 2;

    /// <summary>Ground left alone because it lies under water.</summary>
    public const int ByWater = 3;

    /// <summary>Ground left alone because of a shield.</summary>
    public const int ByShield = 4;

    /// <summary>How many reasons there are.</summary>
    public const int Reasons = 5;

    /// <summary>The grid the plan was made for.</summary>
    public CraterGrid Grid;

    /// <summary>Every vertex the grid holds.</summary>
    public int Vertices;

    /// <summary>Vertices the pass would lower.</summary>
    public int Lowered;

    /// <summary>Vertices the lip would raise.</summary>
    public int Raised;

    /// <summary>The largest downward change, in metres.</summary>
    public float Deepest;

    /// <summary>The largest upward change, in metres.</summary>
    public float Highest;

    /// <summary>Texels the pass would paint.</summary>
    public int Texels;

    /// <summary>Texels painted to dirt.</summary>
    public int Dirt;

    /// <summary>Texels painted to burnt ground.</summary>
    public int Burnt;

    /// <summary>Texels whose layer could not be named.</summary>
    public int Unknown;

    /// <summary>Texels the pass would leave unpainted.</summary>
    public int Unpainted;

    /// <summary>Texels left alone, by the reason that left them.</summary>
    public readonly int[] LeftAlone = new int[Reasons];

    /// <summary>Texels whose strength was dropped by each reason.</summary>
    public readonly int[] Faded = new int[Reasons];

    /// <summary>The reasons that mask the plan's area.</summary>
    public readonly List<int> MaskedBy = new List<int>();
}
