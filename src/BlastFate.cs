/*
 * Names four blast fates, in order Leave, Weaken, Break and Remove.
 */
namespace WeaponsOfMassDestruction
{
    public enum BlastFate
    {
        Leave,
        Weaken,
        Break,
        Remove,
    }
}
