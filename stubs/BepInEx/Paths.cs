// Stand-in for BepInEx.Paths: the game's folder and BepInEx's config folder, set by the host.
using System.IO;

namespace BepInEx
{
    public static partial class Paths
    {
        private static string s_configPath;

        /// <summary>The game's folder; by default a folder "game" under the current directory.</summary>
        public static string GameRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "game");

        /// <summary>BepInEx's config folder; by default BepInEx/config under the game's folder.</summary>
        public static string ConfigPath
        {
            get { return s_configPath ?? Path.Combine(GameRootPath, "BepInEx", "config"); }
            set { s_configPath = value; }
        }
    }
}
