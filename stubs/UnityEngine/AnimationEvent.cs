// Stand-in for UnityEngine.AnimationEvent: an event in an animation clip.
namespace UnityEngine
{
    public partial class AnimationEvent
    {
        public Object objectReferenceParameter { get; set; }
    }
}
