// Stand-in for UnityEngine.PostProcessing.PostProcessingProfile: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace UnityEngine.PostProcessing
{
    public partial class PostProcessingProfile : ScriptableObject
    {
        public PostProcessingModel ambientOcclusion { get; set; }
        public AntialiasingModel antialiasing { get; set; }
        public PostProcessingModel bloom { get; set; }
        public PostProcessingModel chromaticAberration { get; set; }
        public PostProcessingModel colorGrading { get; set; }
        public PostProcessingModel debugViews { get; set; }
        public PostProcessingModel depthOfField { get; set; }
        public PostProcessingModel eyeAdaptation { get; set; }
        public PostProcessingModel fog { get; set; }
        public PostProcessingModel grain { get; set; }
        public PostProcessingModel motionBlur { get; set; }
        public PostProcessingModel screenSpaceReflection { get; set; }
        public PostProcessingModel vignette { get; set; }
    }
}
