// Stand-in for BepInEx.Logging.ManualLogSource: a named log source that prints BepInEx's console lines to stdout.
namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info   ", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data)
        {
            // BepInEx's console layout: the level padded to 7, the source right-aligned in 10.
            System.Console.WriteLine("[" + level + ":" + SourceName.PadLeft(10) + "] " + data);
        }
    }
}
