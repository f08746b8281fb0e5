/*
 * Three drop modes, None by default, then Sparse and Vanilla.
 */
namespace WeaponsOfMassDestruction
{
    public enum DropsMode
    {
        None,
        Sparse,
        Vanilla,
    }
}
