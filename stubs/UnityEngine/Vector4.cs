// Stand-in for UnityEngine.Vector4: declarations the plug-in calls.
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
    public partial struct Vector4
    {
        public Vector4(float p0, float p1, float p2, float p3) { }
        public static Vector4 operator +(Vector4 p0, Vector4 p1) => default;
        public static implicit operator Vector2(Vector4 v) => default;
        public static implicit operator Vector3(Vector4 v) => default;
        public static Vector4 operator *(Vector4 p0, float p1) => default;
        public float w { get; set; }
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }
    }
}
