/*
 * Records, in one byte, what a blast did to a thing; Untouched is the default.
 */
namespace WeaponsOfMassDestruction
{
    internal enum BlastOutcome : byte
    {
        Untouched,
        Vaporised,
        Felled,
        Broken,
        Weakened,
        LeftStanding,
        Hit,
        Pushed,
        Thrown,
        InUse,
        NotOurs,
    }
}
