/*
 * Holds a rectangular window of world cells around a crater centre, with one flat array per
 * per-cell value, all laid out row by row as z * Width + x. Create sizes the window from a centre
 * and a reach. IndexOf, WorldX and WorldZ convert between world coordinates and cell indices.
 * ZoneRange and CellOf map the cells of a CraterZone onto the same arrays, and Touches uses them
 * to count which of the zone's cells carry a height change or paint.
 */
using System;

namespace WeaponsOfMassDestruction
{
    public sealed class CraterGrid
    {
        public readonly int MinX;
        public readonly int MinZ;
        public readonly int Width;
        public readonly int Height;
        public readonly float[] Delta;
        public readonly float[] Red;
        public readonly float[] Green;
        public readonly float[] Blue;
        public readonly float[] Alpha;
        public readonly bool[] Painted;
        public readonly float[] Dirt;
        public readonly float[] Burnt;
        public readonly float[] Mask;

        /// <summary>
        /// Every array gets width * height entries, so they all share one index space.
        /// </summary>
        private CraterGrid(int minX, int minZ, int width, int height)
        {
            MinX = minX;
            MinZ = minZ;
            Width = width;
            Height = height;
            int cells = width * height;
            Delta = new float[cells];
            Red = new float[cells];
            Green = new float[cells];
            Blue = new float[cells];
            Alpha = new float[cells];
            Painted = new bool[cells];
            Dirt = new float[cells];
            Burnt = new float[cells];
            Mask = new float[cells];
        }

        /// <summary>
        /// Returns null when any input is NaN, when reach is negative or above 512, or when a
        /// centre lies beyond 1e6 on either axis, which keeps the bounds well inside int range.
        /// Bounds are inclusive and rounded outward. For example, centre 10.5 with reach 2 gives
        /// minX 8, maxX 13 and Width 6.
        /// </summary>
        public static CraterGrid Create(double centerX, double centerZ, double reach)
        {
            if (double.IsNaN(centerX) || double.IsNaN(centerZ) || double.IsNaN(reach) || reach < 0d || reach > 512d
                || Math.Abs(centerX) > 1e+06 || Math.Abs(centerZ) > 1e+06)
            {
                return null;
            }

            int minX = (int)Math.Floor(centerX - reach);
            int maxX = (int)Math.Ceiling(centerX + reach);
            int minZ = (int)Math.Floor(centerZ - reach);
            int maxZ = (int)Math.Ceiling(centerZ + reach);
            return new CraterGrid(minX, minZ, maxX - minX + 1, maxZ - minZ + 1);
        }

        /// <summary>
        /// Returns -1 for any world cell outside the window rather than an out-of-range index.
        /// </summary>
        public int IndexOf(int worldX, int worldZ)
        {
            int x = worldX - MinX;
            int z = worldZ - MinZ;
            if (x < 0 || z < 0 || x >= Width || z >= Height)
            {
                return -1;
            }
            return z * Width + x;
        }

        /// <summary>
        /// Inverse of IndexOf for a cell in 0..Width*Height-1. The column is cell % Width here, and
        /// WorldZ below uses the row, cell / Width.
        /// </summary>
        public int WorldX(int cell)
        {
            return MinX + cell % Width;
        }

        public int WorldZ(int cell)
        {
            return MinZ + cell / Width;
        }

        /// <summary>
        /// Subtracts CraterProfile.WorldOf(zone axis, 0) from the grid's edges to get zone-local
        /// bounds, clamped to 0..64 inclusive. Returns false when the clamped range is empty on
        /// either axis.
        /// </summary>
        public bool ZoneRange(CraterZone zone, out int x0, out int x1, out int z0, out int z1)
        {
            x0 = Math.Max(0, MinX - CraterProfile.WorldOf(zone.X, 0));
            x1 = Math.Min(64, MinX + Width - 1 - CraterProfile.WorldOf(zone.X, 0));
            z0 = Math.Max(0, MinZ - CraterProfile.WorldOf(zone.Z, 0));
            z1 = Math.Min(64, MinZ + Height - 1 - CraterProfile.WorldOf(zone.Z, 0));
            return x0 <= x1 && z0 <= z1;
        }

        public int CellOf(CraterZone zone, int x, int z)
        {
            return (CraterProfile.WorldOf(zone.Z, z) - MinZ) * Width + (CraterProfile.WorldOf(zone.X, x) - MinX);
        }

        /// <summary>
        /// Counts, over the ZoneRange cells, those with a nonzero Delta and those marked Painted.
        /// Both counts stay 0 when ZoneRange finds no overlap.
        /// </summary>
        public void Touches(CraterZone zone, out int heights, out int paints)
        {
            heights = 0;
            paints = 0;
            int x0, x1, z0, z1;
            if (!ZoneRange(zone, out x0, out x1, out z0, out z1))
            {
                return;
            }

            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    int cell = CellOf(zone, x, z);
                    if (Delta[cell] != 0f)
                    {
                        heights++;
                    }
                    if (Painted[cell])
                    {
                        paints++;
                    }
                }
            }
        }
    }
}
