/*
 * Generates a seeded height-offset field for a crater made of broken plates. Concentric rings are
 * cut into plates, with more plates in longer rings, and each plate inside the field radius gets a
 * random drop, an occasional lift and a planar tilt. Delta finds the plate a world cell falls on
 * through PlateAt and evaluates that plate's plane. It then lowers cells on plate borders into a
 * crack, fades the result toward the field edge, cuts a central pit and clamps the depth and
 * height. Plate data live in flat arrays indexed by ring * m_most + index, built once in the
 * constructor.
 */
using System;
using System.Collections.Generic;

namespace WeaponsOfMassDestruction
{
    internal sealed class TerraceField
    {
        private const double TwoPi = 6.283185307179586;
        private const int MostRings = 400;
        private const int RingTurnSalt = 726495105;
        private const int RadiusSalt = 1012822162;
        private const int AngleSalt = 1299153315;
        private const int PlateSalt = 1584435892;

        private readonly double m_centerX;
        private readonly double m_centerZ;
        private readonly double[] m_edges;
        private readonly double[] m_offset;
        private readonly int[] m_count;
        private readonly int m_rings;
        /// <summary>
        /// The largest plate count of any ring, used as the stride of every per-plate array. Slots
        /// past a ring's own count stay zero, and PlateAt never reaches them.
        /// </summary>
        private readonly int m_most;
        private readonly double[] m_px;
        private readonly double[] m_pz;
        private readonly double[] m_ex;
        private readonly double[] m_ez;
        private readonly double[] m_drop;
        private readonly double[] m_gx;
        private readonly double[] m_gz;
        /// <summary>
        /// In PlateAt, distance along a plate's outward direction counts 2.2 times as much as
        /// distance across it, so plates reach further around the ring than outward.
        /// </summary>
        private readonly double m_weightSquared;
        private readonly double m_borderMargin;
        private readonly double m_crack;
        private readonly double m_field;
        private readonly double m_fadeFrom;
        private readonly double m_pitRadius;
        private readonly double m_pitDepth;
        private readonly double m_deepest;
        private readonly double m_highest;

        public double PitRadius
        {
            get { return m_pitRadius; }
        }

        public double PitDepth
        {
            get { return m_pitDepth; }
        }

        public double MostLift { get; }

        public int Moving { get; }

        public int Rings
        {
            get { return m_rings; }
        }

        internal TerraceField(double centerX, double centerZ, double radius, double field, double deepest, int seed)
        {
            m_centerX = centerX;
            m_centerZ = centerZ;
            // Sizes scale with radius / 200. Radius 200 gives scale 1, a pit radius of 14, a full
            // depth of 46 and a ring width of 9.
            double scale = radius / 200d;
            m_field = field;
            // The fade band is 20 * scale wide, at least 6, and never more than half the field.
            m_fadeFrom = field - Math.Min(20d * Math.Max(scale, 0.3), 0.5 * field);
            m_pitRadius = Math.Min(Math.Max(4d, 14d * scale), 0.25 * field);
            double fullDepth = 46d * scale;
            // depthScale shrinks depths, lifts, cracks and tilts together when the full pit depth
            // would exceed deepest. For example, fullDepth 46 with deepest 23 halves them all.
            double depthScale = fullDepth > deepest ? deepest / fullDepth : 1d;
            m_pitDepth = fullDepth * depthScale;
            m_deepest = deepest;
            m_highest = 6d;
            double aspect = 2.2;
            m_weightSquared = aspect * aspect;
            m_borderMargin = 2d * aspect + 0.5;
            m_crack = 1.5 * scale * depthScale;

            double ringWidth = Math.Max(5d, 9d * scale);
            double growth = Math.Max(60d, 110d * scale);
            // Ring edges start inside the pit at 0.6 of its radius, and each ring is wider than
            // the last by inner / growth. With scale 1 and a pit radius of 14, the edges run 8.4,
            // then about 18.1, and so on. Building stops once the edges pass the field plus two
            // widened rings, or at MostRings rings.
            var edges = new List<double> { 0.6 * m_pitRadius };
            double outer = field + 2d * ringWidth * (1d + field / growth);
            while (edges[edges.Count - 1] < outer && edges.Count <= MostRings)
            {
                double inner = edges[edges.Count - 1];
                edges.Add(inner + ringWidth * (1d + inner / growth));
            }

            m_edges = edges.ToArray();
            m_rings = m_edges.Length - 1;
            m_count = new int[m_rings];
            m_offset = new double[m_rings];

            int most = 3;
            for (int ring = 0; ring < m_rings; ring++)
            {
                double middle = 0.5 * (m_edges[ring] + m_edges[ring + 1]);
                double width = m_edges[ring + 1] - m_edges[ring];
                // About 2π·middle / (2.4·width) plates per ring, so each plate is roughly 2.4 ring
                // widths long around the ring, with never fewer than 3.
                m_count[ring] = Math.Max(3, (int)Math.Round(TwoPi * middle / (2.4 * width)));
                m_offset[ring] = TwoPi * Unit(seed, RingTurnSalt, ring, 0);
                most = Math.Max(most, m_count[ring]);
            }
            m_most = most;

            int slots = m_rings * most;
            m_px = new double[slots];
            m_pz = new double[slots];
            m_ex = new double[slots];
            m_ez = new double[slots];
            m_drop = new double[slots];
            m_gx = new double[slots];
            m_gz = new double[slots];

            double sink = 26d * scale * depthScale;
            double jitter = 1d * scale * depthScale;
            double minLift = 1.5 * scale * depthScale;
            double maxLift = 6d * scale * depthScale;
            double maxTilt = 0.15707963267948966;
            double mostLift = 0d;
            int moving = 0;

            for (int ring = 0; ring < m_rings; ring++)
            {
                double middle = 0.5 * (m_edges[ring] + m_edges[ring + 1]);
                double width = m_edges[ring + 1] - m_edges[ring];
                for (int index = 0; index < m_count[ring]; index++)
                {
                    int slot = ring * most + index;
                    // Each plate centre sits mid-ring and mid-slot, moved by up to 30% of the ring
                    // width and of the slot. (ex, ez) is the outward unit vector at the plate's
                    // angle.
                    double plateRadius = middle + (Unit(seed, RadiusSalt, ring, index) - 0.5) * 0.6 * width;
                    double angle = m_offset[ring] + (index + 0.5 + (Unit(seed, AngleSalt, ring, index) - 0.5) * 0.6) * TwoPi / m_count[ring];
                    double cos = Math.Cos(angle);
                    double sin = Math.Sin(angle);
                    m_px[slot] = plateRadius * cos;
                    m_pz[slot] = plateRadius * sin;
                    m_ex[slot] = cos;
                    m_ez[slot] = sin;

                    // strength falls toward 0 at the field radius. Plates beyond it keep zero drop
                    // and tilt and are not counted in Moving.
                    double strength = 1d - plateRadius / field;
                    if (strength > 0d)
                    {
                        if (strength > 1d)
                        {
                            strength = 1d;
                        }
                        moving++;
                        double r0 = Unit(seed, PlateSalt, slot, 0);
                        double r1 = Unit(seed, PlateSalt, slot, 1);
                        double r2 = Unit(seed, PlateSalt, slot, 2);
                        double r3 = Unit(seed, PlateSalt, slot, 3);
                        double r4 = Unit(seed, PlateSalt, slot, 4);
                        double r5 = Unit(seed, PlateSalt, slot, 5);

                        // The drop is a sink of sink * strength varied by ±20%, plus up to ±
                        // jitter * strength. At scale 1 with no depth limit, a plate with strength
                        // 1 drops between about 20.8 and 31.2.
                        double drop = -sink * strength * (1d + 0.2 * (2d * r0 - 1d)) + (r1 - 0.5) * 2d * jitter * strength;
                        // band is 1 at strength 0.25 and 0 at strengths 0 and 0.5. A plate in that
                        // zone is lifted instead when r2 is below 0.1 * band, by minLift..maxLift
                        // capped at m_highest.
                        double band = 1d - Math.Abs(strength - 0.25) / 0.25;
                        if (band > 0d && r2 < 0.1 * band)
                        {
                            drop = Math.Min(m_highest, minLift + (maxLift - minLift) * r3);
                            mostLift = Math.Max(mostLift, drop);
                        }

                        // Tilt grows with strength and is reversed when r5 is 0.7 or more. The
                        // sideways skew reuses r1, the same value that drives the drop jitter.
                        double tilt = Math.Tan(maxTilt * Math.Pow(strength, 0.8) * (0.25 + 0.75 * r4)) * depthScale;
                        double direction = r5 < 0.7 ? 1d : -1d;
                        double skew = (r1 - 0.5) * 0.8;
                        m_drop[slot] = drop;
                        m_gx[slot] = tilt * (direction * cos - skew * sin);
                        m_gz[slot] = tilt * (direction * sin + skew * cos);
                    }
                }
            }

            MostLift = mostLift;
            Moving = moving;
        }

        internal float Delta(int worldX, int worldZ)
        {
            double dx = worldX - m_centerX;
            double dz = worldZ - m_centerZ;
            double distanceSquared = dx * dx + dz * dz;
            // The comparison is negated so that NaN distances also return 0.
            if (!(distanceSquared < m_field * m_field))
            {
                return 0f;
            }

            double distance = Math.Sqrt(distanceSquared);
            double best, second;
            int plate = PlateAt(dx, dz, out best, out second);
            double shift = Shift(plate, dx, dz);

            // Only cells where the runner-up plate is nearly as close check their four neighbours.
            // If any neighbour lies on another plate, the cell takes the lowest of its own plane
            // and those neighbours' planes, evaluated at the neighbour positions, then sinks by
            // m_crack times strength.
            if (Math.Sqrt(second) - Math.Sqrt(best) < m_borderMargin)
            {
                double lower = shift;
                bool border = false;
                Across(plate, worldX + 1, worldZ, ref lower, ref border);
                Across(plate, worldX - 1, worldZ, ref lower, ref border);
                Across(plate, worldX, worldZ + 1, ref lower, ref border);
                Across(plate, worldX, worldZ - 1, ref lower, ref border);
                if (border)
                {
                    double strength = 1d - distance / m_field;
                    shift = lower - m_crack * (strength > 0d ? strength : 0d);
                }
            }

            // Past m_fadeFrom the offset is scaled by 1 - CraterProfile.Smooth of the position
            // across the fade band.
            if (distance > m_fadeFrom)
            {
                shift *= 1d - CraterProfile.Smooth((distance - m_fadeFrom) / (m_field - m_fadeFrom));
            }

            // Inside the pit, a quartic bowl -pitDepth * (1 - ratio⁴) replaces the offset where
            // the bowl is lower. It is full depth at the centre and zero at the pit edge.
            if (distance < m_pitRadius)
            {
                double ratio = distance / m_pitRadius;
                double ratioSquared = ratio * ratio;
                double pit = -m_pitDepth * (1d - ratioSquared * ratioSquared);
                if (pit < shift)
                {
                    shift = pit;
                }
            }

            if (shift < -m_deepest)
            {
                shift = -m_deepest;
            }
            else if (shift > m_highest)
            {
                shift = m_highest;
            }

            // Tiny offsets snap to exactly 0.
            if (Math.Abs(shift) < 0.002)
            {
                return 0f;
            }
            return (float)shift;
        }

        /// <summary>
        /// Checks only the point's ring and its two neighbours, and in each ring the angular slot
        /// containing the point and the slot on either side, so nine candidates at most. best and
        /// second are the two smallest weighted squared distances, and the returned slot is the one
        /// that owns best.
        /// </summary>
        internal int PlateAt(double dx, double dz, out double best, out double second)
        {
            double distance = Math.Sqrt(dx * dx + dz * dz);
            double angle = Math.Atan2(dz, dx);
            int ring = RingOf(distance);
            best = double.MaxValue;
            second = double.MaxValue;
            int nearest = 0;

            int first = ring > 0 ? ring - 1 : 0;
            int last = ring < m_rings - 1 ? ring + 1 : m_rings - 1;
            for (int r = first; r <= last; r++)
            {
                int count = m_count[r];
                int around = (int)Math.Floor((angle - m_offset[r]) / TwoPi * count);
                for (int step = -1; step <= 1; step++)
                {
                    // The double modulo keeps the index in 0..count-1 even when around + step is
                    // negative.
                    int index = ((around + step) % count + count) % count;
                    int slot = r * m_most + index;
                    double ox = dx - m_px[slot];
                    double oz = dz - m_pz[slot];
                    double along = ox * m_ex[slot] + oz * m_ez[slot];
                    double across = -ox * m_ez[slot] + oz * m_ex[slot];
                    double weight = m_weightSquared * along * along + across * across;
                    if (weight < best)
                    {
                        second = best;
                        best = weight;
                        nearest = slot;
                    }
                    else if (weight < second)
                    {
                        second = weight;
                    }
                }
            }
            return nearest;
        }

        private double Shift(int plate, double dx, double dz)
        {
            return m_drop[plate] + m_gx[plate] * (dx - m_px[plate]) + m_gz[plate] * (dz - m_pz[plate]);
        }

        private void Across(int plate, int worldX, int worldZ, ref double lower, ref bool border)
        {
            double dx = worldX - m_centerX;
            double dz = worldZ - m_centerZ;
            double best, second;
            int other = PlateAt(dx, dz, out best, out second);
            if (other == plate)
            {
                return;
            }
            border = true;
            double shift = Shift(other, dx, dz);
            if (shift < lower)
            {
                lower = shift;
            }
        }

        /// <summary>
        /// Binary search for the first edge not below r, then takes the ring before it, clamped to
        /// the valid range. Radii inside the first edge map to ring 0, and radii past the last edge
        /// map to the outermost ring. For example, with edges 8.4 and 18.1, r = 10 gives ring 0.
        /// </summary>
        private int RingOf(double r)
        {
            int low = 0;
            int high = m_edges.Length;
            while (low < high)
            {
                int middle = (low + high) >> 1;
                if (m_edges[middle] < r)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }

            int ring = low - 1;
            if (ring < 0)
            {
                return 0;
            }
            if (ring < m_rings)
            {
                return ring;
            }
            return m_rings - 1;
        }

        /// <summary>
        /// Mixes seed and salt, runs a and b through CraterProfile.Stir and Finish, and scales the
        /// top 24 bits of the result. Each caller passes its own salt, so ring turns, radii, angles
        /// and plate values come from different inputs.
        /// </summary>
        private static double Unit(int seed, int salt, int a, int b)
        {
            uint start = unchecked((uint)(seed * -1640531535 + salt));
            return (CraterProfile.Finish(CraterProfile.Stir(CraterProfile.Stir(start, unchecked((uint)a)), unchecked((uint)b))) >> 8)
                   * 5.960464477539063e-08;
        }
    }
}
