// Stand-in for Valheim.Utils: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public static partial class Utils
{
    public static byte[] Compress(byte[] p0) { return default; }
    public static byte[] Decompress(byte[] p0) { return default; }
    public static Camera GetMainCamera() { return default; }
    public static string GetPrefabName(GameObject p0) { return default; }
}
