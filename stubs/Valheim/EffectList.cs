// Stand-in for Valheim.EffectList: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class EffectList
{
    public EffectList() { }
    public GameObject[] Create(Vector3 p0, Quaternion p1, Transform p2 = default, float p3 = default, int p4 = default) { return default; }
    public EffectList.EffectData[] m_effectPrefabs;
    public partial class EffectData
    {
            public bool m_enabled;
            public GameObject m_prefab;
    }
}
