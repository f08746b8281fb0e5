// Stand-in for Valheim's TerrainComp: a zone's terrain record, the level, smooth and paint changes per grid point, saved in its ZDO.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class TerrainComp : MonoBehaviour
{
    private const int Size = 65;
    private const int Points = Size * Size;
    private const int SaveVersion = 1;

    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    private ZNetView m_nview;
    private bool m_initialized;
    private uint m_lastDataRevision = uint.MaxValue;
    private int m_operations;
    private Vector3 m_lastOpPoint;
    private float m_lastOpRadius;
    private bool[] m_modifiedHeight;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedPaint;
    private Color[] m_paintMask;

    /// <summary>Sets up the empty record and loads what its ZDO holds.</summary>
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_modifiedHeight = new bool[Points];
        m_levelDelta = new float[Points];
        m_smoothDelta = new float[Points];
        m_modifiedPaint = new bool[Points];
        m_paintMask = new Color[Points];
        m_initialized = true;
        s_instances.Add(this);
        if (m_nview != null && m_nview.IsValid())
        {
            Load();
        }
    }

    /// <summary>When the ZDO's data changed since this record last saved or loaded it, the record loads it again.</summary>
    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().DataRevision != m_lastDataRevision)
        {
            Load();
        }
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    /// <summary>The terrain record of the zone the point lies in, or null.</summary>
    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        Vector2s zone = ZoneSystem.GetZone(pos);
        for (int i = 0; i < s_instances.Count; i++)
        {
            TerrainComp comp = s_instances[i];
            if (comp != null && ZoneSystem.GetZone(comp.transform.position) == zone)
            {
                return comp;
            }
        }
        return null;
    }

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    /// <summary>A terrain operation (TerrainOp) at a point: the change is made, saved, and the zone's ground rebuilt.</summary>
    public void DoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        if (!m_initialized)
        {
            return;
        }
        InternalDoOperation(pos, Vector3.zero, modifier);
        Save(false);
        Heightmap map = Heightmap.FindHeightmap(transform.position);
        if (map != null)
        {
            map.Poke(0, false);
        }
    }

    /// <summary>
    /// Levels the ground inside the level radius to the point's height plus the offset, raises it
    /// inside the raise radius (less toward the edge), and paints it inside the paint radius; each
    /// level change is held within 8 m of the world's own height. The rotation is not used by
    /// these round operations.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InternalDoOperation(Vector3 pos, Vector3 rotation, TerrainOp.Settings modifier)
    {
        Heightmap map = Heightmap.FindHeightmap(transform.position);
        if (map == null || modifier == null)
        {
            return;
        }
        Vector3 origin = map.transform.position;
        for (int z = 0; z < Size; z++)
        {
            for (int x = 0; x < Size; x++)
            {
                int i = z * Size + x;
                float dx = origin.x + x - 32f - pos.x;
                float dz = origin.z + z - 32f - pos.z;
                float distance = MathF.Sqrt(dx * dx + dz * dz);
                float baseHeight = map.GetBaseHeight(x, z) + origin.y;
                if (modifier.m_level && distance <= modifier.m_levelRadius)
                {
                    m_levelDelta[i] = Math.Clamp(pos.y + modifier.m_levelOffset - baseHeight, -8f, 8f);
                    m_smoothDelta[i] = 0f;
                    m_modifiedHeight[i] = true;
                }
                if (modifier.m_raise && distance <= modifier.m_raiseRadius)
                {
                    float fall = 1f - distance / Math.Max(modifier.m_raiseRadius, 0.01f);
                    m_levelDelta[i] = Math.Clamp(m_levelDelta[i] + modifier.m_raiseDelta * fall, -8f, 8f);
                    m_modifiedHeight[i] = true;
                }
                if (modifier.m_paintCleared && distance <= modifier.m_paintRadius)
                {
                    m_paintMask[i] = new Color(1f, 0f, 0f, 1f);
                    m_modifiedPaint[i] = true;
                }
            }
        }
        m_operations++;
        m_lastOpPoint = pos;
        m_lastOpRadius = modifier.GetRadius();
    }

    /// <summary>
    /// Writes the ground of a heightmap: each changed point's height is the world's height (the
    /// value in heights on entry) plus its level and smooth change, together held within 8 m;
    /// the level-only and smooth-only heights are filled the same way, and changed paint is
    /// written into the cleared mask.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void ApplyToHeightmap(Texture2D clearedMask, List<float> heights, float[] levelOnly, float[] smoothOnly, Heightmap hm)
    {
        int count = Math.Min(Points, heights.Count);
        for (int i = 0; i < count; i++)
        {
            if (!m_modifiedHeight[i])
            {
                continue;
            }
            float baseHeight = heights[i];
            heights[i] = baseHeight + Math.Clamp(m_levelDelta[i] + m_smoothDelta[i], -8f, 8f);
            if (levelOnly != null && i < levelOnly.Length)
            {
                levelOnly[i] = baseHeight + Math.Clamp(m_levelDelta[i], -8f, 8f);
            }
            if (smoothOnly != null && i < smoothOnly.Length)
            {
                smoothOnly[i] = baseHeight + Math.Clamp(m_smoothDelta[i], -8f, 8f);
            }
        }
        if (clearedMask == null)
        {
            return;
        }
        Color[] pixels = clearedMask.GetPixels();
        if (pixels == null || pixels.Length != Points)
        {
            return;
        }
        Color32[] painted = new Color32[Points];
        for (int i = 0; i < Points; i++)
        {
            painted[i] = m_modifiedPaint[i] ? m_paintMask[i] : pixels[i];
        }
        clearedMask.SetPixels32(painted);
    }

    /// <summary>
    /// Packs the record (version, operations, last point and radius, then every height point as
    /// a flag byte with its level and smooth, then every paint point as a flag byte with its
    /// colour), compresses it into the ZDO's TCData and notes the ZDO's revision. The record is
    /// written whole either way; paintOnly only says what changed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save(bool paintOnly)
    {
        if (!m_initialized || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        using (MemoryStream stream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(SaveVersion);
                writer.Write(m_operations);
                writer.Write(m_lastOpPoint.x);
                writer.Write(m_lastOpPoint.y);
                writer.Write(m_lastOpPoint.z);
                writer.Write(m_lastOpRadius);
                writer.Write(m_modifiedHeight.Length);
                for (int i = 0; i < m_modifiedHeight.Length; i++)
                {
                    writer.Write((byte)(m_modifiedHeight[i] ? 1 : 0));
                    if (m_modifiedHeight[i])
                    {
                        writer.Write(m_levelDelta[i]);
                        writer.Write(m_smoothDelta[i]);
                    }
                }
                writer.Write(m_modifiedPaint.Length);
                for (int i = 0; i < m_modifiedPaint.Length; i++)
                {
                    writer.Write((byte)(m_modifiedPaint[i] ? 1 : 0));
                    if (m_modifiedPaint[i])
                    {
                        Color c = m_paintMask[i];
                        writer.Write(c.r);
                        writer.Write(c.g);
                        writer.Write(c.b);
                        writer.Write(c.a);
                    }
                }
            }
            ZDO zdo = m_nview.GetZDO();
            zdo.Set(ZDOVars.s_TCData, Utils.Compress(stream.ToArray()));
            m_lastDataRevision = zdo.DataRevision;
        }
    }

    /// <summary>Reads the record back from the ZDO's TCData into its own arrays and rebuilds the zone's ground; a ZDO with no data leaves the record as it is.</summary>
    private void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_lastDataRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray(ZDOVars.s_TCData, null);
        if (data == null)
        {
            return;
        }
        using (BinaryReader reader = new BinaryReader(new MemoryStream(Utils.Decompress(data))))
        {
            reader.ReadInt32();
            m_operations = reader.ReadInt32();
            m_lastOpPoint = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            m_lastOpRadius = reader.ReadSingle();
            int heights = reader.ReadInt32();
            for (int i = 0; i < heights; i++)
            {
                bool modified = reader.ReadByte() != 0;
                m_modifiedHeight[i] = modified;
                m_levelDelta[i] = modified ? reader.ReadSingle() : 0f;
                m_smoothDelta[i] = modified ? reader.ReadSingle() : 0f;
            }
            int paints = reader.ReadInt32();
            for (int i = 0; i < paints; i++)
            {
                bool modified = reader.ReadByte() != 0;
                m_modifiedPaint[i] = modified;
                m_paintMask[i] = modified ? new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) : default;
            }
        }
        Heightmap map = Heightmap.FindHeightmap(transform.position);
        if (map != null)
        {
            map.Poke(0, false);
        }
    }
}
