// Stand-in for Valheim's Version: the game's version string.
public static partial class Version
{
    public static string GetVersionString(bool includeMercurialHash = false) => "0.220.5";
}
