// Stand-in for UnityEngine.LODGroup: declarations the plug-in calls.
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
    public partial class LODGroup : Component
    {
        public bool enabled { get; set; }
        public LOD[] GetLODs() { return default; }
        public void SetLODs(LOD[] p0) { }
    }
}
