// Stand-in for UnityEngine.AudioRolloffMode: how an AudioSource fades with distance (Unity's values).
namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }
}
