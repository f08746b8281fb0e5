// Stand-in for UnityEngine.LightShadows: the shadows a Light casts (Unity's values).
namespace UnityEngine
{
    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }
}
