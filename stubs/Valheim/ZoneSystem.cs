// Stand-in for Valheim's ZoneSystem: the world's 64 m zones, which are loaded (given ground) around the player and on request.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; set; }

    public float m_waterLevel = 30f;
    public Dictionary<Vector2s, ZoneSystem.LocationInstance> m_locationInstances = new Dictionary<Vector2s, ZoneSystem.LocationInstance>();
    public List<ZoneSystem.ZoneLocation> m_locations = new List<ZoneSystem.ZoneLocation>();
    public GameObject m_zoneCtrlPrefab;
    public GameObject m_locationProxyPrefab;

    /// <summary>The zones that have been made once (their content placed); they stay made.</summary>
    private HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();

    private void Awake()
    {
        instance = this;
        if (WorldGenerator.instance == null)
        {
            new WorldGenerator();
        }
        if (m_zoneCtrlPrefab == null && ZNetScene.instance != null)
        {
            m_zoneCtrlPrefab = ZNetScene.instance.GetPrefab("_ZoneCtrl");
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            WorldGenerator.instance = null;
        }
    }

    /// <summary>Each frame the zones within the near simulation distance of the reference position are loaded.</summary>
    private void Update()
    {
        ZNet net = ZNet.instance;
        if (net != null)
        {
            LoadZonesAround(net.GetReferencePosition(), net.GetSyncedSimulationDistance().NearSimulationDistance);
        }
    }

    /// <summary>The zone of a point: zones are 64 m wide and centred on multiples of 64.</summary>
    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s((int)System.Math.Floor((point.x + 32f) / 64f), (int)System.Math.Floor((point.z + 32f) / 64f));
    }

    /// <summary>The centre of a zone, at height 0.</summary>
    public static Vector3 GetZonePos(Vector2s id)
    {
        return new Vector3(id.x * 64f, 0f, id.y * 64f);
    }

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    /// <summary>A zone is loaded while its heightmap exists.</summary>
    public bool IsZoneLoaded(Vector2s zone) => Heightmap.FindInZone(zone) != null;

    /// <summary>Loads every zone of the square of the given radius (in zones) around a point (for the host).</summary>
    public void LoadZonesAround(Vector3 point, int radiusInZones)
    {
        Vector2s centre = GetZone(point);
        for (int dz = -radiusInZones; dz <= radiusInZones; dz++)
        {
            for (int dx = -radiusInZones; dx <= radiusInZones; dx++)
            {
                PokeLocalZone(new Vector2s(centre.x + dx, centre.y + dz));
            }
        }
    }

    /// <summary>
    /// Loads a zone when it is not: its heightmap is built from the world's heights, and the zone
    /// counts as made from then on. Returns true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PokeLocalZone(Vector2s zone)
    {
        if (Heightmap.FindInZone(zone) == null)
        {
            GameObject root = new GameObject("Terrain " + zone);
            root.transform.position = GetZonePos(zone);
            root.AddComponent<Heightmap>();
        }
        m_generatedZones.Add(zone);
        return true;
    }

    /// <summary>The ground height under a point from its zone's heightmap; the world's own height (and false) when the zone is not loaded.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap map = Heightmap.FindHeightmap(p);
        if (map != null && map.GetWorldHeight(p, out height))
        {
            return true;
        }
        height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
        return false;
    }

    public float GetGroundHeight(Vector3 p)
    {
        GetGroundHeight(p, out float height);
        return height;
    }

    public partial struct LocationInstance
    {
        public ZoneSystem.ZoneLocation m_location;
        public Vector3 m_position;
    }

    public partial class ZoneLocation
    {
        public bool m_enable = true;
        public float m_exteriorRadius;
        public float m_interiorRadius;
        public string m_prefabName;
        public int m_quantity;
        public bool m_unique;
    }
}
