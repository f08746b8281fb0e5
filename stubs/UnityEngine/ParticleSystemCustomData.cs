// Stand-in for UnityEngine.ParticleSystemCustomData: the custom data streams of a ParticleSystem (Unity's values).
namespace UnityEngine
{
    public enum ParticleSystemCustomData
    {
        Custom1 = 0,
        Custom2 = 1
    }
}
