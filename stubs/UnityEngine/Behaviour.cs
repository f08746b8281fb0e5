// Stand-in for UnityEngine.Behaviour: a component that can be switched on and off.
namespace UnityEngine
{
    public partial class Behaviour : Component
    {
        /// <summary>Only enabled behaviours get Start, Update, LateUpdate, FixedUpdate and OnGUI.</summary>
        public bool enabled { get; set; } = true;
    }
}
