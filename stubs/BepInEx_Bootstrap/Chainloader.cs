// Stand-in for BepInEx.Bootstrap.Chainloader: the plug-in loader; the host does its part, so it is empty.
namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
    }
}
