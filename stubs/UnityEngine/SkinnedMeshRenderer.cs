// Stand-in for UnityEngine.SkinnedMeshRenderer: declarations the plug-in calls.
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
    public partial class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; }
        public Bounds localBounds { get; set; }
        public SkinQuality quality { get; set; }
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }
}
