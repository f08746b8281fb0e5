// Stand-in for Valheim's ZDOMan: every object record of the world, filed by id and by zone.
using System.Collections.Generic;
using UnityEngine;

public partial class ZDOMan
{
    /// <summary>The local session's id; fixed, as single player has only this one.</summary>
    private static long s_sessionID = 2718281828L;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    private uint m_nextUid = 1u;

    public ZDOMan()
    {
        instance = this;
    }

    public static ZDOMan instance { get; set; }

    public static long GetSessionID() => s_sessionID;

    /// <summary>A new record at a place, owned by this session.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(this, new ZDOID(s_sessionID, m_nextUid++), position, prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID.Add(zdo.m_uid, zdo);
        SectorList(zdo.GetSector()).Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Removes the record; the scene's object for it, if any, is destroyed with it.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid())
        {
            return;
        }
        zdo.Invalidate();
        m_objectsByID.Remove(zdo.m_uid);
        if (m_objectsBySector.TryGetValue(zdo.GetSector(), out List<ZDO> list))
        {
            list.Remove(zdo);
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.OnZDODestroyed(zdo);
        }
    }

    /// <summary>
    /// Adds the records of the zones around a zone: those within the near distance to the first
    /// list, and, when a second list is given, those further out up to the far distance to it.
    /// A distance of (0, 0) covers the one zone.
    /// </summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        int near = distance.NearSimulationDistance;
        int far = distantSectorObjects != null ? System.Math.Max(near, distance.FarSimulationDistance) : near;
        for (int dz = -far; dz <= far; dz++)
        {
            for (int dx = -far; dx <= far; dx++)
            {
                List<ZDO> target;
                if (distance.Within(dx, dz, near)) target = sectorObjects;
                else if (distantSectorObjects != null && distance.Within(dx, dz, far)) target = distantSectorObjects;
                else continue;
                if (target != null && m_objectsBySector.TryGetValue(new Vector2s(sector.x + dx, sector.y + dz), out List<ZDO> list))
                {
                    target.AddRange(list);
                }
            }
        }
    }

    internal void Refile(ZDO zdo, Vector2s oldSector)
    {
        if (m_objectsBySector.TryGetValue(oldSector, out List<ZDO> list))
        {
            list.Remove(zdo);
        }
        SectorList(zdo.GetSector()).Add(zdo);
    }

    private List<ZDO> SectorList(Vector2s sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list))
        {
            list = new List<ZDO>();
            m_objectsBySector.Add(sector, list);
        }
        return list;
    }
}
