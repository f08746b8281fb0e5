// Stand-in for UnityEngine.PostProcessing.PostProcessingBehaviour: the camera script that holds a post-processing profile.
namespace UnityEngine.PostProcessing
{
    public sealed partial class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile { get; set; }
    }
}
