// Stand-in for Jotunn.Utils.VersionStrictness: how much of the version numbers must match between peers.
namespace Jotunn.Utils
{
    public enum VersionStrictness
    {
        None, Major, Minor, Patch
    }
}
