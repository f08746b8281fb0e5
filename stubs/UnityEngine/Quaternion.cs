// Stand-in for UnityEngine.Quaternion: declarations the plug-in calls.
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
    public partial struct Quaternion
    {
        public Quaternion(float p0, float p1, float p2, float p3) { }
        public static float Angle(Quaternion p0, Quaternion p1) { return default; }
        public static Quaternion AngleAxis(float p0, Vector3 p1) { return default; }
        public static float Dot(Quaternion p0, Quaternion p1) { return default; }
        public static Quaternion Euler(Vector3 p0) { return default; }
        public static Quaternion Euler(float p0, float p1, float p2) { return default; }
        public static Quaternion FromToRotation(Vector3 p0, Vector3 p1) { return default; }
        public static Quaternion identity { get => default; set { } }
        public static Quaternion Inverse(Quaternion p0) { return default; }
        public static Quaternion LookRotation(Vector3 p0) { return default; }
        public static Quaternion LookRotation(Vector3 p0, Vector3 p1) { return default; }
        public static Quaternion RotateTowards(Quaternion p0, Quaternion p1, float p2) { return default; }
        public static Quaternion Slerp(Quaternion p0, Quaternion p1, float p2) { return default; }
        public static Quaternion SlerpUnclamped(Quaternion p0, Quaternion p1, float p2) { return default; }
        public static Quaternion operator *(Quaternion p0, Quaternion p1) => default;
        public static Vector3 operator *(Quaternion p0, Vector3 p1) => default;
        public float w { get; set; }
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }
    }
}
