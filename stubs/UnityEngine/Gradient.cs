// Stand-in for UnityEngine.Gradient: declarations the plug-in calls.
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
    public partial class Gradient
    {
        public Gradient() { }
        public GradientAlphaKey[] alphaKeys { get; set; }
        public GradientColorKey[] colorKeys { get; set; }
        public GradientMode mode { get; set; }
        public void SetKeys(GradientColorKey[] p0, GradientAlphaKey[] p1) { }
    }
}
