// Stand-in for UnityEngine.QualitySettings: the quality settings the plug-in reads.
namespace UnityEngine
{
    public static partial class QualitySettings
    {
        public static SkinWeights skinWeights { get; set; } = SkinWeights.FourBones;
    }
}
