// Stand-in for Valheim.ZDOVars: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public static partial class ZDOVars
{
    public static int s_creator;
    public static int s_enabled;
    public static int s_health;
    public static int s_items;
    public static int s_level;
    public static int s_maxHealth;
    public static int s_picked;
    public static int s_tamed;
    public static int s_TCData;
}
