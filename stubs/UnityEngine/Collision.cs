// Stand-in for UnityEngine.Collision: what OnCollisionEnter receives about a contact.
namespace UnityEngine
{
    public partial class Collision
    {
        /// <summary>The other body's rigidbody, or null when it has none.</summary>
        public Rigidbody rigidbody { get; set; }

        /// <summary>The collider that was struck.</summary>
        public Collider collider { get; set; }

        public Vector3 relativeVelocity { get; set; }
    }
}
