// Stand-in for UnityEngine.FilterMode: how a Texture is filtered (Unity's values).
namespace UnityEngine
{
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }
}
