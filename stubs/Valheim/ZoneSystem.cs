// Stand-in for Valheim.ZoneSystem: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class ZoneSystem : MonoBehaviour
{
    public static Vector2s GetZone(Vector3 p0) { return default; }
    public static Vector3 GetZonePos(Vector2s p0) { return default; }
    public static ZoneSystem instance { get; set; }
    public bool GetGroundHeight(Vector3 p0, out float p1) { p1 = default; return default; }
    public float GetGroundHeight(Vector3 p0) { return default; }
    public bool IsZoneLoaded(Vector3 p0) { return default; }
    public bool IsZoneLoaded(Vector2s p0) { return default; }
    public Dictionary<Vector2s, ZoneSystem.LocationInstance> m_locationInstances;
    public List<ZoneSystem.ZoneLocation> m_locations;
    public float m_waterLevel;
    public GameObject m_zoneCtrlPrefab;
    public partial struct LocationInstance
    {
            public ZoneSystem.ZoneLocation m_location;
            public Vector3 m_position;
    }
    public partial class ZoneLocation
    {
            public bool m_enable;
            public float m_exteriorRadius;
            public float m_interiorRadius;
            public string m_prefabName;
            public int m_quantity;
            public bool m_unique;
    }
}
