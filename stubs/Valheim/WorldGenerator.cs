// Stand-in for Valheim.WorldGenerator: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class WorldGenerator
{
    public static WorldGenerator instance { get; set; }
    public static bool IsDeepnorth(float p0, float p1) { return default; }
    public Heightmap.Biome GetBiome(Vector3 p0) { return default; }
    public float GetHeight(float p0, float p1) { return default; }
}
