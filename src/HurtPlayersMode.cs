/*
 * Sets when players are hurt: Always by default, only under PvP, or Never.
 */
namespace WeaponsOfMassDestruction
{
    public enum HurtPlayersMode
    {
        Always,
        PvpOnly,
        Never,
    }
}
