// Stand-in for UnityEngine.LineTextureMode: how a LineRenderer lays its texture (Unity's values).
namespace UnityEngine
{
    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1
    }
}
