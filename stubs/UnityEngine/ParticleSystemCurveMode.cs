// Stand-in for UnityEngine.ParticleSystemCurveMode: what a MinMaxCurve holds (Unity's values).
namespace UnityEngine
{
    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3
    }
}
