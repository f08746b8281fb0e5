// Stand-in for Valheim's TerrainOp: a hoe or pickaxe stroke on the ground, applied to the zones' terrain records when it appears.
using System.Collections.Generic;
using UnityEngine;

public partial class TerrainOp : MonoBehaviour
{
    /// <summary>While true, new terrain operations change nothing.</summary>
    public static bool m_forceDisableTerrainOps;

    public Settings m_settings = new Settings();

    /// <summary>Applies the stroke to the terrain record of every loaded zone it reaches, then removes itself.</summary>
    private void Awake()
    {
        if (m_forceDisableTerrainOps)
        {
            return;
        }
        List<Heightmap> maps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, m_settings.GetRadius(), maps);
        foreach (Heightmap map in maps)
        {
            TerrainComp comp = map.GetAndCreateTerrainCompiler();
            if (comp != null && comp.IsOwner())
            {
                comp.DoOperation(transform.position, m_settings);
            }
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    /// <summary>What a stroke does: level to its height plus an offset, raise, and paint the ground as dirt.</summary>
    public partial class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public float m_levelOffset;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raiseDelta;
        public bool m_paintCleared = true;
        public float m_paintRadius = 2f;

        /// <summary>The widest reach of what the stroke does.</summary>
        public float GetRadius()
        {
            float radius = 0f;
            if (m_level) radius = System.Math.Max(radius, m_levelRadius);
            if (m_raise) radius = System.Math.Max(radius, m_raiseRadius);
            if (m_paintCleared) radius = System.Math.Max(radius, m_paintRadius);
            return radius;
        }
    }
}
