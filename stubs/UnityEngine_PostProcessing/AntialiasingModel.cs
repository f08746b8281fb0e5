// Stand-in for UnityEngine.PostProcessing.AntialiasingModel: the antialiasing effect and its method.
namespace UnityEngine.PostProcessing
{
    public partial class AntialiasingModel : PostProcessingModel
    {
        public AntialiasingModel.Settings settings { get; set; }

        public enum Method
        {
            Fxaa = 0,
            Taa = 1
        }

        public partial struct Settings
        {
            public AntialiasingModel.Method method { get; set; }
        }
    }
}
