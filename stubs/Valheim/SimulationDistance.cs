// Stand-in for Valheim's SimulationDistance: how many zones around a player are simulated near and far.

public partial struct SimulationDistance
{
    public SimulationDistance(int nearSimulationDistance, int farSimulationDistance, bool isClassic)
    {
        NearSimulationDistance = nearSimulationDistance;
        FarSimulationDistance = farSimulationDistance;
        IsClassic = isClassic;
    }

    /// <summary>Zones around the reference zone whose objects are built and simulated.</summary>
    public int NearSimulationDistance { get; set; }

    /// <summary>Zones around the reference zone whose distant objects are kept.</summary>
    public int FarSimulationDistance { get; set; }

    /// <summary>True for the classic square area, false for a disc.</summary>
    public bool IsClassic { get; set; }

    /// <summary>Whether a zone dx, dz away from the reference zone lies within the given distance.</summary>
    internal bool Within(int dx, int dz, int distance)
    {
        if (IsClassic || distance == 0)
        {
            return System.Math.Abs(dx) <= distance && System.Math.Abs(dz) <= distance;
        }
        return dx * dx + dz * dz <= distance * distance;
    }
}
