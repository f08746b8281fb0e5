/*
 * Notes how a range came out: AsAimed by default, else one of five reasons.
 */
namespace WeaponsOfMassDestruction
{
    public enum RangeNote
    {
        AsAimed,
        TooClose,
        TooFar,
        Sky,
        NoRoom,
        BadSettings,
    }
}
