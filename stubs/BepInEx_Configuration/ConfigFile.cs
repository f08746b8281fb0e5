// Stand-in for BepInEx.Configuration.ConfigFile: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        public ConfigEntry<T> Bind<T>(string p0, string p1, T p2, ConfigDescription p3) { return default; }
        public ConfigEntry<T> Bind<T>(string p0, string p1, T p2, string p3) { return default; }
    }
}
