// Stand-in for Valheim.TerrainComp: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class TerrainComp : MonoBehaviour
{
    public static TerrainComp FindTerrainCompiler(Vector3 p0) { return default; }
    public bool IsOwner() { return default; }
}
