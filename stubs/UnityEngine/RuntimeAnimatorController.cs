// Stand-in for UnityEngine.RuntimeAnimatorController: an animator controller, of which only its clips are kept.
namespace UnityEngine
{
    public partial class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }
}
