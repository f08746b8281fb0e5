// Stand-in for Valheim's DropTable: a weighted list of items, rolled for what an object leaves behind.
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public partial class DropTable
{
    public List<DropTable.DropData> m_drops = new List<DropTable.DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    /// <summary>
    /// Rolls the table: nothing when the chance fails, else m_dropMin to m_dropMax picks by
    /// weight, each adding its item m_stackMin to m_stackMax times.
    /// </summary>
    public List<GameObject> GetDropList()
    {
        List<GameObject> list = new List<GameObject>();
        if (m_drops == null || m_drops.Count == 0 || m_dropChance <= 0f || Random.value > m_dropChance)
        {
            return list;
        }
        float total = 0f;
        foreach (DropData drop in m_drops)
        {
            total += drop != null ? Mathf.Max(0f, drop.m_weight) : 0f;
        }
        int amount = Roll(m_dropMin, m_dropMax);
        for (int i = 0; i < amount; i++)
        {
            DropData pick = Pick(total);
            if (pick == null || pick.m_item == null)
            {
                continue;
            }
            int stack = Roll(pick.m_stackMin, pick.m_stackMax);
            for (int j = 0; j < stack; j++)
            {
                list.Add(pick.m_item);
            }
        }
        return list;
    }

    public bool IsEmpty()
    {
        return m_drops == null || m_drops.Count == 0;
    }

    private DropData Pick(float total)
    {
        if (total <= 0f)
        {
            return m_drops[Roll(0, m_drops.Count - 1)];
        }
        float at = Random.value * total;
        foreach (DropData drop in m_drops)
        {
            if (drop == null)
            {
                continue;
            }
            at -= Mathf.Max(0f, drop.m_weight);
            if (at <= 0f)
            {
                return drop;
            }
        }
        return m_drops[m_drops.Count - 1];
    }

    /// <summary>A whole number from min to max, both included.</summary>
    private static int Roll(int min, int max)
    {
        if (max <= min)
        {
            return Mathf.Max(0, min);
        }
        return Mathf.Min(max, min + Mathf.FloorToInt(Random.value * (max - min + 1)));
    }

    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
        public float m_weight = 1f;
    }
}
