// Stand-in for UnityEngine.Rigidbody: a body that Physics.Simulate moves with gravity and its velocity until it lands.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        private static readonly Dictionary<Type, MethodInfo> s_onCollisionEnter = new Dictionary<Type, MethodInfo>();

        private Vector3 m_velocity;
        private Vector3 m_angularVelocity;
        private bool m_sleeping;
        private Collider m_restingOn;
        private Vector3 m_restAt;

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }

        /// <summary>The velocity in metres a second; a non-zero value wakes the body.</summary>
        public Vector3 linearVelocity
        {
            get => m_velocity;
            set
            {
                m_velocity = value;
                if (value.sqrMagnitude > 0f)
                {
                    m_sleeping = false;
                }
            }
        }

        /// <summary>The turn in radians a second about the vector's direction; a non-zero value wakes the body.</summary>
        public Vector3 angularVelocity
        {
            get => m_angularVelocity;
            set
            {
                m_angularVelocity = value;
                if (value.sqrMagnitude > 0f)
                {
                    m_sleeping = false;
                }
            }
        }

        /// <summary>The centre of the body's own solid colliders, or its position when it has none.</summary>
        public Vector3 worldCenterOfMass
        {
            get
            {
                Bounds own = OwnBounds(out bool any);
                return any ? own.center : transform.position;
            }
        }

        /// <summary>True when the body is at rest and physics leaves it alone until it is woken.</summary>
        public bool IsSleeping() => m_sleeping;

        public void WakeUp()
        {
            m_sleeping = false;
        }

        /// <summary>Changes the velocity (a mass of 1 is assumed for Force and Impulse).</summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            bool perSecond = mode == ForceMode.Force || mode == ForceMode.Acceleration;
            linearVelocity = m_velocity + (perSecond ? force * Time.fixedDeltaTime : force);
        }

        /// <summary>The world bounds of the body's own colliders that are not triggers.</summary>
        private Bounds OwnBounds(out bool any)
        {
            Bounds box = default;
            any = false;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c == null || !c.enabled || c.isTrigger || c.IsEmpty || c.attachedRigidbody != this)
                {
                    continue;
                }
                if (any)
                {
                    box.Encapsulate(c.bounds);
                }
                else
                {
                    box = c.bounds;
                    any = true;
                }
            }
            return box;
        }

        /// <summary>
        /// One physics step: gravity and velocity move the body (its own colliders swept as their box along the
        /// motion) until it meets a solid collider; there it stops, sleeps, and OnCollisionEnter goes to both sides.
        /// </summary>
        internal void Step(float dt)
        {
            Transform t = transform;
            // A sleeping body wakes when something moves it, as a teleported body does in Unity.
            if (isKinematic || (m_sleeping && t.position == m_restAt))
            {
                return;
            }
            m_sleeping = false;
            int freeze = (int)constraints;
            Vector3 v = m_velocity;
            if (useGravity)
            {
                v += Physics.gravity * dt;
            }
            for (int axis = 0; axis < 3; axis++)
            {
                if ((freeze & ((int)RigidbodyConstraints.FreezePositionX << axis)) != 0)
                {
                    v[axis] = 0f;
                }
            }
            m_velocity = v;
            if ((freeze & (int)RigidbodyConstraints.FreezeRotation) == 0 && m_angularVelocity.sqrMagnitude > 1e-12f)
            {
                t.rotation = Quaternion.AngleAxis(m_angularVelocity.magnitude * dt * Mathf.Rad2Deg, m_angularVelocity) * t.rotation;
            }
            Vector3 move = v * dt;
            float distance = move.magnitude;
            if (distance < 1e-6f)
            {
                if (v.sqrMagnitude < 1e-8f && m_angularVelocity.sqrMagnitude < 1e-8f)
                {
                    m_sleeping = true;
                    m_restAt = t.position;
                }
                return;
            }
            Vector3 way = move / distance;
            Bounds own = OwnBounds(out bool any);
            Vector3 from = any ? own.center : t.position;
            Vector3 e = own.extents;
            float reach = Math.Abs(way.x) * e.x + Math.Abs(way.y) * e.y + Math.Abs(way.z) * e.z;
            if (!detectCollisions || !Physics.Cast(from, way, 0f, distance + reach, Physics.AllLayers, QueryTriggerInteraction.Ignore, this, out RaycastHit hit))
            {
                t.position += move;
                m_restingOn = null;
                return;
            }
            t.position += way * Math.Max(hit.distance - reach, -reach);
            Rigidbody other = hit.collider.attachedRigidbody;
            Vector3 relative = other != null ? v - other.m_velocity : v;
            m_velocity = Vector3.zero;
            m_angularVelocity = Vector3.zero;
            m_sleeping = true;
            m_restAt = t.position;
            if (hit.collider == m_restingOn)
            {
                return;
            }
            m_restingOn = hit.collider;
            Send(gameObject, new Collision { rigidbody = other, collider = hit.collider, relativeVelocity = relative });
            if (other != null)
            {
                Send(other.gameObject, new Collision { rigidbody = this, collider = GetComponentInChildren<Collider>(false), relativeVelocity = -relative });
            }
        }

        /// <summary>Calls OnCollisionEnter(Collision) on every script of the object, enabled or not, as Unity does.</summary>
        private static void Send(GameObject target, Collision collision)
        {
            if (target == null)
            {
                return;
            }
            foreach (MonoBehaviour script in target.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (script == null || script.gameObject != target)
                {
                    continue;
                }
                Type type = script.GetType();
                if (!s_onCollisionEnter.TryGetValue(type, out MethodInfo method))
                {
                    for (Type walk = type; walk != null && method == null; walk = walk.BaseType)
                    {
                        method = walk.GetMethod("OnCollisionEnter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                            null, new[] { typeof(Collision) }, null);
                    }
                    s_onCollisionEnter[type] = method;
                }
                try
                {
                    method?.Invoke(script, new object[] { collision });
                }
                catch (TargetInvocationException error)
                {
                    System.Console.Error.WriteLine("OnCollisionEnter of " + type.Name + " failed: " + error.InnerException);
                }
            }
        }
    }
}
