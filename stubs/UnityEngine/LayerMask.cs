// Stand-in for UnityEngine.LayerMask: the game's fixed table of layer names and masks built from it.
using System;

namespace UnityEngine
{
    public partial struct LayerMask
    {
        private static readonly string[] s_names = new string[32];

        static LayerMask()
        {
            string[] table =
            {
                "0", "Default", "1", "TransparentFX", "2", "Ignore Raycast", "4", "Water", "5", "UI",
                "8", "effect", "9", "character", "10", "piece", "11", "terrain", "12", "item", "13", "ghost",
                "14", "character_trigger", "15", "static_solid", "16", "piece_nonsolid", "17", "character_ghost",
                "18", "hitbox", "19", "character_noenv", "20", "vehicle", "24", "smoke", "25", "viewblock",
                "26", "character_net", "27", "WaterVolume", "28", "weapon", "29", "blocker", "30", "pathblocker",
                "31", "viewblock2"
            };
            for (int i = 0; i < table.Length; i += 2)
            {
                s_names[int.Parse(table[i])] = table[i + 1];
            }
        }

        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { m_Mask = mask };

        /// <summary>The mask with the bits of the named layers; unknown names add nothing.</summary>
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }

        /// <summary>The layer's name, or an empty string for an unnamed layer.</summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";

        /// <summary>The layer with this name, or -1.</summary>
        public static int NameToLayer(string layerName) => layerName != null ? Array.IndexOf(s_names, layerName) : -1;
    }
}
