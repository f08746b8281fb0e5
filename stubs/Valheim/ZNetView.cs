// Stand-in for Valheim.ZNetView: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class ZNetView : MonoBehaviour
{
    public static void FinishGhostInit() { }
    public static bool m_forceDisableInit;
    public static void StartGhostInit() { }
    public void ClaimOwnership() { }
    public ZDO GetZDO() { return default; }
    public bool HasOwner() { return default; }
    public bool IsOwner() { return default; }
    public bool IsValid() { return default; }
}
