// Stand-in for Valheim.Game: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class Game : MonoBehaviour
{
    public static Game instance { get; set; }
    public static bool IsPaused() { return default; }
    public static float m_eitrRate;
    public static int m_worldLevel;
    public string m_StartLocation;
    public float m_worldLevelMineHPMultiplier;
}
