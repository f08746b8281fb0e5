/*
 * Chooses crater painting: Off by default, dirt only, or dirt and burnt.
 */
namespace WeaponsOfMassDestruction
{
    public enum CraterPaintMode
    {
        Off,
        Dirt,
        DirtAndBurnt,
    }
}
