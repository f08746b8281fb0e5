// Stand-in for UnityEngine.ParticleSystemScalingMode: how a ParticleSystem takes its scale (Unity's values).
namespace UnityEngine
{
    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1,
        Shape = 2
    }
}
