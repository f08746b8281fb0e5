// Stand-in for UnityEngine.Physics: rays, sweeps and overlaps against every enabled collider on an active object, and the rigidbody step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);

        /// <summary>Every collider the ray enters, one hit each, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-6f)
            {
                return hits.ToArray();
            }
            direction /= length;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (c.RayTest(origin, direction, maxDistance, out RaycastHit hit))
                {
                    hit.collider = c;
                    hits.Add(hit);
                }
            }
            // The hits are sorted nearest first in this stub, while Unity's RaycastAll promises no
            // order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (c.OverlapsBox(center, halfExtents, orientation))
                {
                    found.Add(c);
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Fills results with the colliders that overlap the capsule from point0 to point1 (tested as spheres of the
        /// radius set along it at half-radius steps) and returns how many were stored.
        /// </summary>
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Bounds reach = new Bounds(point0, Vector3.zero);
            reach.Encapsulate(point1);
            reach.Expand(radius * 2f);
            // Unlike Unity, which tests the exact capsule, this stub tests at most 257 spheres
            // spaced along the segment, so a collider that only grazes the surface between two
            // samples can be missed.
            int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(point0, point1) / Math.Max(radius * 0.5f, 1e-3f)), 1, 256);
            int count = 0;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length)
                {
                    break;
                }
                if (!reach.Intersects(c.bounds))
                {
                    continue;
                }
                for (int i = 0; i <= steps; i++)
                {
                    if (c.OverlapsSphere(Vector3.Lerp(point0, point1, i / (float)steps), radius))
                    {
                        results[count++] = c;
                        break;
                    }
                }
            }
            return count;
        }

        /// <summary>Moves every awake, non-kinematic rigidbody on an active object by one step of dt seconds.</summary>
        public static void Simulate(float step)
        {
            if (step <= 0f)
            {
                return;
            }
            foreach (Rigidbody body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                if (body != null && body.gameObject.activeInHierarchy)
                {
                    body.Step(step);
                }
            }
        }

        /// <summary>The nearest hit of a ray (radius 0) or swept sphere, skipping the colliders of the ignored body.</summary>
        internal static bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction triggers, Rigidbody ignore, out RaycastHit nearest)
        {
            nearest = default;
            float length = direction.magnitude;
            if (length < 1e-6f)
            {
                return false;
            }
            direction /= length;
            bool found = false;
            foreach (Collider c in Colliders(layerMask, triggers))
            {
                if (ignore != null && c.attachedRigidbody == ignore)
                {
                    continue;
                }
                RaycastHit hit;
                bool struck = radius > 0f ? c.SphereTest(origin, direction, radius, maxDistance, out hit) : c.RayTest(origin, direction, maxDistance, out hit);
                if (struck && (!found || hit.distance < nearest.distance))
                {
                    hit.collider = c;
                    nearest = hit;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>The enabled colliders on active objects in the layer mask; triggers unless told to ignore them.</summary>
        private static List<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
        {
            List<Collider> list = new List<Collider>();
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                // Any mode other than Ignore keeps triggers, so UseGlobal always hits them here,
                // while Unity decides UseGlobal by Physics.queriesHitTriggers.
                if (c == null || !c.enabled || c.IsEmpty || (c.isTrigger && triggers == QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                GameObject go = c.gameObject;
                if (go != null && go.activeInHierarchy && (layerMask & (1 << go.layer)) != 0)
                {
                    list.Add(c);
                }
            }
            return list;
        }
    }
}
