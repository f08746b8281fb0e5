// Stand-in for UnityEngine.ParticleSystemCullingMode: what a ParticleSystem does when out of view (Unity's values).
namespace UnityEngine
{
    public enum ParticleSystemCullingMode
    {
        Automatic = 0,
        PauseAndCatchup = 1,
        Pause = 2,
        AlwaysSimulate = 3
    }
}
