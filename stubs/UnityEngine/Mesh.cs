// Stand-in for UnityEngine.Mesh: holds vertex data, uv channels and triangles per submesh; bounds come from the vertices.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector4[] m_tangents = new Vector4[0];
        private Color[] m_colors = new Color[0];
        private BoneWeight[] m_boneWeights = new BoneWeight[0];
        private Matrix4x4[] m_bindposes = new Matrix4x4[0];
        private List<Vector4>[] m_uvs = new List<Vector4>[8];
        private int[] m_uvDimensions = new int[8];
        private List<int[]> m_subMeshes = new List<int[]> { new int[0] };

        public Mesh()
        {
        }

        private static T[] Copy<T>(T[] values) => values != null ? (T[])values.Clone() : new T[0];

        public Vector3[] vertices
        {
            get => Copy(m_vertices);
            set => m_vertices = Copy(value);
        }

        public Vector3[] normals
        {
            get => Copy(m_normals);
            set => m_normals = Copy(value);
        }

        public Vector4[] tangents
        {
            get => Copy(m_tangents);
            set => m_tangents = Copy(value);
        }

        public Color[] colors
        {
            get => Copy(m_colors);
            set => m_colors = Copy(value);
        }

        public BoneWeight[] boneWeights
        {
            get => Copy(m_boneWeights);
            set => m_boneWeights = Copy(value);
        }

        public Matrix4x4[] bindposes
        {
            get => Copy(m_bindposes);
            set => m_bindposes = Copy(value);
        }

        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Always true in this stub, unlike Unity, where a mesh imported without read/write access
        /// reports false.
        /// </summary>
        public bool isReadable => true;
        /// <summary>
        /// Always 0 in this stub, which keeps no blend shapes, unlike Unity, which counts the
        /// mesh's blend shapes.
        /// </summary>
        public int blendShapeCount => 0;

        /// <summary>All triangles of all submeshes; setting it leaves one submesh and recalculates the bounds.</summary>
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] part in m_subMeshes)
                {
                    all.AddRange(part);
                }
                return all.ToArray();
            }
            set
            {
                // The indices are stored without checking them against vertexCount, unlike Unity,
                // which logs an error and keeps the old triangles when an index points past the
                // vertices.
                m_subMeshes = new List<int[]> { Copy(value) };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set
            {
                while (m_subMeshes.Count < value)
                {
                    m_subMeshes.Add(new int[0]);
                }
                if (value >= 0 && m_subMeshes.Count > value)
                {
                    m_subMeshes.RemoveRange(value, m_subMeshes.Count - value);
                }
            }
        }

        /// <summary>
        /// An out-of-range submesh throws ArgumentOutOfRangeException from the list in this stub,
        /// unlike Unity, which logs an error and returns an empty array.
        /// </summary>
        public int[] GetTriangles(int submesh) => Copy(m_subMeshes[submesh]);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            // This stub grows subMeshCount to fit the index, unlike Unity, which logs an error and
            // sets nothing when the submesh index is out of range.
            if (submesh >= m_subMeshes.Count)
            {
                subMeshCount = submesh + 1;
            }
            m_subMeshes[submesh] = Copy(triangles);
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(m_vertices);
        }

        public void SetVertices(List<Vector3> inVertices) => m_vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => m_normals = inNormals.ToArray();
        public void SetTangents(List<Vector4> inTangents) => m_tangents = inTangents.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs) => StoreUVs(channel, uvs.ConvertAll(v => (Vector4)v), 2);
        public void SetUVs(int channel, List<Vector3> uvs) => StoreUVs(channel, uvs.ConvertAll(v => (Vector4)v), 3);
        public void SetUVs(int channel, List<Vector4> uvs) => StoreUVs(channel, new List<Vector4>(uvs), 4);

        private void StoreUVs(int channel, List<Vector4> uvs, int dimension)
        {
            m_uvs[channel] = uvs;
            m_uvDimensions[channel] = uvs.Count > 0 ? dimension : 0;
        }

        /// <summary>Fills the list with the channel's uvs (unused components zero); empty when the channel is not set.</summary>
        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            if (m_uvs[channel] != null)
            {
                uvs.AddRange(m_uvs[channel]);
            }
        }

        public bool HasVertexAttribute(VertexAttribute attr) => GetVertexAttributeDimension(attr) > 0;

        /// <summary>How many components the attribute has in the stored data, 0 when it is absent.</summary>
        public int GetVertexAttributeDimension(VertexAttribute attr)
        {
            switch (attr)
            {
                case VertexAttribute.Position: return m_vertices.Length > 0 ? 3 : 0;
                case VertexAttribute.Normal: return m_normals.Length > 0 ? 3 : 0;
                case VertexAttribute.Tangent: return m_tangents.Length > 0 ? 4 : 0;
                case VertexAttribute.Color: return m_colors.Length > 0 ? 4 : 0;
                case VertexAttribute.BlendWeight:
                case VertexAttribute.BlendIndices: return m_boneWeights.Length > 0 ? 4 : 0;
                default:
                    int channel = attr - VertexAttribute.TexCoord0;
                    return channel >= 0 && channel < 8 ? m_uvDimensions[channel] : 0;
            }
        }

        /// <summary>Sets bounds to the box around the vertices.</summary>
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Bounds box = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices)
            {
                box.Encapsulate(v);
            }
            bounds = box;
        }
    }
}
