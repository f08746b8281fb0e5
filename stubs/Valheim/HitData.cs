// Stand-in for Valheim.HitData: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class HitData
{
    public HitData() { }
    public ZDOID m_attacker;
    public float m_backstabBonus;
    public bool m_blockable;
    public HitData.DamageTypes m_damage;
    public Vector3 m_dir;
    public bool m_dodgeable;
    public Collider m_hitCollider;
    public HitData.HitType m_hitType;
    public bool m_ignorePVP;
    public byte m_itemWorldLevel;
    public Vector3 m_point;
    public float m_pushForce;
    public bool m_ranged;
    public Skills.SkillType m_skill;
    public float m_staggerMultiplier;
    public int m_statusEffectHash;
    public short m_toolTier;
    public partial struct DamageTypes
    {
            public float m_damage;
    }
    public enum HitType
    {
        CinderFire, Impact
    }
}
