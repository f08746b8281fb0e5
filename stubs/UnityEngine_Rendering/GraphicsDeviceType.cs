// Stand-in for UnityEngine.Rendering.GraphicsDeviceType: the graphics API in use; Null means no graphics (Unity's values).
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGLES2 = 8,
        Direct3D11 = 2,
        Null = 4,
        OpenGLES3 = 11,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21
    }
}
