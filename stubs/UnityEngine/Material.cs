// Stand-in for UnityEngine.Material: declarations the plug-in calls.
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
    public partial class Material : Object
    {
        public Material(Material p0) { }
        public Color color { get; set; }
        public float GetFloat(string p0) { return default; }
        public Vector4 GetVector(string p0) { return default; }
        public bool HasProperty(string p0) { return default; }
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; }
        public int renderQueue { get; set; }
        public void SetColor(string p0, Color p1) { }
        public void SetFloat(string p0, float p1) { }
        public void SetTexture(string p0, Texture p1) { }
        public void SetVector(string p0, Vector4 p1) { }
        public Shader shader { get; set; }
    }
}
