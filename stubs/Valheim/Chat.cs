// Stand-in for Valheim.Chat: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class Chat : Terminal
{
    public static Chat instance { get; set; }
    public bool HasFocus() { return default; }
}
