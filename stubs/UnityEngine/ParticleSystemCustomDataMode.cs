// Stand-in for UnityEngine.ParticleSystemCustomDataMode: what a custom data stream holds (Unity's values).
namespace UnityEngine
{
    public enum ParticleSystemCustomDataMode
    {
        Disabled = 0,
        Vector = 1,
        Color = 2
    }
}
