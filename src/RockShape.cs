/*
 * Byte-sized rock shapes: NotARock by default, then Seed, Fractured and Old.
 */
namespace WeaponsOfMassDestruction
{
    internal enum RockShape : byte
    {
        NotARock,
        Seed,
        Fractured,
        Old,
    }
}
