// Stand-in for Valheim.ZDOMan: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class ZDOMan
{
    public static long GetSessionID() { return default; }
    public static ZDOMan instance { get; set; }
    public void DestroyZDO(ZDO p0) { }
    public void FindSectorObjects(Vector2s p0, SimulationDistance p1, List<ZDO> p2, List<ZDO> p3) { }
}
