// Stand-in for UnityEngine.GameObject: declarations the plug-in calls.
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
    public sealed partial class GameObject : Object
    {
        public GameObject(string p0) { }
        public static GameObject CreatePrimitive(PrimitiveType p0) { return default; }
        public bool activeInHierarchy { get; set; }
        public bool activeSelf { get; set; }
        public T AddComponent<T>() { return default; }
        public T GetComponent<T>() { return default; }
        public T GetComponentInChildren<T>(bool p0) { return default; }
        public T[] GetComponentsInChildren<T>(bool p0) { return default; }
        public int layer { get; set; }
        public Scene scene { get; set; }
        public void SetActive(bool p0) { }
        public string tag { get; set; }
        public Transform transform { get; set; }
    }
}
