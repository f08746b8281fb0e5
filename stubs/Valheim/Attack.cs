// Stand-in for Valheim.Attack: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class Attack
{
    public Attack() { }
    public Attack Clone() { return default; }
    public float GetAttackEitr(Humanoid p0, ItemDrop.ItemData p1) { return default; }
    public bool m_attach;
    public string m_attackAnimation;
    public int m_attackChainLevels;
    public float m_attackEitr;
    public float m_attackEitrAdd;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_attackHealthReturnHit;
    public bool m_attackKillsSelf;
    public GameObject m_attackProjectile;
    public float m_attackStamina;
    public Attack.AttackType m_attackType;
    public float m_attackUseAdrenaline;
    public float m_blockReloadTime;
    public bool m_bowDraw;
    public float m_burstInterval;
    public bool m_cantUseInDungeon;
    public string m_chargeAnimationBool;
    public bool m_circularProjectileLaunch;
    public bool m_consumeItem;
    public bool m_destroyPreviousProjectile;
    public bool m_distributeProjectilesAroundCircle;
    public string m_drawAnimationState;
    public float m_drawDurationMin;
    public float m_drawEitrDrain;
    public float m_drawStaminaDrain;
    public bool m_harvest;
    public float m_launchAngle;
    public bool m_loopingAttack;
    public bool m_perBurstResourceUsage;
    public float m_projectileAccuracy;
    public float m_projectileAccuracyMin;
    public int m_projectileBursts;
    public int m_projectiles;
    public bool m_randomVelocity;
    public float m_recoilPushback;
    public float m_reloadEitrDrain;
    public float m_reloadStaminaDrain;
    public bool m_requiresReload;
    public int m_selfDamage;
    public bool m_skillAccuracy;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance;
    public GameObject m_spawnOnTrigger;
    public bool m_toggleFlying;
    public bool m_useCharacterFacing;
    public bool m_useCharacterFacingYAim;
    public enum AttackType
    {
        Projectile
    }
}
