// Stand-in for UnityEngine.AudioListener: the ears of the scene, and the master volume.
namespace UnityEngine
{
    public partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }
}
