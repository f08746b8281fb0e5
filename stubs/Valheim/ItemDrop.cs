// Stand-in for Valheim's ItemDrop: an item lying in the world, with its item data and the shared data of its kind.
using System;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public ItemDrop.ItemData m_itemData = new ItemDrop.ItemData();
    public bool m_autoPickup = true;

    /// <summary>True when the item is also a building piece.</summary>
    public bool IsPiece()
    {
        return GetComponent<Piece>() != null;
    }

    /// <summary>Sets the stack size, from 1 to the kind's largest stack.</summary>
    public void SetStack(int stack)
    {
        int most = m_itemData.m_shared != null ? Mathf.Max(1, m_itemData.m_shared.m_maxStackSize) : 1;
        m_itemData.m_stack = Mathf.Clamp(stack, 1, most);
    }

    /// <summary>
    /// The game's setup of a newly made drop: a sane stack and quality, and the prefab it was
    /// made from (found in ZNetScene by name) as its drop prefab.
    /// </summary>
    public static void OnCreateNew(ItemDrop item, bool fromInventory)
    {
        if (item == null || item.m_itemData == null)
        {
            return;
        }
        ItemData data = item.m_itemData;
        data.m_stack = Mathf.Max(1, data.m_stack);
        data.m_quality = Mathf.Max(1, data.m_quality);
        if (data.m_dropPrefab == null && ZNetScene.instance != null)
        {
            data.m_dropPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(item.gameObject));
        }
    }

    /// <summary>Makes the item's drop prefab at this place: an item lying in the world with a copy of the item, this many in its stack.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    [Serializable]
    public partial class ItemData
    {
        public ItemDrop.ItemData.SharedData m_shared = new ItemDrop.ItemData.SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_pickedUp;
        public bool m_equipped;

        /// <summary>A shallow copy, as in the game: the copy shares m_shared with the original.</summary>
        public ItemDrop.ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        /// <summary>
        /// The inventory's tooltip text under the item's name: its description and, for a projectile
        /// attack that shows one, what the projectile adds (IProjectile.GetTooltipString).
        /// </summary>
        public string GetTooltip()
        {
            string text = m_shared.m_description;
            GameObject shot = m_shared.m_attack != null ? m_shared.m_attack.m_attackProjectile : null;
            IProjectile projectile = shot != null ? shot.GetComponent<IProjectile>() : null;
            if (m_shared.m_projectileToolTip && projectile != null)
            {
                text += "\n\n" + projectile.GetTooltipString(m_quality);
            }
            return text;
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public string m_ammoType = "";
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce;
            public StatusEffect m_attackStatusEffect;
            public GameObject m_spawnOnHit;
            public GameObject m_spawnOnHitTerrain;
            public bool m_projectileToolTip = true;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }
    }
}
