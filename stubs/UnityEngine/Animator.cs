// Stand-in for UnityEngine.Animator: keeps its animator controller.
namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }
}
