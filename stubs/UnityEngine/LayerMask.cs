// Stand-in for UnityEngine.LayerMask: declarations the plug-in calls.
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
    public partial struct LayerMask
    {
        public static int GetMask(params string[] p0) { return default; }
        public static string LayerToName(int p0) { return default; }
        public static int NameToLayer(string p0) { return default; }
    }
}
