// Stand-in for UnityEngine.AnimationClip: an animation, of which only its events are kept.
namespace UnityEngine
{
    public partial class AnimationClip : Object
    {
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
    }
}
