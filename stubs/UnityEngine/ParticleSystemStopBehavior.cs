// Stand-in for UnityEngine.ParticleSystemStopBehavior: whether stopping a ParticleSystem clears its particles (Unity's values).
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }
}
