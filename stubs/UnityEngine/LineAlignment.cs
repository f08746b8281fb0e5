// Stand-in for UnityEngine.LineAlignment: which way a LineRenderer faces (Unity's values).
namespace UnityEngine
{
    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1
    }
}
