// Stand-in for Valheim.BaseAI: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class BaseAI : MonoBehaviour
{
    public EffectList m_alertedEffects;
    public EffectList m_idleSound;
}
