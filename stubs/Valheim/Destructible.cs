// Stand-in for Valheim.Destructible: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class Destructible : MonoBehaviour
{
    public void Damage(HitData p0) { }
    public void Destroy(HitData p0 = default) { }
    public bool m_autoCreateFragments;
    public EffectList m_destroyedEffect;
    public float m_health;
    public GameObject m_spawnWhenDestroyed;
}
