// Stand-in for UnityEngine.RenderTexture: declarations the plug-in calls.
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
    public partial class RenderTexture : Texture
    {
        public RenderTexture(int p0, int p1, int p2, RenderTextureFormat p3) { }
        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool Create() { return default; }
        public bool IsCreated() { return default; }
        public void Release() { }
        public bool useMipMap { get; set; }
    }
}
