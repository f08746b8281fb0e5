// Stand-in for Valheim.Floating: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 p0, float p1 = default, LiquidType p2 = default) { return default; }
}
