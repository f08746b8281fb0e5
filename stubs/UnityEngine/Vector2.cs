// Stand-in for UnityEngine.Vector2: declarations the plug-in calls.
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
    public partial struct Vector2
    {
        public Vector2(float p0, float p1) { }
        public static float Dot(Vector2 p0, Vector2 p1) { return default; }
        public static Vector2 one { get => default; set { } }
        public static Vector2 zero { get => default; set { } }
        public static Vector2 operator +(Vector2 p0, Vector2 p1) => default;
        public static Vector2 operator *(Vector2 p0, float p1) => default;
        public static Vector2 operator -(Vector2 p0, Vector2 p1) => default;
        public static Vector2 operator -(Vector2 p0) => default;
        public float magnitude { get; set; }
        public Vector2 normalized { get => default; set { } }
        public float x { get; set; }
        public float y { get; set; }
    }
}
