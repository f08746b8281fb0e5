// Stand-in for UnityEngine.QueryTriggerInteraction: whether physics queries report trigger colliders (Unity's values).
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }
}
