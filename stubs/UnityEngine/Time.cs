// Stand-in for UnityEngine.Time: declarations the plug-in calls.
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
    public static partial class Time
    {
        public static float deltaTime { get; set; }
        public static float fixedDeltaTime { get; set; }
        public static double fixedTimeAsDouble { get; set; }
        public static int frameCount { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static float time { get; set; }
        public static double timeAsDouble { get; set; }
        public static float timeScale { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float unscaledTime { get; set; }
    }
}
