// Stand-in for UnityEngine.Mathf: declarations the plug-in calls.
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
    public partial struct Mathf
    {
        public static float Abs(float p0) { return default; }
        public static int Abs(int p0) { return default; }
        public static bool Approximately(float p0, float p1) { return default; }
        public static float Asin(float p0) { return default; }
        public static float Atan2(float p0, float p1) { return default; }
        public static int CeilToInt(float p0) { return default; }
        public static float Clamp(float p0, float p1, float p2) { return default; }
        public static int Clamp(int p0, int p1, int p2) { return default; }
        public static float Clamp01(float p0) { return default; }
        public static float Cos(float p0) { return default; }
        public const float Deg2Rad = 0f;
        public static float DeltaAngle(float p0, float p1) { return default; }
        public static float Exp(float p0) { return default; }
        public static float Floor(float p0) { return default; }
        public static int FloorToInt(float p0) { return default; }
        public static float InverseLerp(float p0, float p1, float p2) { return default; }
        public static float Lerp(float p0, float p1, float p2) { return default; }
        public static float LerpAngle(float p0, float p1, float p2) { return default; }
        public static float Max(float p0, float p1) { return default; }
        public static float Max(params float[] p0) { return default; }
        public static int Max(int p0, int p1) { return default; }
        public static float Min(float p0, float p1) { return default; }
        public static int Min(int p0, int p1) { return default; }
        public static float MoveTowards(float p0, float p1, float p2) { return default; }
        public static float MoveTowardsAngle(float p0, float p1, float p2) { return default; }
        public static float PerlinNoise(float p0, float p1) { return default; }
        public const float PI = 0f;
        public static float Pow(float p0, float p1) { return default; }
        public const float Rad2Deg = 0f;
        public static float Repeat(float p0, float p1) { return default; }
        public static float Round(float p0) { return default; }
        public static int RoundToInt(float p0) { return default; }
        public static float Sign(float p0) { return default; }
        public static float Sin(float p0) { return default; }
        public static float Sqrt(float p0) { return default; }
        public static float Tan(float p0) { return default; }
    }
}
