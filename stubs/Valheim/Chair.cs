// Stand-in for Valheim.Chair: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class Chair : MonoBehaviour
{
    public string m_attachAnimation;
    public Transform m_attachPoint;
}
