// Stand-in for BepInEx.BaseUnityPlugin: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BepInEx
{
    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; set; }
        public ManualLogSource Logger { get; set; }
    }
}
