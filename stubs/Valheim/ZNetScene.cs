// Stand-in for Valheim.ZNetScene: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; set; }
    public void Destroy(GameObject p0) { }
    public ZNetView FindInstance(ZDO p0) { return default; }
    public GameObject GetPrefab(int p0) { return default; }
    public GameObject GetPrefab(string p0) { return default; }
    public bool OutsideActiveArea(Vector3 p0) { return default; }
}
