// Stand-in for Jotunn.Entities.ConsoleCommand: declarations the plug-in calls.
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
    public abstract partial class ConsoleCommand
    {
        public List<string> CommandOptionList() { return default; }
        public string Help { get; set; }
        public bool IsCheat { get; set; }
        public string Name { get; set; }
        public void Run(string[] p0, Terminal p1) { }
    }
}
