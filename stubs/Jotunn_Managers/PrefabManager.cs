// Stand-in for Jotunn.Managers.PrefabManager: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;

namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        public static PrefabManager Instance { get; set; }
        public static event Action OnPrefabsRegistered;
        public static event Action OnVanillaPrefabsAvailable;
        public bool AddPrefab(CustomPrefab p0) { return default; }
        public GameObject CreateClonedPrefab(string p0, GameObject p1) { return default; }
        public GameObject GetPrefab(string p0) { return default; }
    }
}
