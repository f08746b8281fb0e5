// Stand-in for UnityEngine.ParticleSystemAnimationMode: how a texture sheet animation picks frames (Unity's values).
namespace UnityEngine
{
    public enum ParticleSystemAnimationMode
    {
        Grid = 0,
        Sprites = 1
    }
}
