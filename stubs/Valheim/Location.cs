// Stand-in for Valheim.Location: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class Location : MonoBehaviour
{
    public float GetMaxRadius() { return default; }
    public float m_exteriorRadius;
    public bool m_hasInterior;
    public bool m_noBuild;
}
