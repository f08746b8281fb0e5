// Stand-in for UnityEngine.MaterialPropertyBlock: declarations the plug-in calls.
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
    public partial class MaterialPropertyBlock
    {
        public MaterialPropertyBlock() { }
        public void SetFloat(int p0, float p1) { }
    }
}
