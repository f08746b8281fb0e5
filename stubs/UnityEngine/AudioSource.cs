// Stand-in for UnityEngine.AudioSource: keeps a sound source's settings (nothing is heard).
namespace UnityEngine
{
    public partial class AudioSource : Behaviour
    {
        private AnimationCurve m_customRolloff;

        public AudioClip clip { get; set; }
        public bool isPlaying { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float time { get; set; }
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            // Only the custom rolloff curve is kept; Unity also keeps the other curve types, which
            // are dropped here and read back as null.
            if (type == AudioSourceCurveType.CustomRolloff)
            {
                m_customRolloff = curve;
            }
        }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => type == AudioSourceCurveType.CustomRolloff ? m_customRolloff : null;
    }
}
