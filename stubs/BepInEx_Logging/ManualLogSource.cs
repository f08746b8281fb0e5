// Stand-in for BepInEx.Logging.ManualLogSource: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        public void LogError(object p0) { }
        public void LogInfo(object p0) { }
        public void LogWarning(object p0) { }
    }
}
