// Stand-in for Jotunn.Managers.ItemManager: registers custom items with ObjectDB and ZNetScene and keeps their recipes.
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class ItemManager
    {
        private static ItemManager s_instance;
        private readonly Dictionary<string, CustomItem> m_items = new Dictionary<string, CustomItem>();

        public static ItemManager Instance => s_instance ?? (s_instance = new ItemManager());

        /// <summary>The registered items, with their recipes.</summary>
        public IEnumerable<CustomItem> Items => m_items.Values;

        /// <summary>
        /// Registers an item: PrefabManager finds it by name, and it goes into ObjectDB and ZNetScene now if they exist,
        /// else when the host raises OnPrefabsRegistered. Refused with a warning without an ItemDrop or under a taken name.
        /// </summary>
        public bool AddItem(CustomItem customItem)
        {
            GameObject prefab = customItem != null ? customItem.ItemPrefab : null;
            if (prefab == null || customItem.ItemDrop == null)
            {
                Main.Log.LogWarning("Cannot add a custom item without a prefab with an ItemDrop.");
                return false;
            }
            if (m_items.ContainsKey(prefab.name) || PrefabManager.Instance.IsCustom(prefab.name))
            {
                Main.Log.LogWarning("Cannot add the custom item " + prefab.name + ": the name is taken.");
                return false;
            }
            m_items.Add(prefab.name, customItem);
            PrefabManager.Instance.Register(prefab);
            PushToGame();
            return true;
        }

        /// <summary>Forgets a registered item.</summary>
        public void RemoveItem(string itemName)
        {
            if (itemName != null && m_items.Remove(itemName))
            {
                PrefabManager.Instance.Unregister(itemName);
            }
        }

        /// <summary>The item of that name, or null.</summary>
        public CustomItem GetItem(string itemName)
        {
            return itemName != null && m_items.TryGetValue(itemName, out CustomItem item) ? item : null;
        }

        /// <summary>Puts every registered item into ObjectDB that is not in it yet.</summary>
        internal void PushToGame()
        {
            if (ObjectDB.instance == null) return;
            foreach (CustomItem item in m_items.Values)
            {
                if (ObjectDB.instance.GetItemPrefab(item.ItemPrefab.name) != item.ItemPrefab)
                {
                    ObjectDB.instance.AddItem(item.ItemPrefab);
                }
            }
        }
    }
}
