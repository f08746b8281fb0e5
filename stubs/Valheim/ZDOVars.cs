// Stand-in for Valheim's ZDOVars: the keys of the values kept in a ZDO, each the stable hash of its name.

public static partial class ZDOVars
{
    public static int s_creator = "creator".GetStableHashCode();
    public static int s_enabled = "enabled".GetStableHashCode();
    public static int s_health = "health".GetStableHashCode();
    public static int s_items = "items".GetStableHashCode();
    public static int s_level = "level".GetStableHashCode();
    public static int s_maxHealth = "max_health".GetStableHashCode();
    public static int s_picked = "picked".GetStableHashCode();
    public static int s_tamed = "tamed".GetStableHashCode();
    public static int s_TCData = "TCData".GetStableHashCode();
}
