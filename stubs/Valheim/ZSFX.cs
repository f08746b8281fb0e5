// Stand-in for Valheim.ZSFX: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips;
    public string m_closedCaptionToken;
    public float m_fadeInDuration;
    public float m_fadeOutDelay;
    public float m_fadeOutDuration;
    public bool m_fadeOutOnAwake;
    public int m_maxConcurrentSources;
    public float m_maxDelay;
    public float m_maxPitch;
    public float m_maxVol;
    public float m_minDelay;
    public float m_minPitch;
    public float m_minVol;
    public bool m_playOnAwake;
    public string m_secondaryCaptionToken;
    public void SetPitchModifier(float p0) { }
    public void SetVolumeModifier(float p0) { }
}
