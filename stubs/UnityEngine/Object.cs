// Stand-in for UnityEngine.Object: declarations the plug-in calls.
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
    public partial class Object
    {
        public static void Destroy(Object p0) { }
        public static void Destroy(Object p0, float p1) { }
        public static void DestroyImmediate(Object p0) { }
        public static void DontDestroyOnLoad(Object p0) { }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode p0) { return default; }
        public static T Instantiate<T>(T p0) { return default; }
        public static T Instantiate<T>(T p0, Transform p1, bool p2) { return default; }
        public static T Instantiate<T>(T p0, Vector3 p1, Quaternion p2) { return default; }
        public static T Instantiate<T>(T p0, Vector3 p1, Quaternion p2, Transform p3) { return default; }
        public static bool operator ==(Object p0, Object p1) => default;
        public static implicit operator bool(Object v) => default;
        public static bool operator !=(Object p0, Object p1) => default;
        public int GetInstanceID() { return default; }
        public HideFlags hideFlags { get; set; }
        public string name { get; set; }
    }
}
