// Stand-in for UnityEngine.LightRenderMode: how a Light is rendered (Unity's values).
namespace UnityEngine
{
    public enum LightRenderMode
    {
        Auto = 0,
        ForcePixel = 1,
        ForceVertex = 2
    }
}
