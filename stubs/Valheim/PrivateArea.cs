// Stand-in for Valheim's PrivateArea: a ward, which keeps those it does not permit from acting inside its radius while enabled.
using System.Collections.Generic;
using UnityEngine;

public partial class PrivateArea : MonoBehaviour
{
    /// <summary>Every live ward.</summary>
    private static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public Character.Faction m_ownerFaction = Character.Faction.Players;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    /// <summary>A ward is on while its ZDO says enabled.</summary>
    public bool IsEnabled()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled, false);
    }

    /// <summary>Only the ward's creator (the ZDO's creator) is permitted.</summary>
    public bool IsPermitted(long playerID)
    {
        return m_nview != null && m_nview.IsValid() && playerID != 0L && m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) == playerID;
    }

    /// <summary>Whether the point is within the ward's radius, plus the given radius, on the ground plane.</summary>
    public bool IsInside(Vector3 point, float radius)
    {
        Vector3 at = transform.position;
        float dx = point.x - at.x;
        float dz = point.z - at.z;
        float reach = m_radius + radius;
        return dx * dx + dz * dz < reach * reach;
    }

    /// <summary>
    /// False when the point (widened by the radius) is inside an enabled ward that does not
    /// permit the local player; true everywhere else, and when there is no local player.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return true;
        }
        long id = player.GetPlayerID();
        foreach (PrivateArea area in m_allAreas)
        {
            if (area != null && area.IsEnabled() && area.IsInside(point, radius) && !area.IsPermitted(id))
            {
                return false;
            }
        }
        return true;
    }
}
