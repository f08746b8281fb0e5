// Stand-in for UnityEngine.AudioClip: a sound, of which only the length is kept.
namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        public float length { get; set; }
    }
}
