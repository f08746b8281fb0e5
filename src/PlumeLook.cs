/*
 * Two plume looks: Fire by default, and TrollGas, which the troll rocket uses.
 */
namespace WeaponsOfMassDestruction
{
    public enum PlumeLook
    {
        Fire,
        TrollGas,
    }
}
