// Stand-in for BepInEx.BepInDependency: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BepInEx
{
    public partial class BepInDependency : Attribute
    {
        public BepInDependency(string p0, string p1) { }
    }
}
