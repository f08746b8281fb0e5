// Stand-in for Valheim.TreeBase: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class TreeBase : MonoBehaviour
{
    public void Damage(HitData p0) { }
    public EffectList m_destroyedEffect;
    public DropTable m_dropWhenDestroyed;
    public float m_health;
    public GameObject m_logPrefab;
    public Transform m_logSpawnPoint;
    public GameObject m_spawnOnDamage;
}
