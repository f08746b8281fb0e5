// Stand-in for UnityEngine.GUI: declarations the plug-in calls.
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
    public static partial class GUI
    {
        public static Color color { get; set; }
        public static int depth { get; set; }
        public static void DrawTexture(Rect p0, Texture p1) { }
        public static void DrawTexture(Rect p0, Texture p1, ScaleMode p2, bool p3) { }
        public static void DrawTextureWithTexCoords(Rect p0, Texture p1, Rect p2, bool p3) { }
        public static void Label(Rect p0, string p1, GUIStyle p2) { }
        public static GUISkin skin { get; set; }
    }
}
