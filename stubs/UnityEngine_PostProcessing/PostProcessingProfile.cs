// Stand-in for UnityEngine.PostProcessing.PostProcessingProfile: the set of post-processing effects of a camera.
namespace UnityEngine.PostProcessing
{
    public partial class PostProcessingProfile : ScriptableObject
    {
        public AntialiasingModel antialiasing { get; set; } = new AntialiasingModel();
        /// <summary>
        /// Every effect but antialiasing is a bare model with only its switch here, whereas Unity's
        /// post-processing profile gives each effect its own model type carrying its settings.
        /// </summary>
        public PostProcessingModel ambientOcclusion { get; set; } = new Effect();
        public PostProcessingModel bloom { get; set; } = new Effect();
        public PostProcessingModel chromaticAberration { get; set; } = new Effect();
        public PostProcessingModel colorGrading { get; set; } = new Effect();
        public PostProcessingModel debugViews { get; set; } = new Effect();
        public PostProcessingModel depthOfField { get; set; } = new Effect();
        public PostProcessingModel eyeAdaptation { get; set; } = new Effect();
        public PostProcessingModel fog { get; set; } = new Effect();
        public PostProcessingModel grain { get; set; } = new Effect();
        public PostProcessingModel motionBlur { get; set; } = new Effect();
        public PostProcessingModel screenSpaceReflection { get; set; } = new Effect();
        public PostProcessingModel vignette { get; set; } = new Effect();

        /// <summary>A plain effect with nothing but its switch.</summary>
        private sealed class Effect : PostProcessingModel
        {
        }
    }
}
