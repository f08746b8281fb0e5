// Stand-in for UnityEngine.Mesh: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace UnityEngine
{
    public sealed partial class Mesh : Object
    {
        public Mesh() { }
        public Matrix4x4[] bindposes { get; set; }
        public int blendShapeCount { get; set; }
        public BoneWeight[] boneWeights { get; set; }
        public Bounds bounds { get; set; }
        public Color[] colors { get; set; }
        public int[] GetTriangles(int p0) { return default; }
        public void GetUVs(int p0, List<Vector4> p1) { }
        public int GetVertexAttributeDimension(VertexAttribute p0) { return default; }
        public void GetVertices(List<Vector3> p0) { }
        public bool HasVertexAttribute(VertexAttribute p0) { return default; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; set; }
        public Vector3[] normals { get; set; }
        public void RecalculateBounds() { }
        public void SetNormals(List<Vector3> p0) { }
        public void SetTangents(List<Vector4> p0) { }
        public void SetTriangles(List<int> p0, int p1) { }
        public void SetTriangles(int[] p0, int p1, bool p2) { }
        public void SetUVs(int p0, List<Vector2> p1) { }
        public void SetUVs(int p0, List<Vector3> p1) { }
        public void SetUVs(int p0, List<Vector4> p1) { }
        public void SetVertices(List<Vector3> p0) { }
        public int subMeshCount { get; set; }
        public Vector4[] tangents { get; set; }
        public int[] triangles { get; set; }
        public int vertexCount { get; set; }
        public Vector3[] vertices { get; set; }
    }
}
