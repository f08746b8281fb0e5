// Stand-in for Jotunn.Entities.CustomItem: an item prefab with its recipe, for ItemManager.
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            FixReference = fixReference;
        }

        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig) : this(itemPrefab, fixReference)
        {
            ItemConfig = itemConfig;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public bool FixReference { get; }

        /// <summary>The recipe; null for an item that cannot be crafted.</summary>
        public ItemConfig ItemConfig { get; }
    }
}
