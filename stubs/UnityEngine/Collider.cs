// Stand-in for UnityEngine.Collider: the base of the colliders, with the world-space tests that Physics runs on them.
using System;

namespace UnityEngine
{
    public abstract partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The Rigidbody on this object or on the nearest parent that has one, or null.</summary>
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The world-space axis-aligned box around the collider.</summary>
        public virtual Bounds bounds =>
            GetBox(out Vector3 c, out Quaternion q, out Vector3 h) ? BoxBounds(c, q, h) : new Bounds(transform.position, Vector3.zero);

        /// <summary>True when the collider has no shape at all (a MeshCollider without a mesh); Physics skips it.</summary>
        internal virtual bool IsEmpty => false;

        /// <summary>The collider as a world-space box (centre, rotation, half size); false for colliders that are not boxes.</summary>
        internal virtual bool GetBox(out Vector3 center, out Quaternion rotation, out Vector3 halfExtents)
        {
            center = default;
            rotation = Quaternion.identity;
            halfExtents = default;
            return false;
        }

        /// <summary>The collider's box, or its world bounds when it is no box.</summary>
        private void WorldBox(out Vector3 center, out Quaternion rotation, out Vector3 halfExtents)
        {
            if (!GetBox(out center, out rotation, out halfExtents))
            {
                Bounds b = bounds;
                center = b.center;
                rotation = Quaternion.identity;
                halfExtents = b.extents;
            }
        }

        /// <summary>
        /// The nearest point where the ray (direction normalized) enters the collider within maxDistance,
        /// with point, normal, distance and collider set. A ray that starts inside finds nothing, as in Unity.
        /// </summary>
        protected internal virtual bool RayTest(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            WorldBox(out Vector3 c, out Quaternion q, out Vector3 h);
            bool found = RayBox(origin, direction, maxDistance, c, q, h, out hit);
            hit.collider = this;
            return found;
        }

        /// <summary>True when the collider and the sphere overlap.</summary>
        protected internal virtual bool OverlapsSphere(Vector3 center, float radius)
        {
            WorldBox(out Vector3 c, out Quaternion q, out Vector3 h);
            return (ClosestOnBox(center, c, q, h) - center).sqrMagnitude <= radius * radius;
        }

        /// <summary>True when the collider and the oriented box overlap.</summary>
        protected internal virtual bool OverlapsBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            WorldBox(out Vector3 c, out Quaternion q, out Vector3 h);
            return BoxesOverlap(c, q, h, center, orientation, halfExtents);
        }

        /// <summary>
        /// A sphere of the radius swept along the ray: the distance it travels before it touches the collider and
        /// the point touched. Boxes are grown by the radius; other colliders use the ray, stopped the radius early.
        /// </summary>
        protected internal virtual bool SphereTest(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            if (GetBox(out Vector3 c, out Quaternion q, out Vector3 h))
            {
                bool found = RayBox(origin, direction, maxDistance, c, q, h + new Vector3(radius, radius, radius), out hit);
                hit.point -= hit.normal * radius;
                hit.collider = this;
                return found;
            }
            if (!RayTest(origin, direction, maxDistance + radius, out hit))
            {
                return false;
            }
            hit.distance = Math.Max(0f, hit.distance - radius);
            hit.collider = this;
            return true;
        }

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        internal static Vector3 Clamp(Vector3 v, Vector3 h) =>
            new Vector3(Mathf.Clamp(v.x, -h.x, h.x), Mathf.Clamp(v.y, -h.y, h.y), Mathf.Clamp(v.z, -h.z, h.z));

        /// <summary>The world axis-aligned bounds of an oriented box.</summary>
        internal static Bounds BoxBounds(Vector3 c, Quaternion q, Vector3 h)
        {
            Vector3 ax = Abs(q * Vector3.right), ay = Abs(q * Vector3.up), az = Abs(q * Vector3.forward);
            return new Bounds(c, (ax * h.x + ay * h.y + az * h.z) * 2f);
        }

        /// <summary>The point of the oriented box nearest to p.</summary>
        internal static Vector3 ClosestOnBox(Vector3 p, Vector3 c, Quaternion q, Vector3 h) =>
            c + q * Clamp(Quaternion.Inverse(q) * (p - c), h);

        /// <summary>The point of the segment a-b nearest to p.</summary>
        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float sq = ab.sqrMagnitude;
            return sq < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / sq);
        }

        /// <summary>Ray against an oriented box by slabs; false when the ray starts inside.</summary>
        internal static bool RayBox(Vector3 origin, Vector3 direction, float maxDistance, Vector3 c, Quaternion q, Vector3 h, out RaycastHit hit)
        {
            hit = default;
            Quaternion inverse = Quaternion.Inverse(q);
            Vector3 o = inverse * (origin - c);
            Vector3 d = inverse * direction;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (Math.Abs(o[i]) > h[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i];
                float t2 = (h[i] - o[i]) / d[i];
                float enter = Math.Min(t1, t2), exit = Math.Max(t1, t2);
                if (enter > near)
                {
                    near = enter;
                    axis = i;
                    sign = d[i] > 0f ? -1f : 1f;
                }
                far = Math.Min(far, exit);
                if (near > far)
                {
                    return false;
                }
            }
            if (axis < 0 || near < 0f || near > maxDistance)
            {
                return false;
            }
            Vector3 normal = Vector3.zero;
            normal[axis] = sign;
            hit.distance = near;
            hit.point = origin + direction * near;
            hit.normal = q * normal;
            return true;
        }

        /// <summary>Ray against a sphere; false when the ray starts inside.</summary>
        internal static bool RaySphere(Vector3 origin, Vector3 direction, float maxDistance, Vector3 c, float r, out RaycastHit hit)
        {
            hit = default;
            Vector3 oc = origin - c;
            float b = Vector3.Dot(oc, direction);
            float cc = oc.sqrMagnitude - r * r;
            float disc = b * b - cc;
            if (cc < 0f || disc < 0f)
            {
                return false;
            }
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f || t > maxDistance)
            {
                return false;
            }
            hit.distance = t;
            hit.point = origin + direction * t;
            hit.normal = r > 0f ? (hit.point - c) / r : -direction;
            return true;
        }

        /// <summary>Whether two oriented boxes overlap, by the separating axis test over all 15 axes.</summary>
        internal static bool BoxesOverlap(Vector3 ca, Quaternion qa, Vector3 ha, Vector3 cb, Quaternion qb, Vector3 hb)
        {
            Vector3[] a = { qa * Vector3.right, qa * Vector3.up, qa * Vector3.forward };
            Vector3[] b = { qb * Vector3.right, qb * Vector3.up, qb * Vector3.forward };
            Vector3 between = cb - ca;
            bool Separated(Vector3 axis)
            {
                if (axis.sqrMagnitude < 1e-10f)
                {
                    return false;
                }
                float ra = ha.x * Math.Abs(Vector3.Dot(a[0], axis)) + ha.y * Math.Abs(Vector3.Dot(a[1], axis)) + ha.z * Math.Abs(Vector3.Dot(a[2], axis));
                float rb = hb.x * Math.Abs(Vector3.Dot(b[0], axis)) + hb.y * Math.Abs(Vector3.Dot(b[1], axis)) + hb.z * Math.Abs(Vector3.Dot(b[2], axis));
                return Math.Abs(Vector3.Dot(between, axis)) > ra + rb;
            }
            for (int i = 0; i < 3; i++)
            {
                if (Separated(a[i]) || Separated(b[i]))
                {
                    return false;
                }
            }
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    if (Separated(Vector3.Cross(a[i], b[j])))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
