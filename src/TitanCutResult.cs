using System;

namespace WeaponsOfMassDestruction
{
    /// <summary>The centre and radius of a sphere marking one of the Titan's eyes.</summary>
    public struct TitanEye
    {
        public float X, Y, Z, Radius;

        public TitanEye(float x, float y, float z, float radius)
        {
            X = x;
            Y = y;
            Z = z;
            Radius = radius;
        }
    }

    /// <summary>The result of cutting the Titan's mesh.</summary>
    public sealed class TitanCutResult
    {
        /// <summary>The corners the cut added.</summary>
        public int[] NewCorners = new int[0];
        /// <summary>The weights of the added corners.</summary>
        public float[] NewWeights = new float[0];

        /// <summary>The vertex count before the cut.</summary>
        public int VertexCount;
        /// <summary>One for every submesh, in the order the mesh wrote them.</summary>
        public int Submeshes { get { return Untouched.Length; } }

        /// <summary>How many vertices the cut added.</summary>
        public int NewVertexCount { get { return NewCorners.Length / 3; } }

        /// <summary>The triangles that needed no edit, per submesh.</summary>
        public int[][] Untouched = new int[0][];
        /// <summary>The eye triangles, per submesh.</summary>
        public int[][] Eyes = new int[0][];
        /// <summary>The triangles that cross the cut, per submesh.</summary>
        public int[][] Crossed = new int[0][];
        /// <summary>The outer side of <see cref="Crossed"/>, per submesh.</summary>
        public int[][] Outside = new int[0][];
        /// <summary>
        /// The first two add up to CrossedTriangles.
        /// </summary>
        public int TakenWhole;
        public int CutAcross;
        public int Eyeballs;
        public int Sockets;

        /// <summary>The triangles taken whole plus those cut across.</summary>
        public int CrossedTriangles { get { return TakenWhole + CutAcross; } }

        /// <summary>The triangles of one submesh: the untouched ones, the eyes unless windows is set,
        /// then the outside ones when open, else the crossed ones.</summary>
        public int[] Triangles(int submesh, bool open, bool windows)
        {
            // An out-of-range submesh gives an empty list rather than an exception. Eyes, Crossed
            // and Outside are indexed by the same number, so each must be at least as long as
            // Untouched.
            if (submesh < 0 || submesh >= Submeshes)
                return new int[0];

            // open swaps the crossed triangles for their outer side. windows leaves the eye
            // triangles out.
            int[] cut = open ? Outside[submesh] : Crossed[submesh];
            int[] eye = windows ? new int[0] : Eyes[submesh];
            // The three parts are copied end to end in this order, each keeping its length, so
            // index triples stay whole.
            int[] all = new int[Untouched[submesh].Length + eye.Length + cut.Length];

            Array.Copy(Untouched[submesh], 0, all, 0, Untouched[submesh].Length);
            Array.Copy(eye, 0, all, Untouched[submesh].Length, eye.Length);
            Array.Copy(cut, 0, all, Untouched[submesh].Length + eye.Length, cut.Length);
            return all;
        }

        /// <summary>The triangles of each flap.</summary>
        public int[][] Flap = new int[0][];

        /// <summary>How many triangles the flaps hold in all.</summary>
        public int FlapPieces { get {int n = 0; for (int i = 0; i < Flap.Length; i = i + 1) n = n + (Flap[i].Length / 3); return n;} }

    }
}
