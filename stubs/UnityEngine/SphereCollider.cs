// Stand-in for UnityEngine.SphereCollider: a sphere about center, its radius scaled by the largest axis of the object's scale.
using System;

namespace UnityEngine
{
    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private void World(out Vector3 c, out float r)
        {
            Transform t = transform;
            Vector3 s = Abs(t.lossyScale);
            c = t.TransformPoint(center);
            r = Math.Abs(radius) * Math.Max(s.x, Math.Max(s.y, s.z));
        }

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 c, out float r);
                return new Bounds(c, new Vector3(r, r, r) * 2f);
            }
        }

        protected internal override bool RayTest(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            World(out Vector3 c, out float r);
            bool found = RaySphere(origin, direction, maxDistance, c, r, out hit);
            hit.collider = this;
            return found;
        }

        protected internal override bool SphereTest(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            World(out Vector3 c, out float r);
            bool found = RaySphere(origin, direction, maxDistance, c, r + radius, out hit);
            hit.point -= hit.normal * radius;
            hit.collider = this;
            return found;
        }

        protected internal override bool OverlapsSphere(Vector3 center, float radius)
        {
            World(out Vector3 c, out float r);
            return (c - center).sqrMagnitude <= (r + radius) * (r + radius);
        }

        protected internal override bool OverlapsBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            World(out Vector3 c, out float r);
            return (ClosestOnBox(c, center, orientation, halfExtents) - c).sqrMagnitude <= r * r;
        }
    }
}
