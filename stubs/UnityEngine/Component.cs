// Stand-in for UnityEngine.Component: declarations the plug-in calls.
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
    public partial class Component : Object
    {
        public GameObject gameObject { get; set; }
        public T GetComponent<T>() { return default; }
        public T GetComponentInChildren<T>(bool p0) { return default; }
        public T GetComponentInParent<T>() { return default; }
        public T[] GetComponentsInChildren<T>() { return default; }
        public T[] GetComponentsInChildren<T>(bool p0) { return default; }
        public Transform transform { get; set; }
    }
}
