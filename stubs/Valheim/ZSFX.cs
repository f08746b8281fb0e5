// Stand-in for Valheim's ZSFX: a sound effect's settings; nothing is played, the modifiers are stored.
using UnityEngine;

public partial class ZSFX : MonoBehaviour
{
    /// <summary>
    /// This flag has no effect in this stub, which has no Awake and plays nothing; the game's ZSFX
    /// starts its sound on waking when it is set.
    /// </summary>
    public bool m_playOnAwake = true;
    public AudioClip[] m_audioClips = new AudioClip[0];
    public int m_maxConcurrentSources;
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    public float m_minDelay;
    public float m_maxDelay;
    public float m_fadeInDuration;
    public float m_fadeOutDuration;
    public float m_fadeOutDelay;
    public bool m_fadeOutOnAwake;
    public string m_closedCaptionToken = "";
    public string m_secondaryCaptionToken = "";
    private float m_pitchModifier = 1f;
    private float m_volumeModifier = 1f;

    public void SetPitchModifier(float pitch)
    {
        m_pitchModifier = pitch;
    }

    public void SetVolumeModifier(float volume)
    {
        m_volumeModifier = volume;
    }

    public float GetPitchModifier()
    {
        return m_pitchModifier;
    }

    public float GetVolumeModifier()
    {
        return m_volumeModifier;
    }
}
