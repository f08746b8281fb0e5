// Stand-in for Valheim.ZRoutedRpc: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; set; }
    public void InvokeRoutedRPC(long p0, string p1, params object[] p2) { }
    public void Register<T>(string p0, Action<long, T> p1) { }
}
