// Stand-in for Valheim's Inventory: a grid of m_width by m_height slots holding item data.
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    public int m_width = 8;
    public int m_height = 4;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// Adds a new item made from the ObjectDB prefab of that name (its item data cloned, sharing
    /// the kind's shared data); null when there is no such item or no free slot.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp, bool isContainer)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null || m_inventory.Count >= m_width * m_height)
        {
            return null;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        int most = item.m_shared != null ? Mathf.Max(1, item.m_shared.m_maxStackSize) : 1;
        item.m_stack = Mathf.Clamp(stack, 1, most);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_equipped = false;
        m_inventory.Add(item);
        return item;
    }

    /// <summary>The items held (the inventory's own list).</summary>
    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        return m_inventory.Remove(item);
    }
}
