// Stand-in for UnityEngine.ParticleSystemSimulationSpace: the space particles move in (Unity's values).
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
    }
}
