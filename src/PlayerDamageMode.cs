/*
 * Player damage: Full by default, NeverKill, or None.
 */
namespace WeaponsOfMassDestruction
{
    public enum PlayerDamageMode
    {
        Full,
        NeverKill,
        None,
    }
}
