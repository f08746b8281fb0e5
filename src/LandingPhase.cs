/*
 * Orders landing phases: approach, turn, burn, stand and done.
 */
namespace WeaponsOfMassDestruction
{
    public enum LandingPhase
    {
        Approach,
        Turn,
        Burn,
        Stand,
        Done,
    }
}
