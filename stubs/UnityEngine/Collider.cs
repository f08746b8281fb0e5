// Stand-in for UnityEngine.Collider: declarations the plug-in calls.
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
    public partial class Collider : Component
    {
        public Rigidbody attachedRigidbody { get; set; }
        public Bounds bounds { get; set; }
        public bool enabled { get; set; }
        public bool isTrigger { get; set; }
    }
}
