// Stand-in for UnityEngine.Keyframe: declarations the plug-in calls.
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
    public partial struct Keyframe
    {
        public Keyframe(float p0, float p1) { }
        public Keyframe(float p0, float p1, float p2, float p3) { }
    }
}
