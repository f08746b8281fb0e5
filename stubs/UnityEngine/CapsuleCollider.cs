// Stand-in for UnityEngine.CapsuleCollider: a capsule about center along the object's x, y or z axis (direction 0, 1, 2).
using System;

namespace UnityEngine
{
    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public int direction { get; set; } = 1;
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;

        /// <summary>The world ends of the capsule's inner segment and its world radius.</summary>
        private void World(out Vector3 a, out Vector3 b, out float r)
        {
            Transform t = transform;
            Vector3 s = Abs(t.lossyScale);
            int axis = Mathf.Clamp(direction, 0, 2);
            Vector3 local = Vector3.zero;
            local[axis] = 1f;
            float across = axis == 0 ? Math.Max(s.y, s.z) : axis == 1 ? Math.Max(s.x, s.z) : Math.Max(s.x, s.y);
            r = Math.Abs(radius) * across;
            float half = Math.Max(0f, Math.Abs(height) * s[axis] * 0.5f - r);
            Vector3 c = t.TransformPoint(center);
            Vector3 along = t.rotation * local * half;
            a = c - along;
            b = c + along;
        }

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 a, out Vector3 b, out float r);
                Bounds box = new Bounds(a, Vector3.zero);
                box.Encapsulate(b);
                box.Expand(r * 2f);
                return box;
            }
        }

        protected internal override bool RayTest(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            bool found = RayCapsule(origin, direction, maxDistance, a, b, r, out hit);
            hit.collider = this;
            return found;
        }

        protected internal override bool SphereTest(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            bool found = RayCapsule(origin, direction, maxDistance, a, b, r + radius, out hit);
            hit.point -= hit.normal * radius;
            hit.collider = this;
            return found;
        }

        protected internal override bool OverlapsSphere(Vector3 center, float radius)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            return (ClosestOnSegment(center, a, b) - center).sqrMagnitude <= (r + radius) * (r + radius);
        }

        protected internal override bool OverlapsBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            // The distance from a point of the segment to the box is convex along the segment, so a ternary search finds its least.
            float Gap(float s)
            {
                Vector3 p = Vector3.LerpUnclamped(a, b, s);
                return (ClosestOnBox(p, center, orientation, halfExtents) - p).sqrMagnitude;
            }
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Gap(m1) <= Gap(m2))
                {
                    hi = m2;
                }
                else
                {
                    lo = m1;
                }
            }
            return Gap((lo + hi) * 0.5f) <= r * r;
        }

        /// <summary>Ray against the capsule: the nearest entry through its side or either end; false when the ray starts inside.</summary>
        private static bool RayCapsule(Vector3 origin, Vector3 direction, float maxDistance, Vector3 a, Vector3 b, float r, out RaycastHit hit)
        {
            hit = default;
            if ((ClosestOnSegment(origin, a, b) - origin).sqrMagnitude < r * r)
            {
                return false;
            }
            bool found = false;
            if (RaySphere(origin, direction, maxDistance, a, r, out RaycastHit end))
            {
                hit = end;
                found = true;
            }
            if (RaySphere(origin, direction, maxDistance, b, r, out end) && (!found || end.distance < hit.distance))
            {
                hit = end;
                found = true;
            }
            Vector3 axis = b - a;
            float length = axis.magnitude;
            if (length > 1e-6f)
            {
                Vector3 u = axis / length;
                Vector3 w = origin - a;
                Vector3 dp = direction - u * Vector3.Dot(direction, u);
                Vector3 wp = w - u * Vector3.Dot(w, u);
                float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(dp, wp), qc = Vector3.Dot(wp, wp) - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float t = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    Vector3 p = origin + direction * t;
                    float s = Vector3.Dot(p - a, u);
                    if (t >= 0f && t <= maxDistance && s >= 0f && s <= length && (!found || t < hit.distance))
                    {
                        hit.distance = t;
                        hit.point = p;
                        hit.normal = (p - (a + u * s)) / r;
                        found = true;
                    }
                }
            }
            return found;
        }
    }
}
