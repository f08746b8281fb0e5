// Stand-in for UnityEngine.Vector3: declarations the plug-in calls.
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
    public partial struct Vector3
    {
        public Vector3(float p0, float p1, float p2) { }
        public static float Angle(Vector3 p0, Vector3 p1) { return default; }
        public static Vector3 back { get => default; set { } }
        public static Vector3 Cross(Vector3 p0, Vector3 p1) { return default; }
        public static float Distance(Vector3 p0, Vector3 p1) { return default; }
        public static float Dot(Vector3 p0, Vector3 p1) { return default; }
        public static Vector3 down { get => default; set { } }
        public static Vector3 forward { get => default; set { } }
        public static Vector3 Lerp(Vector3 p0, Vector3 p1, float p2) { return default; }
        public static Vector3 LerpUnclamped(Vector3 p0, Vector3 p1, float p2) { return default; }
        public static Vector3 MoveTowards(Vector3 p0, Vector3 p1, float p2) { return default; }
        public static Vector3 one { get => default; set { } }
        public static Vector3 ProjectOnPlane(Vector3 p0, Vector3 p1) { return default; }
        public static Vector3 right { get => default; set { } }
        public static Vector3 RotateTowards(Vector3 p0, Vector3 p1, float p2, float p3) { return default; }
        public static Vector3 Scale(Vector3 p0, Vector3 p1) { return default; }
        public static float SignedAngle(Vector3 p0, Vector3 p1, Vector3 p2) { return default; }
        public static Vector3 up { get => default; set { } }
        public static Vector3 zero { get => default; set { } }
        public static Vector3 operator +(Vector3 p0, Vector3 p1) => default;
        public static Vector3 operator /(Vector3 p0, float p1) => default;
        public static bool operator ==(Vector3 p0, Vector3 p1) => default;
        public static bool operator !=(Vector3 p0, Vector3 p1) => default;
        public static Vector3 operator *(Vector3 p0, float p1) => default;
        public static Vector3 operator *(float p0, Vector3 p1) => default;
        public static Vector3 operator -(Vector3 p0, Vector3 p1) => default;
        public static Vector3 operator -(Vector3 p0) => default;
        public float magnitude { get; set; }
        public void Normalize() { }
        public Vector3 normalized { get => default; set { } }
        public float sqrMagnitude { get; set; }
        public float this[int i] { get => default; set { } }
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }
    }
}
