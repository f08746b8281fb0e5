// Stand-in for Valheim.WearNTear: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class WearNTear : MonoBehaviour
{
    public bool ApplyDamage(float p0, HitData p1 = default) { return default; }
    public void Damage(HitData p0) { }
    public bool m_autoCreateFragments;
    public GameObject m_broken;
    public EffectList m_destroyedEffect;
    public float m_health;
    public WearNTear.MaterialType m_materialType;
    public GameObject m_new;
    public GameObject m_wet;
    public GameObject m_worn;
    public void Remove(bool p0 = default) { }
    public enum MaterialType
    {
        
    }
}
