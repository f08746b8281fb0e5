// Stand-in for BepInEx.Paths: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BepInEx
{
    public static partial class Paths
    {
        public static string ConfigPath { get; set; }
        public static string GameRootPath { get; set; }
    }
}
