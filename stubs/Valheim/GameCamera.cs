// Stand-in for Valheim.GameCamera: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; set; }
    public void AddShake(Vector3 p0, float p1, float p2, bool p3) { }
    public float m_shakeFreq;
    public Camera m_skyCamera;
}
