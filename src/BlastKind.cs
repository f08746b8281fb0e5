/*
 * Sorts blasted things into byte-sized kinds: None by default, then Never and ten object kinds.
 */
namespace WeaponsOfMassDestruction
{
    internal enum BlastKind : byte
    {
        None,
        Never,
        Tree,
        Log,
        Small,
        Rock,
        Pickable,
        Piece,
        Creature,
        Item,
        Ragdoll,
        Scenery,
    }
}
