// Stand-in for Valheim.Vector2s: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial struct Vector2s
{
    public Vector2s(int p0, int p1) { }
    public short x { get; set; }
    public short y { get; set; }
}
