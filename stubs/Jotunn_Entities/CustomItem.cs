// Stand-in for Jotunn.Entities.CustomItem: declarations the plug-in calls.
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

namespace Jotunn.Entities
{
    public partial class CustomItem
    {
        public CustomItem(GameObject p0, bool p1) { }
        public CustomItem(GameObject p0, bool p1, ItemConfig p2) { }
    }
}
