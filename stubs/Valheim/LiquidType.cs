// Stand-in for Valheim's LiquidType: which liquid a level is asked for.

public enum LiquidType
{
    Water = 0,
    Tar = 1,
    All = 10
}
