// Stand-in for UnityEngine.ParticleSystemStopAction: what happens when a ParticleSystem stops (Unity's values).
namespace UnityEngine
{
    public enum ParticleSystemStopAction
    {
        None = 0,
        Disable = 1,
        Destroy = 2,
        Callback = 3
    }
}
