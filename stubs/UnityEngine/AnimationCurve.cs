// Stand-in for UnityEngine.AnimationCurve: declarations the plug-in calls.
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
    public partial class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] p0) { }
        public static AnimationCurve Linear(float p0, float p1, float p2, float p3) { return default; }
        public int length { get; set; }
        public void SmoothTangents(int p0, float p1) { }
    }
}
