// Stand-in for BepInEx.BaseUnityPlugin: the plug-in's base, with its log source and its config file.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Reads the class's [BepInPlugin] and opens the log source and the config file named after it.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (info == null)
            {
                throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            }
            Info = info;
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true, info);
        }

        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
    }
}
