// Stand-in for Valheim.SimulationDistance: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial struct SimulationDistance
{
    public SimulationDistance(int p0, int p1, bool p2) { }
    public int FarSimulationDistance { get; set; }
    public bool IsClassic { get; set; }
    public int NearSimulationDistance { get; set; }
}
