// Stand-in for UnityEngine.Renderer: declarations the plug-in calls.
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
    public partial class Renderer : Component
    {
        public bool allowOcclusionWhenDynamic { get; set; }
        public bool enabled { get; set; }
        public void GetPropertyBlock(MaterialPropertyBlock p0) { }
        public LightProbeUsage lightProbeUsage { get; set; }
        public bool receiveShadows { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public void SetPropertyBlock(MaterialPropertyBlock p0) { }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public Material sharedMaterial { get; set; }
        public Material[] sharedMaterials { get; set; }
    }
}
