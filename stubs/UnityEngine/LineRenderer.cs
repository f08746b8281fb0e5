// Stand-in for UnityEngine.LineRenderer: declarations the plug-in calls.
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
    public partial class LineRenderer : Renderer
    {
        public LineAlignment alignment { get; set; }
        public Color endColor { get; set; }
        public float endWidth { get; set; }
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public int positionCount { get; set; }
        public void SetPosition(int p0, Vector3 p1) { }
        public void SetPositions(Vector3[] p0) { }
        public Color startColor { get; set; }
        public float startWidth { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool useWorldSpace { get; set; }
        public AnimationCurve widthCurve { get; set; }
        public float widthMultiplier { get; set; }
    }
}
