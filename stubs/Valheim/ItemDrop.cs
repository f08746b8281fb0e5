// Stand-in for Valheim.ItemDrop: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class ItemDrop : MonoBehaviour
{
    public static void OnCreateNew(ItemDrop p0, bool p1) { }
    public bool IsPiece() { return default; }
    public bool m_autoPickup;
    public ItemDrop.ItemData m_itemData;
    public void SetStack(int p0) { }
    public partial class ItemData
    {
            public ItemDrop.ItemData Clone() { return default; }
            public GameObject m_dropPrefab;
            public ItemDrop.ItemData.SharedData m_shared;
        public partial class SharedData
        {
                public string m_ammoType;
                public Attack m_attack;
                public float m_attackForce;
                public StatusEffect m_attackStatusEffect;
                public HitData.DamageTypes m_damages;
                public HitData.DamageTypes m_damagesPerLevel;
                public string m_description;
                public int m_maxQuality;
                public int m_maxStackSize;
                public string m_name;
                public bool m_projectileToolTip;
                public Attack m_secondaryAttack;
                public GameObject m_spawnOnHit;
                public GameObject m_spawnOnHitTerrain;
                public bool m_useDurability;
        }
    }
}
