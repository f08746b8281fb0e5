// Stand-in for UnityEngine.Matrix4x4: declarations the plug-in calls.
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
    public partial struct Matrix4x4
    {
        public static Matrix4x4 operator *(Matrix4x4 p0, Matrix4x4 p1) => default;
        public Vector3 MultiplyPoint3x4(Vector3 p0) { return default; }
        public Vector3 MultiplyVector(Vector3 p0) { return default; }
    }
}
