// Stand-in for UnityEngine.RenderTextureFormat: the pixel format of a RenderTexture (Unity's values).
namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2
    }
}
