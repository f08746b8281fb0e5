// Stand-in for UnityEngine.Rect: declarations the plug-in calls.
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
    public partial struct Rect
    {
        public Rect(float p0, float p1, float p2, float p3) { }
        public float height { get; set; }
        public float width { get; set; }
        public float x { get; set; }
        public float y { get; set; }
    }
}
