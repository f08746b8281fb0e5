/*
 * Lists, one byte each, the acts a blast can take on a thing, from Nothing to Throw.
 */
namespace WeaponsOfMassDestruction
{
    internal enum BlastAct : byte
    {
        Nothing,
        Remove,
        Spill,
        Fell,
        Break,
        Weaken,
        LeaveRock,
        RemovePiece,
        BreakPiece,
        WearPiece,
        InUse,
        Hit,
        Push,
        Throw,
    }
}
