// Stand-in for UnityEngine.TextureFormat: the pixel format of a Texture2D (Unity's values).
namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }
}
