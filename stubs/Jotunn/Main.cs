// Stand-in for Jotunn.Main: Jotunn's plug-in GUID and its log source.
using BepInEx.Logging;

namespace Jotunn
{
    public partial class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        /// <summary>Jotunn's own log lines (warnings about rejected items, prefabs and commands).</summary>
        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");
    }
}
