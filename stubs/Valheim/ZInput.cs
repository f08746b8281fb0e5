// Stand-in for Valheim.ZInput: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class ZInput
{
    public static bool GetButton(string p0) { return default; }
    public static bool GetButtonDown(string p0) { return default; }
    public static bool GetKey(KeyCode p0, bool p1 = default) { return default; }
    public static bool GetKeyDown(KeyCode p0, bool p1 = default) { return default; }
    public static bool GetMouseButton(int p0) { return default; }
    public static bool GetMouseButtonDown(int p0) { return default; }
    public static bool GetMouseButtonUp(int p0) { return default; }
    public static float GetMouseScrollWheel() { return default; }
    public static Vector3 pointerPosition { get; set; }
}
