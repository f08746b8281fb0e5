// Stand-in for UnityEngine.Transform: declarations the plug-in calls.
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
    public partial class Transform : Component
    {
        public int childCount { get; set; }
        public Transform Find(string p0) { return default; }
        public Vector3 forward { get; set; }
        public Transform GetChild(int p0) { return default; }
        public Vector3 InverseTransformDirection(Vector3 p0) { return default; }
        public Vector3 InverseTransformPoint(Vector3 p0) { return default; }
        public bool IsChildOf(Transform p0) { return default; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; }
        public Vector3 localScale { get; set; }
        public Matrix4x4 localToWorldMatrix { get; set; }
        public Vector3 lossyScale { get; set; }
        public Transform parent { get; set; }
        public Vector3 position { get; set; }
        public Vector3 right { get; set; }
        public Transform root { get; set; }
        public Quaternion rotation { get; set; }
        public void SetParent(Transform p0) { }
        public void SetParent(Transform p0, bool p1) { }
        public void SetPositionAndRotation(Vector3 p0, Quaternion p1) { }
        public Vector3 TransformDirection(Vector3 p0) { return default; }
        public Vector3 TransformPoint(Vector3 p0) { return default; }
        public Vector3 up { get; set; }
        public Matrix4x4 worldToLocalMatrix { get; set; }
    }
}
