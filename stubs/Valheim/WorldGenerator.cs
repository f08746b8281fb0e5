// Stand-in for Valheim's WorldGenerator: the world's untouched ground height and biome at any point.
using System;
using UnityEngine;

public partial class WorldGenerator
{
    public WorldGenerator()
    {
        instance = this;
    }

    public static WorldGenerator instance { get; set; }

    /// <summary>The ground height at (x, z) when set by the host; otherwise gentle land about 40 m high.</summary>
    public Func<float, float, float> HeightFunction;

    /// <summary>No part of this world is the Deep North.</summary>
    public static bool IsDeepnorth(float x, float y) => false;

    /// <summary>Ocean where the ground is under the water level, Meadows elsewhere.</summary>
    public Heightmap.Biome GetBiome(Vector3 point)
    {
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        return GetHeight(point.x, point.z) < water ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;
    }

    public float GetHeight(float wx, float wy)
    {
        if (HeightFunction != null)
        {
            return HeightFunction(wx, wy);
        }
        return 40f + 2f * MathF.Sin(wx * 0.027f) * MathF.Cos(wy * 0.023f) + 0.8f * MathF.Sin((wx - wy) * 0.061f);
    }
}
