// Stand-in for Valheim.DamageText: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class DamageText : MonoBehaviour
{
    public static DamageText instance { get; set; }
    public float m_maxTextDistance;
}
