// Stand-in for UnityEngine.ParticleSystemGradientMode: what a MinMaxGradient holds (Unity's values).
namespace UnityEngine
{
    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
        RandomColor = 4
    }
}
