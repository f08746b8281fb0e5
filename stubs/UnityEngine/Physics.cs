// Stand-in for UnityEngine.Physics: declarations the plug-in calls.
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
    public static partial class Physics
    {
        public const float AllLayers = 0f;
        public static Vector3 gravity { get; set; }
        public static Collider[] OverlapBox(Vector3 p0, Vector3 p1, Quaternion p2, int p3, QueryTriggerInteraction p4) { return default; }
        public static int OverlapCapsuleNonAlloc(Vector3 p0, Vector3 p1, float p2, Collider[] p3, int p4, QueryTriggerInteraction p5) { return default; }
        public static bool Raycast(Vector3 p0, Vector3 p1, out RaycastHit p2, float p3, int p4, QueryTriggerInteraction p5) { p2 = default; return default; }
        public static RaycastHit[] RaycastAll(Vector3 p0, Vector3 p1, float p2, int p3, QueryTriggerInteraction p4) { return default; }
        public static bool SphereCast(Vector3 p0, float p1, Vector3 p2, out RaycastHit p3, float p4, int p5, QueryTriggerInteraction p6) { p3 = default; return default; }
    }
}
