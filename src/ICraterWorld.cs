/*
 * Asks the world, at integer world coordinates, for ground height and paint colour, each reporting
 * success, and tests deep north.
 */
namespace WeaponsOfMassDestruction
{
    public interface ICraterWorld
    {
        bool TryGround(int worldX, int worldZ, out float height);
        bool TryPaint(int worldX, int worldZ, out float r, out float g, out float b, out float a);
        bool IsDeepNorth(int worldX, int worldZ);
    }
}
