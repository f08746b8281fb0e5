// Stand-in for BepInEx.Configuration.AcceptableValueRange<T>: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BepInEx.Configuration
{
    public partial class AcceptableValueRange<T> : AcceptableValueBase
    {
        public AcceptableValueRange(T p0, T p1) { }
        public T MaxValue { get; set; }
    }
}
