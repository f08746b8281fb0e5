// Stand-in for Jotunn.Main: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;

namespace Jotunn
{
    public partial class Main
    {
        public const float ModGuid = 0f;
    }
}
