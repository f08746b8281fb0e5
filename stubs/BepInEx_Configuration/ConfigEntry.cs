// Stand-in for BepInEx.Configuration.ConfigEntry<T>: declarations the plug-in calls.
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
    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        public event EventHandler SettingChanged;
        public T Value { get; set; }
    }
}
