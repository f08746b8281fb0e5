// Stand-in for UnityEngine.PostProcessing.PostProcessingModel: one post-processing effect that can be switched on or off.
namespace UnityEngine.PostProcessing
{
    public abstract partial class PostProcessingModel
    {
        public bool enabled { get; set; }
    }
}
