// Stand-in for UnityEngine.PostProcessing.AntialiasingModel: declarations the plug-in calls.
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
    public partial class AntialiasingModel : PostProcessingModel
    {
        public AntialiasingModel.Settings settings { get; set; }
        public enum Method
        {
            Fxaa, Taa
        }
        public partial struct Settings
        {
                public AntialiasingModel.Method method { get; set; }
        }
    }
}
