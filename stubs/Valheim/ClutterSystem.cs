// Stand-in for Valheim.ClutterSystem: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance { get; set; }
    public void ResetGrass(Vector3 p0, float p1) { }
}
