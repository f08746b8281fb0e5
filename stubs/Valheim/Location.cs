// Stand-in for Valheim's Location: a special place of the world (a dungeon entrance, an altar), listed while it exists.
using System.Collections.Generic;
using UnityEngine;

public partial class Location : MonoBehaviour
{
    /// <summary>Every live location.</summary>
    private static List<Location> s_allLocations = new List<Location>();

    public float m_exteriorRadius = 20f;
    public float m_interiorRadius = 20f;
    public bool m_hasInterior;
    public bool m_noBuild = true;

    private void Awake()
    {
        s_allLocations.Add(this);
    }

    private void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    /// <summary>The exterior radius, or the interior one when the place has a larger interior.</summary>
    public float GetMaxRadius()
    {
        return m_hasInterior ? System.Math.Max(m_exteriorRadius, m_interiorRadius) : m_exteriorRadius;
    }
}
