// Stand-in for UnityEngine.MeshCollider: stands as the box of its mesh's bounds; without a mesh it has no shape.
namespace UnityEngine
{
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override bool IsEmpty => sharedMesh == null;

        internal override bool GetBox(out Vector3 c, out Quaternion rotation, out Vector3 halfExtents)
        {
            Transform t = transform;
            Bounds local = sharedMesh != null ? sharedMesh.bounds : default;
            c = t.TransformPoint(local.center);
            rotation = t.rotation;
            halfExtents = Abs(Vector3.Scale(local.extents, t.lossyScale));
            return true;
        }
    }
}
