// Stand-in for UnityEngine.ParticleSystemRenderer: declarations the plug-in calls.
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
    public partial class ParticleSystemRenderer : Renderer
    {
        public float cameraVelocityScale { get; set; }
        public float lengthScale { get; set; }
        public float maxParticleSize { get; set; }
        public float minParticleSize { get; set; }
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public Material trailMaterial { get; set; }
        public float velocityScale { get; set; }
    }
}
