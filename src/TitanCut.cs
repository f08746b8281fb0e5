/*
 * Splits a Titan mesh along a trapezoid flap in the x-y plane so the flap can be shown open or
 * closed. Cut walks each submesh's triangles and sorts them. Unusable or flat triangles, and those
 * not at the front, stay untouched. Eye triangles and the socket triangles around them go to the
 * eye list. The rest are clipped by Cutter against the four planes from FlapPlanes, landing inside
 * the flap or on its outer side. Each new corner is stored as three original vertex indices plus
 * weights, numbered after the existing vertices.
 */
using System;
using System.Collections.Generic;
namespace WeaponsOfMassDestruction
{
    public static class TitanCut
    {
        /// <summary>
        /// A front triangle's centre may sit at most this far behind the cut line in z (see
        /// IsFront).
        /// </summary>
        public const float FrontDepth = 0.4f;
        /// <summary>
        /// An eye is only tested against triangles whose centre lies within this many of its radii.
        /// </summary>
        public const float SocketReach = 2f;
        public const float ViewBehindEyes = 1.5f;
        /// <summary>
        /// Rings, and points per ring, of the sight lines cast in InTheWay.
        /// </summary>
        public const int SightRings = 4;
        public const int SightPerRing = 16;
        /// <summary>
        /// How far past a sight target, in lengths of the sight line, a hit still counts.
        /// </summary>
        public const double SightBeyond = 2.0;
        /// <summary>
        /// Plane distances within this are taken as lying on the plane.
        /// </summary>
        private const double OnPlane = 1e-6;
        /// <summary>
        /// Fan drops pieces whose area is at or below this.
        /// </summary>
        private const double LeastArea = 1e-12;
        /// <summary>
        /// Clip weights below this count as zero in Make, so a point within rounding of a corner or
        /// edge is taken for that corner or edge.
        /// </summary>
        private const double NoWeight = 1e-7;

        /// <summary>
        /// The flap spans y from HingeY to TopY; HingeZ and TopZ are the z of the cut line at those
        /// two heights.
        /// </summary>
        public static float HingeY { get { return 2.28f; } }
        public static float HingeZ { get { return 0.88f; } }
        public static float TopY { get { return 4.2200003f; } }
        public static float TopZ { get { return 1f; } }
        /// <summary>
        /// Half widths in x at the hinge and at the top; the top one reuses FrontDepth, 0.4.
        /// </summary>
        public static float BottomHalf { get { return 0.25f; } }
        public static float TopHalf { get { return FrontDepth; } }

        /// <summary>
        /// Averages y and z over the usable eyes and leaves x at 0. Eyes at y 5 and 6 with z 1 and
        /// 1.2 give (0, 5.5, 0.8). Returns false when no eye passes UsableEye, and Cut then skips
        /// the sight-line test.
        /// </summary>
        public static bool ViewPoint(TitanEye[] eyes, out double x, out double y, out double z)
        {
            x = y = z = 0.0;
            int n = 0;
            if (eyes != null)
            {
                foreach (var e in eyes)
                {
                    if (!UsableEye(e)) continue;
                    y += e.Y; z += e.Z; n++;
                }
            }
            if (n == 0) return false;
            y /= n;
            z = z / n - 0.3;
            return true;
        }

        /// <summary>
        /// Two eyes mirrored in x, with every value divided by TitanRules.Scale; EyesOf starts from
        /// these.
        /// </summary>
        public static TitanEye[] DefaultEyes()
        {
            float s = TitanRules.Scale;
            float offset = 1.68f / s;
            float height = TitanRules.EyeHeight / s;
            float forward = TitanRules.EyeForward / s;
            float radius = 0.425f / s;
            return new TitanEye[]
            {
                new TitanEye(-offset, height, forward, radius),
                new TitanEye( offset, height, forward, radius),
            };
        }

        /// <summary>
        /// Eye i is the mean of the finite vertices whose eyeball number is i + 1, with a radius
        /// reaching its farthest such vertex. Eyes with no vertices keep the default in that slot,
        /// and slots past the two defaults get radius 0, which UsableEye rejects.
        /// </summary>
        public static TitanEye[] EyesOf(float[] xyz, int[] eyeball, int count)
        {
            var def = DefaultEyes();
            int n = Math.Max(0, count);
            var eyes = new TitanEye[n];
            for (int i = 0; i < n; i++)
                eyes[i] = i < def.Length ? def[i] : new TitanEye(0f, 0f, 0f, 0f);

            if (xyz == null || eyeball == null || n == 0) return eyes;
            // Only vertices present in both arrays are read.
            int vertices = Math.Min(xyz.Length / 3, eyeball.Length);
            double[] sx = new double[n], sy = new double[n], sz = new double[n];
            int[] cnt = new int[n];
            for (int v = 0; v < vertices; v++)
            {
                // Eye numbers start at 1; 0, and numbers above count, mean no eye.
                int i = eyeball[v] - 1;
                if (i < 0 || i >= n) continue;
                if (!Finite(xyz, v)) continue;
                sx[i] += xyz[3 * v]; sy[i] += xyz[3 * v + 1]; sz[i] += xyz[3 * v + 2];
                cnt[i]++;
            }
            for (int i = 0; i < n; i++)
            {
                if (cnt[i] == 0) continue;
                double cx = sx[i] / cnt[i], cy = sy[i] / cnt[i], cz = sz[i] / cnt[i];
                double far = 0.0;
                // A second pass is needed because the radius is measured from the centre the first
                // pass found.
                for (int v = 0; v < vertices; v++)
                {
                    if (eyeball[v] - 1 != i || !Finite(xyz, v)) continue;
                    double dx = xyz[3 * v] - cx, dy = xyz[3 * v + 1] - cy, dz = xyz[3 * v + 2] - cz;
                    far = Math.Max(far, Math.Sqrt(dx * dx + dy * dy + dz * dz));
                }
                eyes[i] = new TitanEye((float)cx, (float)cy, (float)cz, (float)far);
            }
            return eyes;
        }
        private enum Fate { Outside, Inside, Across }

        /// <summary>
        /// A point of a triangle being clipped, held as weights on its corners a, b and c; Index is
        /// the vertex it becomes, or -1 until Make gives it one.
        /// </summary>
        private struct Point
        {
            public double W0, W1, W2;
            public int Index;
        }

        /// <summary>
        /// Rises linearly from HingeZ at HingeY to TopZ at TopY and holds the end values outside
        /// that range; a NaN y gives HingeZ. At y about 3.25, midway, it is about 0.94.
        /// </summary>
        public static float FrontLineZ(float y)
        {
            float rise = TopY - HingeY;
            float f = rise > 0f && !float.IsNaN(y) ? (float)Math.Min(1.0, Math.Max(0.0, (y - HingeY) / rise)) : 0f;
            return HingeZ + (TopZ - HingeZ) * f;
        }

        // a point behind the cut line at its height is moved onto the line
        public static float NotBehindLine(float y, float z)
        {
            // NaN comes back unchanged instead of being moved.
            if (float.IsNaN(y) || float.IsNaN(z)) return z;
            float line = FrontLineZ(y);
            return z < line ? line : z;
        }

        /// <summary>
        /// Zero outside the flap's height; inside it grows linearly from 0.25 to 0.4, so at y about
        /// 3.25 it is about 0.325.
        /// </summary>
        public static float HalfWidthAt(float y)
        {
            if (float.IsNaN(y) || y < HingeY || y > TopY) return 0f;
            float rise = TopY - HingeY;
            if (rise <= 0f) return BottomHalf;
            return BottomHalf + (TopHalf - BottomHalf) * (y - HingeY) / rise;
        }

        public static bool InTrapezoid(float x, float y)
        {
            // Only x and y are tested; a NaN y fails the range checks.
            return !float.IsNaN(x) && y >= HingeY && y <= TopY && Math.Abs(x) <= HalfWidthAt(y);
        }

        // four planes of the trapezoid: bottom, top, right, left
        public static double[] FlapPlanes()
        {
            // Each plane is four numbers (nx, ny, nz, d), and a point's signed distance is n·p −
            // d, positive outside the flap. Here dx is 0.15 and dy about 1.94, so slope is about
            // 0.077 and offset about 0.074. At y = HingeY the side planes sit at x = ±(0.077 ×
            // 2.28 + 0.074) ≈ ±0.25, the bottom half width.
            double dx = TopHalf - BottomHalf;
            double dy = TopY - HingeY;
            double slope = dx / dy;
            double offset = BottomHalf - slope * HingeY;
            // Dividing by len makes side-plane distances true lengths, so OnPlane means the same
            // on all four planes.
            double len = Math.Sqrt(1.0 + slope * slope);
            return new double[]
            {
                 0.0, -1.0, 0.0, -HingeY,
                 0.0,  1.0, 0.0,  TopY,
                 1.0 / len, -slope / len, 0.0,  offset / len,
                -1.0 / len, -slope / len, 0.0,  offset / len,
            };
        }

        // eyeball gives each vertex the number of its eye (0 for none); eyes list the mesh's eyes (with view radius) for the see-through tests
        public static TitanCutResult Cut(float[] xyz, int[][] submeshes, bool facing, int[] eyeball, TitanEye[] eyes)
        {
            // Returns per-submesh triangle lists plus the added corners; the four counts run
            // across all submeshes. With null xyz every triangle fails Usable and stays untouched.
            var result = new TitanCutResult();
            int vertices = xyz == null ? 0 : xyz.Length / 3;
            result.VertexCount = vertices;
            int meshes = submeshes == null ? 0 : submeshes.Length;
            result.Untouched = new int[meshes][];
            result.Eyes = new int[meshes][];
            result.Crossed = new int[meshes][];
            result.Outside = new int[meshes][];
            result.Flap = new int[meshes][];

            // One Cutter serves every submesh, so new corners are numbered in one run, and an edge
            // cut in one submesh is reused by another.
            var split = new Cutter(xyz, vertices);
            var planes = FlapPlanes();
            bool gotView = ViewPoint(eyes, out double vx, out double vy, out double vz);

            for (int m = 0; m < meshes; m++)
            {
                var remaining = new List<int>();
                var eyeballTriangles = new List<int>();
                var crossed = new List<int>();
                var outside = new List<int>();
                var flap = new List<int>();
                // A null submesh is treated as empty; indices left after the last full triangle
                // are dropped.
                var tris = submeshes[m] ?? new int[0];
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                    // A triangle with an out-of-range index or a non-finite corner is kept as it
                    // is, untested.
                    if (!Usable(a, vertices) || !Usable(b, vertices) || !Usable(c, vertices) ||
                        !Finite(xyz, a) || !Finite(xyz, b) || !Finite(xyz, c)) { Add(remaining, a, b, c); continue; }

                    // Eye triangles are taken before the normal is worked out, so even flat ones
                    // count as eyes.
                    if (IsEyeball(eyeball, a, b, c))
                    {
                        Add(eyeballTriangles, a, b, c);
                        result.Eyeballs++;
                        continue;
                    }

                    Normal(xyz, a, b, c, out double nx, out double ny, out double nz, out double area2);
                    // A zero or NaN area fails here; the socket and front tests below need a unit
                    // normal.
                    if (!(area2 > 0.0)) { Add(remaining, a, b, c); continue; }
                    // Socket triangles join the eye triangles and are never cut.
                    if (IsSocket(xyz, a, b, c, nx, ny, nz, eyes, gotView, vx, vy, vz))
                    {
                        Add(eyeballTriangles, a, b, c);
                        result.Sockets++;
                        continue;
                    }
                    if (!IsFront(xyz, a, b, c, nz, facing)) { Add(remaining, a, b, c); continue; }

                    // Split itself adds the outside pieces to outside and the inside pieces to
                    // flap; here only the whole triangle is placed.
                    switch (split.Split(a, b, c, planes, outside, flap))
                    {
                        case Fate.Outside:
                            Add(remaining, a, b, c);
                            break;
                        // A triangle wholly inside belongs both to the closed view (crossed) and
                        // to the flap.
                        case Fate.Inside:
                            Add(crossed, a, b, c);
                            Add(flap, a, b, c);
                            result.TakenWhole++;
                            break;
                        // Across: the whole triangle goes to crossed, its pieces already added by
                        // Split.
                        default:
                            Add(crossed, a, b, c);
                            result.CutAcross++;
                            break;
                    }
                }
                result.Untouched[m] = remaining.ToArray();
                result.Eyes[m] = eyeballTriangles.ToArray();
                result.Crossed[m] = crossed.ToArray();
                result.Outside[m] = outside.ToArray();
                result.Flap[m] = flap.ToArray();
            }

            // Corner indices and weights come in threes, one triple per added vertex, in the order
            // Make made them.
            result.NewCorners = split.Corners.ToArray();
            result.NewWeights = split.Weights.ToArray();
            return result;
        }

        /// <summary>
        /// True when all three corners carry an eye number above 0, not necessarily the same eye;
        /// an out-of-range index gives false.
        /// </summary>
        private static bool IsEyeball(int[] eyeball, int a, int b, int c)
        {
            return eyeball != null && a < eyeball.Length && b < eyeball.Length && c < eyeball.Length && eyeball[a] > 0 && eyeball[b] > 0 && eyeball[c] > 0;
        }

        // a triangle that looks out through an eye: it faces the eye, or the eye is near in line of sight
        private static bool IsSocket(float[] xyz, int a, int b, int c, double nx, double ny, double nz, TitanEye[] eyes, bool view, double vx, double vy, double vz)
        {
            // Only eyes whose centre lies within reach of the triangle's centre are tested. Such a
            // triangle counts when it faces the eye centre, or, with a view point, when it blocks
            // a sight line to the eye.
            if (eyes == null) return false;
            Middle(xyz, a, b, c, out double mx, out double my, out double mz);
            for (int i = 0; i < eyes.Length; i++)
            {
                var e = eyes[i];
                if (!UsableEye(e)) continue;
                double tx = e.X - mx, ty = e.Y - my, tz = e.Z - mz;
                // For an eye of radius 0.5, reach is 1.
                double reach = SocketReach * e.Radius;
                if (tx * tx + ty * ty + tz * tz > reach * reach) continue;
                if (nx * tx + ny * ty + nz * tz > 0.0) return true;
                if (view && InTheWay(xyz, a, b, c, e, vx, vy, vz)) return true;
            }
            return false;
        }

        // does the triangle stand in the way of the sight lines from the view point to the eye?
        private static bool InTheWay(float[] xyz, int a, int b, int c, TitanEye e, double vx, double vy, double vz)
        {
            // The unit sight line runs from the view point to the eye centre; a view point on the
            // centre gives no line and never blocks.
            double lx = e.X - vx, ly = e.Y - vy, lz = e.Z - vz;
            double len = Math.Sqrt(lx * lx + ly * ly + lz * lz);
            if (!(len > 1e-9)) return false;
            lx /= len; ly /= len; lz /= len;
            // two directions across the sight line
            double ux = -lz, uy = 0.0, uz = lx;
            // This horizontal direction across the line is zero for a straight up-or-down line, so
            // x is used then.
            double un = Math.Sqrt(ux * ux + uz * uz);
            if (un < 1e-9) { ux = 1.0; uz = 0.0; un = 1.0; }
            ux /= un; uz /= un;
            // w = u × l completes the frame, so u and w span the eye's disc as seen along the
            // line.
            double wx = uy * lz - uz * ly;
            double wy = uz * lx - ux * lz;
            double wz = ux * ly - uy * lx;
            // Ring 0 is the centre alone; rings 1 to 4 sit at a quarter, half, three quarters and
            // the full radius with 16 points each, 65 targets in all.
            for (int r = 0; r <= SightRings; r++)
            {
                int n = r == 0 ? 1 : SightPerRing;
                double off = e.Radius * (double)r / SightRings;
                for (int i = 0; i < n; i++)
                {
                    double angle = 2.0 * Math.PI * i / SightPerRing;
                    double ca = Math.Cos(angle) * off, sa = Math.Sin(angle) * off;
                    double tx = e.X + ca * ux + sa * wx;
                    double ty = e.Y + ca * uy + sa * wy;
                    double tz = e.Z + ca * uz + sa * wz;
                    // The direction is not normalised, so t = 1 is the target itself; far = 3
                    // counts hits out to three times that distance, past the eye.
                    if (Meets(xyz, a, b, c, vx, vy, vz, tx - vx, ty - vy, tz - vz, 1.0 + SightBeyond)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Möller–Trumbore ray-triangle test from origin o along d; hits on the edges count, and t
        /// must be just above 0 and at most far.
        /// </summary>
        private static bool Meets(float[] xyz, int a, int b, int c,
            double ox, double oy, double oz, double dx, double dy, double dz, double far)
        {
            double ax = xyz[3 * a], ay = xyz[3 * a + 1], az = xyz[3 * a + 2];
            double e1x = xyz[3 * b] - ax, e1y = xyz[3 * b + 1] - ay, e1z = xyz[3 * b + 2] - az;
            double e2x = xyz[3 * c] - ax, e2y = xyz[3 * c + 1] - ay, e2z = xyz[3 * c + 2] - az;
            double px = dy * e2z - dz * e2y, py = dz * e2x - dx * e2z, pz = dx * e2y - dy * e2x;
            double det = e1x * px + e1y * py + e1z * pz;
            // A near-zero determinant means the ray runs parallel to the triangle's plane.
            if (Math.Abs(det) < 1e-15) return false;
            double f = 1.0 / det;
            double tx = ox - ax, ty = oy - ay, tz = oz - az;
            double u = f * (tx * px + ty * py + tz * pz);
            if (u < 0.0 || u > 1.0) return false;
            double qx = ty * e1z - tz * e1y, qy = tz * e1x - tx * e1z, qz = tx * e1y - ty * e1x;
            double v = f * (dx * qx + dy * qy + dz * qz);
            if (v < 0.0 || u + v > 1.0) return false;
            double t = f * (e2x * qx + e2y * qy + e2z * qz);
            return t > 1e-9 && t <= far;
        }

        /// <summary>
        /// The zero-radius slots from EyesOf fail here.
        /// </summary>
        private static bool UsableEye(TitanEye e)
        {
            return e.Radius > 0f && !float.IsInfinity(e.Radius) &&
                !float.IsNaN(e.X) && !float.IsNaN(e.Y) && !float.IsNaN(e.Z) &&
                !float.IsInfinity(e.X) && !float.IsInfinity(e.Y) && !float.IsInfinity(e.Z);
        }

        // not further behind the cut line than the front depth, and facing forward when asked
        private static bool IsFront(float[] xyz, int a, int b, int c, double nz, bool facing)
        {
            // At the hinge the line is at z 0.88, so a centre with z below 0.48 is not front;
            // facing also demands a normal with positive z.
            Middle(xyz, a, b, c, out _, out double my, out double mz);
            if (mz < FrontLineZ((float)my) - FrontDepth) return false;
            return !facing || nz > 0.0;
        }

        private static void Middle(float[] xyz, int a, int b, int c, out double x, out double y, out double z)
        {
            // Sums in double, so three floats add without float rounding.
            x = ((double)xyz[3 * a] + (double)xyz[3 * b] + xyz[3 * c]) / 3.0;
            y = ((double)xyz[3 * a + 1] + (double)xyz[3 * b + 1] + xyz[3 * c + 1]) / 3.0;
            z = ((double)xyz[3 * a + 2] + (double)xyz[3 * b + 2] + xyz[3 * c + 2]) / 3.0;
        }

        /// <summary>
        /// area2 is the cross product's length, twice the triangle's area; the normal is made unit
        /// only when it is positive.
        /// </summary>
        private static void Normal(float[] xyz, int a, int b, int c, out double nx, out double ny, out double nz, out double area2)
        {
            double e1x = (double)xyz[3 * b] - xyz[3 * a], e1y = (double)xyz[3 * b + 1] - xyz[3 * a + 1], e1z = (double)xyz[3 * b + 2] - xyz[3 * a + 2];
            double e2x = (double)xyz[3 * c] - xyz[3 * a], e2y = (double)xyz[3 * c + 1] - xyz[3 * a + 1], e2z = (double)xyz[3 * c + 2] - xyz[3 * a + 2];
            nx = e1y * e2z - e1z * e2y;
            ny = e1z * e2x - e1x * e2z;
            nz = e1x * e2y - e1y * e2x;
            area2 = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (area2 > 0.0) { nx /= area2; ny /= area2; nz /= area2; }
        }

        private static bool Usable(int index, int vertices)
        {
            return index >= 0 && index < vertices;
        }

        /// <summary>
        /// Reads the three coordinates of vertex v; the caller keeps v in range.
        /// </summary>
        private static bool Finite(float[] xyz, int v)
        {
            for (int j = 3 * v; j < 3 * v + 3; j++)
                if (float.IsNaN(xyz[j]) || float.IsInfinity(xyz[j])) return false;
            return true;
        }

        private static void Add(List<int> list, int a, int b, int c)
        {
            list.Add(a);
            list.Add(b);
            list.Add(c);
        }

        // the triangles of one mesh, cut as they are and remembered
        private sealed class Cutter
        {
            private readonly float[] m_xyz;
            private readonly int m_vertices;
            /// <summary>
            /// Maps an edge (lower vertex, higher vertex, plane) to the vertex made where that
            /// plane cut it, so neighbouring triangles share one vertex there.
            /// </summary>
            private readonly Dictionary<long, int> m_onEdge = new Dictionary<long, int>();
            /// <summary>
            /// Keys added during the current Split, so Rollback can take them back.
            /// </summary>
            private readonly List<long> m_added = new List<long>();
            /// <summary>
            /// Three entries per new vertex: corners a, b, c and their weights; its index is the
            /// original count plus its place here.
            /// </summary>
            public readonly List<int> Corners = new List<int>();
            public readonly List<float> Weights = new List<float>();

            public Cutter(float[] xyz, int vertices)
            {
                m_xyz = xyz;
                m_vertices = vertices;
            }

            /// <summary>
            /// Outside and Inside return without adding anything. Otherwise the triangle is clipped
            /// plane by plane: what lies beyond each plane is fanned into outside, and what
            /// survives all four into inside.
            /// </summary>
            public Fate Split(int a, int b, int c, double[] planes, List<int> outside, List<int> inside)
            {
                int count = planes.Length / 4;
                bool all = true;
                for (int p = 0; p < count; p++)
                {
                    double da = Side(a, planes, p), db = Side(b, planes, p), dc = Side(c, planes, p);
                    // All three corners beyond one plane put the whole triangle outside; corners
                    // within OnPlane count as on it.
                    if (da > OnPlane && db > OnPlane && dc > OnPlane) return Fate.Outside;
                    if (da > OnPlane || db > OnPlane || dc > OnPlane) all = false;
                }
                // Inside only when no corner is beyond any plane.
                if (all) return Fate.Inside;

                // Where this triangle's new corners begin, for Rollback.
                int mark = Corners.Count / 3;
                m_added.Clear();
                var piece = new List<Point>
                {
                    new Point { W0 = 1.0, Index = a },
                    new Point { W1 = 1.0, Index = b },
                    new Point { W2 = 1.0, Index = c },
                };
                var cutOut = new List<int>();
                var cutIn = new List<int>();
                for (int p = 0; p < count && piece.Count >= 3; p++)
                {
                    var kept = new List<Point>();
                    var dropped = new List<Point>();
                    for (int i = 0; i < piece.Count; i++)
                    {
                        var cur = piece[i];
                        var next = piece[(i + 1) % piece.Count];
                        double dc = Distance(a, b, c, cur, planes, p);
                        double dn = Distance(a, b, c, next, planes, p);
                        int sc = dc > OnPlane ? 1 : dc < -OnPlane ? -1 : 0;
                        int sn = dn > OnPlane ? 1 : dn < -OnPlane ? -1 : 0;
                        // A point on the plane (sign 0) goes into both halves, so each half closes
                        // along the cut.
                        if (sc <= 0) kept.Add(cur);
                        if (sc >= 0) dropped.Add(cur);
                        // Corners on opposite sides: the crossing is added to both halves.
                        if (sc * sn < 0)
                        {
                            // With dc 0.2 and dn −0.6, t is 0.25, a quarter of the way from cur to
                            // next, where the distance reaches 0.
                            double t = dc / (dc - dn);
                            var cut = Blend(cur, next, t);
                            cut.Index = Make(a, b, c, cut, p);
                            kept.Add(cut);
                            dropped.Add(cut);
                        }
                    }
                    // Each plane peels its outer part off the piece; the next plane sees only what
                    // stayed.
                    Fan(a, b, c, dropped, cutOut);
                    piece = kept;
                }
                Fan(a, b, c, piece, cutIn);

                // When every piece on one side came out too thin, the cut is undone and the
                // triangle is placed whole on the side that has pieces.
                if (cutIn.Count == 0 || cutOut.Count == 0)
                {
                    Rollback(mark);
                    return cutIn.Count == 0 ? Fate.Outside : Fate.Inside;
                }
                outside.AddRange(cutOut);
                inside.AddRange(cutIn);
                return Fate.Across;
            }

            /// <summary>
            /// Corners reused from earlier triangles stay; only those made since mark, and this
            /// Split's keys, go.
            /// </summary>
            private void Rollback(int mark)
            {
                Corners.RemoveRange(3 * mark, Corners.Count - 3 * mark);
                Weights.RemoveRange(3 * mark, Weights.Count - 3 * mark);
                for (int i = 0; i < m_added.Count; i++) m_onEdge.Remove(m_added[i]);
                m_added.Clear();
            }

            /// <summary>
            /// Index is -1 until Make assigns one.
            /// </summary>
            private static Point Blend(Point from, Point to, double t)
            {
                return new Point
                {
                    W0 = from.W0 + (to.W0 - from.W0) * t,
                    W1 = from.W1 + (to.W1 - from.W1) * t,
                    W2 = from.W2 + (to.W2 - from.W2) * t,
                    Index = -1
                };
            }

            // a triangle's own corner when only one weight is left; a point on an edge is reused
            // when the same edge was cut by the same plane before; otherwise a new corner made of three
            private int Make(int a, int b, int c, Point x, int plane)
            {
                // Tiny weights are snapped to zero and the rest renormalised, so a crossing at a
                // corner returns that corner and one on an edge keeps exactly two weights.
                double w0 = x.W0 < NoWeight ? 0.0 : x.W0;
                double w1 = x.W1 < NoWeight ? 0.0 : x.W1;
                double w2 = x.W2 < NoWeight ? 0.0 : x.W2;
                double sum = w0 + w1 + w2;
                // With no weight left it falls back to corner a.
                if (!(sum > 0.0)) return a;
                w0 /= sum; w1 /= sum; w2 /= sum;
                int corners = (w0 > 0.0 ? 1 : 0) + (w1 > 0.0 ? 1 : 0) + (w2 > 0.0 ? 1 : 0);
                if (corners == 1) return w0 > 0.0 ? a : (w1 > 0.0 ? b : c);

                long pair = -1;
                if (corners == 2)
                {
                    // from and to are the two corners that carry weight.
                    int from = w0 > 0.0 ? a : b;
                    int to = w2 > 0.0 ? c : b;
                    int lo = Math.Min(from, to), hi = Math.Max(from, to);
                    // Packs the sorted pair and the plane; with 100 vertices, edge 3–7 on plane 2
                    // gives (3 × 100 + 7) × 8 + 2 = 2458.
                    pair = ((long)lo * m_vertices + hi) * 8 + plane;
                    if (m_onEdge.TryGetValue(pair, out int same)) return same;
                }
                // New vertices are numbered after the originals, in the order made.
                int made = m_vertices + Corners.Count / 3;
                Corners.Add(a); Corners.Add(b); Corners.Add(c);
                Weights.Add((float)w0); Weights.Add((float)w1); Weights.Add((float)w2);
                if (pair >= 0) { m_onEdge[pair] = made; m_added.Add(pair); }
                return made;
            }

            // a piece with more than three corners is a fan of triangles around its first corner
            private void Fan(int a, int b, int c, List<Point> piece, List<int> into)
            {
                // Triangles (first, i, i+1) around the first point; Area2 is twice the area, so
                // pieces of area at or below LeastArea are skipped.
                for (int i = 1; i + 1 < piece.Count; i++)
                {
                    var p0 = piece[0]; var p1 = piece[i]; var p2 = piece[i + 1];
                    if (Area2(a, b, c, p0, p1, p2) <= 2.0 * LeastArea) continue;
                    into.Add(p0.Index); into.Add(p1.Index); into.Add(p2.Index);
                }
            }

            private double Area2(int a, int b, int c, Point p0, Point p1, Point p2)
            {
                Where(a, b, c, p0, out double ax, out double ay, out double az);
                Where(a, b, c, p1, out double bx, out double by, out double bz);
                Where(a, b, c, p2, out double cx, out double cy, out double cz);
                double e1x = bx - ax, e1y = by - ay, e1z = bz - az;
                double e2x = cx - ax, e2y = cy - ay, e2z = cz - az;
                double nx = e1y * e2z - e1z * e2y, ny = e1z * e2x - e1x * e2z, nz = e1x * e2y - e1y * e2x;
                return Math.Sqrt(nx * nx + ny * ny + nz * nz);
            }

            /// <summary>
            /// Turns weights back into a position on the original triangle.
            /// </summary>
            private void Where(int a, int b, int c, Point p, out double x, out double y, out double z)
            {
                x = p.W0 * m_xyz[3 * a] + p.W1 * m_xyz[3 * b] + p.W2 * m_xyz[3 * c];
                y = p.W0 * m_xyz[3 * a + 1] + p.W1 * m_xyz[3 * b + 1] + p.W2 * m_xyz[3 * c + 1];
                z = p.W0 * m_xyz[3 * a + 2] + p.W1 * m_xyz[3 * b + 2] + p.W2 * m_xyz[3 * c + 2];
            }

            /// <summary>
            /// Signed distance of a blended point from one plane, positive outside.
            /// </summary>
            private double Distance(int a, int b, int c, Point p, double[] planes, int plane)
            {
                Where(a, b, c, p, out double x, out double y, out double z);
                int q = 4 * plane;
                return planes[q] * x + planes[q + 1] * y + planes[q + 2] * z - planes[q + 3];
            }

            /// <summary>
            /// The same for an original vertex, used for the quick whole-triangle check.
            /// </summary>
            private double Side(int v, double[] planes, int plane)
            {
                int q = 4 * plane;
                return planes[q] * m_xyz[3 * v] + planes[q + 1] * m_xyz[3 * v + 1] + planes[q + 2] * m_xyz[3 * v + 2] - planes[q + 3];
            }
        }
    }
}
