// Stand-in for Jotunn.Managers.ItemManager: declarations the plug-in calls.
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

namespace Jotunn.Managers
{
    public partial class ItemManager
    {
        public static ItemManager Instance { get; set; }
        public bool AddItem(CustomItem p0) { return default; }
        public void RemoveItem(string p0) { }
    }
}
