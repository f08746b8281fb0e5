// Stand-in for UnityEngine.Random: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace UnityEngine
{
    public static partial class Random
    {
        public static Vector3 insideUnitSphere { get; set; }
        public static float Range(float p0, float p1) { return default; }
        public static float value { get; set; }
    }
}
