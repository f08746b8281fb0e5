// Stand-in for Valheim.EnvMan: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; set; }
    public Vector3 GetWindDir() { return default; }
    public float GetWindIntensity() { return default; }
}
