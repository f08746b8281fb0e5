/*
 * Record kinds: None by default, then seven kinds from Tree to Creature.
 */
namespace WeaponsOfMassDestruction
{
    public enum RecordKind
    {
        None,
        Tree,
        Log,
        Small,
        Rock,
        Pickable,
        Piece,
        Creature,
    }
}
