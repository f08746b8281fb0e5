// Stand-in for UnityEngine.FindObjectsSortMode: whether Object.FindObjectsByType sorts its result (Unity's values).
namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }
}
