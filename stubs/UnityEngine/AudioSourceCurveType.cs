// Stand-in for UnityEngine.AudioSourceCurveType: which custom curve of an AudioSource is set (Unity's values).
namespace UnityEngine
{
    public enum AudioSourceCurveType
    {
        CustomRolloff = 0,
        SpatialBlend = 1,
        ReverbZoneMix = 2,
        Spread = 3
    }
}
