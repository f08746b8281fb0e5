// Stand-in for Valheim's ZNetScene: the networked prefabs by name hash, and the scene objects that stand for ZDOs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; set; }

    /// <summary>Every registered prefab, in the order added.</summary>
    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    private GameObject m_prefabRoot;

    /// <summary>
    /// Sets the instance and registers the game's own networked prefabs, "_TerrainCompiler" (a
    /// TerrainComp) and "_ZoneCtrl", kept under an inactive root so they never wake.
    /// </summary>
    private void Awake()
    {
        instance = this;
        m_prefabRoot = new GameObject("_NetScenePrefabs");
        m_prefabRoot.SetActive(false);
        GameObject compiler = Template("_TerrainCompiler");
        compiler.AddComponent<TerrainComp>();
        AddPrefab(compiler);
        GameObject zoneCtrl = Template("_ZoneCtrl");
        AddPrefab(zoneCtrl);
        if (ZoneSystem.instance != null && ZoneSystem.instance.m_zoneCtrlPrefab == null)
        {
            ZoneSystem.instance.m_zoneCtrlPrefab = zoneCtrl;
        }
    }

    private GameObject Template(string name)
    {
        GameObject template = new GameObject(name);
        template.transform.SetParent(m_prefabRoot.transform, false);
        template.AddComponent<ZNetView>();
        return template;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Registers a prefab under the stable hash of its name (for the host and Jotunn).</summary>
    public void AddPrefab(GameObject prefab)
    {
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        if (!m_prefabs.Contains(prefab))
        {
            m_prefabs.Add(prefab);
        }
    }

    public GameObject GetPrefab(string name) => name == null ? null : GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo] = view;
    }

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView listed) && ReferenceEquals(listed, view))
        {
            m_instances.Remove(zdo);
        }
    }

    /// <summary>A record was destroyed: the object that stood for it goes too.</summary>
    internal void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view))
        {
            m_instances.Remove(zdo);
            if (view != null)
            {
                view.ResetZDO();
                Object.Destroy(view.gameObject);
            }
        }
    }

    /// <summary>Destroys the object and, when it has one, its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            view.ResetZDO();
            if (ZDOMan.instance != null)
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        Object.Destroy(go);
    }

    /// <summary>True when the point's zone is more than the near simulation distance from the reference zone.</summary>
    public bool OutsideActiveArea(Vector3 point)
    {
        ZNet net = ZNet.instance;
        Vector3 reference = net != null ? net.GetReferencePosition() : Vector3.zero;
        int near = net != null ? net.GetSyncedSimulationDistance().NearSimulationDistance : 2;
        Vector2s from = ZoneSystem.GetZone(reference);
        Vector2s zone = ZoneSystem.GetZone(point);
        return System.Math.Abs(zone.x - from.x) > near || System.Math.Abs(zone.y - from.y) > near;
    }

    /// <summary>Each frame: the records of the zones near the reference position are built into objects.</summary>
    private void Update()
    {
        ZNet net = ZNet.instance;
        if (net == null || ZDOMan.instance == null)
        {
            return;
        }
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(net.GetReferencePosition()), net.GetSyncedSimulationDistance(), m_tempCurrentObjects, null);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        m_tempCurrentObjects.Clear();
    }

    /// <summary>
    /// Builds an object for every valid record in the lists that has none yet and whose zone is
    /// loaded: its prefab instantiated at the record's place, taking the record over.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        CreateFrom(currentNearObjects);
        CreateFrom(currentDistantObjects);
    }

    private void CreateFrom(List<ZDO> zdos)
    {
        if (zdos == null)
        {
            return;
        }
        ZoneSystem zones = ZoneSystem.instance;
        for (int i = 0; i < zdos.Count; i++)
        {
            ZDO zdo = zdos[i];
            if (zdo == null || zdo.Created || !zdo.IsValid() || m_instances.ContainsKey(zdo))
            {
                continue;
            }
            if (zones != null && !zones.IsZoneLoaded(zdo.GetSector()))
            {
                continue;
            }
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null)
            {
                continue;
            }
            ZNetView.s_initZDO = zdo;
            try
            {
                Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            }
            finally
            {
                ZNetView.s_initZDO = null;
            }
            zdo.Created = true;
        }
    }
}
