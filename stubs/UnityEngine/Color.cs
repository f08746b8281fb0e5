// Stand-in for UnityEngine.Color: declarations the plug-in calls.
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
    public partial struct Color
    {
        public Color(float p0, float p1, float p2) { }
        public Color(float p0, float p1, float p2, float p3) { }
        public static Color black { get => default; set { } }
        public static Color clear { get => default; set { } }
        public static Color Lerp(Color p0, Color p1, float p2) { return default; }
        public static Color white { get => default; set { } }
        public static Color operator +(Color p0, Color p1) => default;
        public static implicit operator Color32(Color v) => default;
        public static Color operator *(Color p0, float p1) => default;
        public float a { get; set; }
        public float b { get; set; }
        public float g { get; set; }
        public float r { get; set; }
    }
}
