// Stand-in for Valheim.DropTable: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class DropTable
{
    public List<GameObject> GetDropList() { return default; }
    public bool IsEmpty() { return default; }
    public float m_dropChance;
    public int m_dropMax;
    public int m_dropMin;
}
