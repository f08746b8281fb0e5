// Stand-in for Jotunn.Managers.PrefabManager: clones and registers custom prefabs, finds prefabs by name, and raises Jotunn's events.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        private static PrefabManager s_instance;
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_holder;

        public static PrefabManager Instance => s_instance ?? (s_instance = new PrefabManager());

        /// <summary>Raised when the game's own prefabs are loaded (the host raises it through RaiseVanillaPrefabsAvailable).</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Raised after the custom prefabs and items went into ZNetScene and ObjectDB (RaisePrefabsRegistered).</summary>
        public static event Action OnPrefabsRegistered;

        /// <summary>For the host: the game's prefabs are there (Jotunn raises this once ObjectDB is filled).</summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
        }

        /// <summary>For the host, once a world's ZNetScene and ObjectDB exist: registers the custom prefabs and items with them, then raises the event.</summary>
        public static void RaisePrefabsRegistered()
        {
            Instance.PushToGame();
            ItemManager.Instance.PushToGame();
            OnPrefabsRegistered?.Invoke();
        }

        /// <summary>A registered custom prefab, else ZNetScene's prefab, else ObjectDB's item of that name, else null.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (m_prefabs.TryGetValue(name, out GameObject custom) && custom != null) return custom;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found != null ? found : null;
        }

        /// <summary>
        /// A copy of the source kept as a prefab: it sits under a hidden inactive holder, so none of its scripts wake.
        /// Not registered; AddPrefab or ItemManager.AddItem does that.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (string.IsNullOrEmpty(name) || baseObject == null)
            {
                Main.Log.LogWarning("Cannot clone a prefab without a name or a source.");
                return null;
            }
            if (IsCustom(name))
            {
                Main.Log.LogWarning("Cannot clone " + baseObject.name + " as " + name + ": a custom prefab has that name already.");
                return null;
            }
            GameObject clone = Object.Instantiate(baseObject, Holder(), false);
            clone.name = name;
            return clone;
        }

        /// <summary>Registers a custom prefab by name, and with ZNetScene if it exists; refused with a warning under a taken name.</summary>
        public bool AddPrefab(CustomPrefab customPrefab)
        {
            GameObject prefab = customPrefab != null ? customPrefab.Prefab : null;
            if (prefab == null)
            {
                Main.Log.LogWarning("Cannot add a custom prefab without a prefab.");
                return false;
            }
            if (IsCustom(prefab.name))
            {
                Main.Log.LogWarning("Cannot add the custom prefab " + prefab.name + ": the name is taken.");
                return false;
            }
            Register(prefab);
            return true;
        }

        internal bool IsCustom(string name) => m_prefabs.ContainsKey(name);

        internal void Register(GameObject prefab)
        {
            m_prefabs[prefab.name] = prefab;
            PushToGame();
        }

        internal void Unregister(string name) => m_prefabs.Remove(name);

        /// <summary>Puts every custom prefab into ZNetScene that is not in it yet.</summary>
        private void PushToGame()
        {
            if (ZNetScene.instance == null) return;
            foreach (GameObject prefab in m_prefabs.Values)
            {
                if (prefab != null && ZNetScene.instance.GetPrefab(prefab.name) != prefab)
                {
                    ZNetScene.instance.AddPrefab(prefab);
                }
            }
        }

        /// <summary>The hidden, inactive object the cloned prefabs live under.</summary>
        private Transform Holder()
        {
            if (m_holder == null)
            {
                m_holder = new GameObject("_JotunnPrefabContainer");
                m_holder.SetActive(false);
                m_holder.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(m_holder);
            }
            return m_holder.transform;
        }
    }
}
