// Stand-in for Valheim.Heightmap: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class Heightmap : MonoBehaviour
{
    public static void ApplySettingsOnAll() { }
    public static Heightmap FindHeightmap(Vector3 p0) { return default; }
    public static List<IMonoUpdater> Instances { get; set; }
    public TerrainComp GetAndCreateTerrainCompiler() { return default; }
    public float GetHeight(int p0, int p1) { return default; }
    public Color GetPaintMask(int p0, int p1) { return default; }
    public Texture2D GetPaintMask() { return default; }
    public bool IsDistantLod { get; set; }
    public float m_scale;
    public int m_width;
    public void Poke(int p0, bool p1) { }
    public enum Biome
    {
        Ocean
    }
}
