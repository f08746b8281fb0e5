// Stand-in for UnityEngine.ParticleSystemSortMode: the order particles are drawn in (Unity's values).
namespace UnityEngine
{
    public enum ParticleSystemSortMode
    {
        None = 0,
        Distance = 1,
        OldestInFront = 2,
        YoungestInFront = 3
    }
}
