// Stand-in for Valheim's ObjectDB: the list of item prefabs, looked up by name.
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; set; }
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>The item prefab with that name, or null.</summary>
    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name == name)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>Registers an item prefab; one of the same name is replaced.</summary>
    public void AddItem(GameObject prefab)
    {
        if (prefab == null)
        {
            return;
        }
        m_items.RemoveAll(item => item == null || item.name == prefab.name);
        m_items.Add(prefab);
    }
}
