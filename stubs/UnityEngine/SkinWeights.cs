// Stand-in for UnityEngine.SkinWeights: how many bones move each vertex, as a quality setting (Unity's values).
namespace UnityEngine
{
    public enum SkinWeights
    {
        None = 0,
        OneBone = 1,
        TwoBones = 2,
        FourBones = 4,
        Unlimited = 255
    }
}
