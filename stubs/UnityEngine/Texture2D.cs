// Stand-in for UnityEngine.Texture2D: declarations the plug-in calls.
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
    public partial class Texture2D : Texture
    {
        public Texture2D(int p0, int p1, TextureFormat p2, bool p3) { }
        public Texture2D(int p0, int p1, TextureFormat p2, bool p3, bool p4) { }
        public static Texture2D whiteTexture { get; set; }
        public void Apply(bool p0, bool p1) { }
        public Color[] GetPixels() { return default; }
        public void SetPixels32(Color32[] p0) { }
    }
}
