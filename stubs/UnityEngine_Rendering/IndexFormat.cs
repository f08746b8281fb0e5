// Stand-in for UnityEngine.Rendering.IndexFormat: the size of a Mesh's triangle indices (Unity's values).
namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }
}
