// Stand-in for Valheim.TreeLog: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class TreeLog : MonoBehaviour
{
    public EffectList m_destroyedEffect;
    public DropTable m_dropWhenDestroyed;
    public Transform[] m_subLogPoints;
    public GameObject m_subLogPrefab;
}
