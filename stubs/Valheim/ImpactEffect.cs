// Stand-in for Valheim.ImpactEffect: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class ImpactEffect : MonoBehaviour
{
    public HitData.DamageTypes m_damages;
    public EffectList m_hitEffect;
}
