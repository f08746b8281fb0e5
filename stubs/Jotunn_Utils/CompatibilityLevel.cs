// Stand-in for Jotunn.Utils.CompatibilityLevel: who must have a mod installed in a multiplayer game.
namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NoNeedForSync, OnlySyncWhenInstalled, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod, VersionCheckOnly, NotEnforced
    }
}
