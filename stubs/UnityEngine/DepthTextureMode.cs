// Stand-in for UnityEngine.DepthTextureMode: which depth textures a Camera renders (Unity's values).
namespace UnityEngine
{
    [System.Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
        DepthNormals = 2,
        MotionVectors = 4
    }
}
