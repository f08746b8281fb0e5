// Stand-in for Valheim.PrivateArea: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class PrivateArea : MonoBehaviour
{
    public static bool CheckAccess(Vector3 p0, float p1 = default, bool p2 = default, bool p3 = default) { return default; }
    public Character.Faction m_ownerFaction;
    public float m_radius;
}
