// Stand-in helper (no game type of its own) for Valheim's damageable objects: health in the ZDO, drops, and removal through ZNetScene.
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

internal static class ObjectHealth
{
    /// <summary>
    /// The health left: the ZDO's s_health when the object has a valid ZNetView, else the kept
    /// value (NaN until the first hit), and the full health when nothing is stored.
    /// </summary>
    internal static float Get(Component owner, float full, float kept)
    {
        ZNetView view = owner.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            return view.GetZDO().GetFloat(ZDOVars.s_health, full);
        }
        return float.IsNaN(kept) ? full : kept;
    }

    /// <summary>Stores the health left in the ZDO when there is one, and always in the kept value.</summary>
    internal static void Set(Component owner, float health, ref float kept)
    {
        kept = health;
        ZNetView view = owner.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            view.GetZDO().Set(ZDOVars.s_health, health);
        }
    }

    /// <summary>Removes a networked object as the game does, through ZNetScene.</summary>
    internal static void Remove(GameObject gameObject)
    {
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }

    /// <summary>Spawns what a drop table gives, one item each, around a point.</summary>
    internal static void Drop(DropTable table, Vector3 at)
    {
        if (table == null)
        {
            return;
        }
        foreach (GameObject prefab in table.GetDropList())
        {
            Spawn(prefab, at, 1);
        }
    }

    /// <summary>Spawns an amount of an item in stacks no larger than its stack size.</summary>
    internal static void Spawn(GameObject prefab, Vector3 at, int amount)
    {
        if (prefab == null)
        {
            return;
        }
        ItemDrop source = prefab.GetComponent<ItemDrop>();
        int most = source != null && source.m_itemData != null && source.m_itemData.m_shared != null
            ? Mathf.Max(1, source.m_itemData.m_shared.m_maxStackSize) : 1;
        for (int left = Mathf.Max(1, amount); left > 0; left -= most)
        {
            Vector3 spot = at + Vector3.up * 0.5f + Random.insideUnitSphere * 0.5f;
            GameObject made = Object.Instantiate(prefab, spot, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            ItemDrop drop = made != null ? made.GetComponent<ItemDrop>() : null;
            if (drop != null)
            {
                drop.SetStack(Mathf.Min(left, most));
                ItemDrop.OnCreateNew(drop, false);
            }
        }
    }
}
