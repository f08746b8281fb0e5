/*
 * The same three values as DropsMode, None, Sparse and Vanilla, in a separate type.
 */
namespace WeaponsOfMassDestruction
{
    public enum DropsRule
    {
        None,
        Sparse,
        Vanilla,
    }
}
