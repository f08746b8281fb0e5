/*
 * Ranks a place in one byte: Ordinary by default, then Special and Vital.
 */
namespace WeaponsOfMassDestruction
{
    internal enum PlaceRank : byte
    {
        Ordinary,
        Special,
        Vital,
    }
}
