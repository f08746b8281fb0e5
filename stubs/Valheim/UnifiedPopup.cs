// Stand-in for Valheim.UnifiedPopup: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class UnifiedPopup : MonoBehaviour
{
    public static bool IsAvailable() { return default; }
    public static void Pop() { }
    public static void Push(PopupBase p0) { }
}
