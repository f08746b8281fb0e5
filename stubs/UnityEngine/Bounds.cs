// Stand-in for UnityEngine.Bounds: declarations the plug-in calls.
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
    public partial struct Bounds
    {
        public Bounds(Vector3 p0, Vector3 p1) { }
        public Vector3 center { get; set; }
        public bool Contains(Vector3 p0) { return default; }
        public void Encapsulate(Bounds p0) { }
        public void Encapsulate(Vector3 p0) { }
        public void Expand(float p0) { }
        public Vector3 extents { get; set; }
        public Vector3 max { get; set; }
        public Vector3 min { get; set; }
        public Vector3 size { get; set; }
    }
}
