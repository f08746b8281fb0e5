// Stand-in for BepInEx.Configuration.ConfigDescription: declarations the plug-in calls.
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
    public partial class ConfigDescription
    {
        public ConfigDescription(string p0, AcceptableValueBase p1 = default, params object[] p2) { }
        public AcceptableValueBase AcceptableValues { get; set; }
    }
}
