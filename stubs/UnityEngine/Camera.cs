// Stand-in for UnityEngine.Camera: declarations the plug-in calls.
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
    public partial class Camera : Behaviour
    {
        public static Camera main { get; set; }
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public int cullingMask { get; set; }
        public float depth { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public float farClipPlane { get; set; }
        public float fieldOfView { get; set; }
        public float nearClipPlane { get; set; }
        public bool orthographic { get; set; }
        public Rect rect { get; set; }
        public RenderingPath renderingPath { get; set; }
        public void ResetAspect() { }
        public void ResetCullingMatrix() { }
        public void ResetProjectionMatrix() { }
        public void ResetWorldToCameraMatrix() { }
        public RenderTexture targetTexture { get; set; }
        public bool useOcclusionCulling { get; set; }
    }
}
