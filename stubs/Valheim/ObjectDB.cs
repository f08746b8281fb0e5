// Stand-in for Valheim.ObjectDB: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; set; }
    public GameObject GetItemPrefab(string p0) { return default; }
}
