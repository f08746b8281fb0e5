// Stand-in for UnityEngine.AudioSource: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace UnityEngine
{
    public partial class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float dopplerLevel { get; set; }
        public bool isPlaying { get; set; }
        public bool loop { get; set; }
        public float maxDistance { get; set; }
        public float minDistance { get; set; }
        public bool playOnAwake { get; set; }
        public int priority { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public void SetCustomCurve(AudioSourceCurveType p0, AnimationCurve p1) { }
        public float spatialBlend { get; set; }
        public float time { get; set; }
    }
}
