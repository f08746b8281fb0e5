// Stand-in for Valheim.Minimap: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance { get; set; }
    public static bool IsOpen() { return default; }
    public Minimap.PinData AddPin(Vector3 p0, Minimap.PinType p1, string p2, bool p3, bool p4, long p5 = default, PlatformUserID p6 = default) { return default; }
    public void RemovePin(Minimap.PinData p0) { }
    public void SetMapMode(Minimap.MapMode p0) { }
    public enum MapMode
    {
        Large, Small
    }
    public partial class PinData
    {
    }
    public enum PinType
    {
        Icon3
    }
}
