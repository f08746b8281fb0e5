/*
 * Orders flight phases: on the pad, boost, coast, descent and done.
 */
namespace WeaponsOfMassDestruction
{
    public enum FlightPhase
    {
        OnPad,
        Boost,
        Coast,
        Descent,
        Done,
    }
}
