// Stand-in for UnityEngine.BoxCollider: a box of size about center in the object's space.
namespace UnityEngine
{
    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool GetBox(out Vector3 c, out Quaternion rotation, out Vector3 halfExtents)
        {
            Transform t = transform;
            c = t.TransformPoint(center);
            rotation = t.rotation;
            halfExtents = Abs(Vector3.Scale(size, t.lossyScale)) * 0.5f;
            return true;
        }
    }
}
