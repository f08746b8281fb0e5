// Stand-in for Valheim's Floating: the liquid level under a point, which is the sea everywhere here.
using UnityEngine;

public partial class Floating : MonoBehaviour
{
    /// <summary>The water level of the zone system (30 in the game), with no waves.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    }
}
