// Stand-in for UnityEngine.PostProcessing.PostProcessingBehaviour: declarations the plug-in calls.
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
    public sealed partial class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile { get; set; }
    }
}
