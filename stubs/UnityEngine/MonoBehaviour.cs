// Stand-in for UnityEngine.MonoBehaviour: declarations the plug-in calls.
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
    public partial class MonoBehaviour : Behaviour
    {
        public void CancelInvoke() { }
        public void CancelInvoke(string p0) { }
        public void Invoke(string p0, float p1) { }
        public void InvokeRepeating(string p0, float p1, float p2) { }
        public void StopAllCoroutines() { }
        public bool useGUILayout { get; set; }
    }
}
