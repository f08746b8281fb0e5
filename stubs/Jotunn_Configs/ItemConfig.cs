// Stand-in for Jotunn.Configs.ItemConfig: declarations the plug-in calls.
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

namespace Jotunn.Configs
{
    public partial class ItemConfig
    {
        public ItemConfig() { }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; }
        public RequirementConfig[] Requirements { get; set; }
    }
}
