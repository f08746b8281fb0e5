// Stand-in for Valheim's Settings: the accessibility option the plug-in reads.
public static partial class Settings
{
    public static bool ReduceFlashingLights { get; set; }
}
