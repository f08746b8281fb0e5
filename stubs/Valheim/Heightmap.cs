// Stand-in for Valheim's Heightmap: one loaded zone's 65 x 65 ground heights and paint, with the terrain collider over them.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class Heightmap : MonoBehaviour, IMonoUpdater
{
    private const int Size = 65;

    /// <summary>Every live heightmap.</summary>
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    private static readonly Dictionary<Vector2s, Heightmap> s_byZone = new Dictionary<Vector2s, Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;

    public bool IsDistantLod { get; set; }

    private Vector2s m_zone;
    private float[] m_baseHeights;
    private readonly List<float> m_heights = new List<float>(Size * Size);
    private readonly float[] m_levelOnly = new float[Size * Size];
    private readonly float[] m_smoothOnly = new float[Size * Size];
    private Texture2D m_paintMask;
    private Color[] m_paint;
    private float m_minHeight;
    private float m_maxHeight;

    /// <summary>Files itself under its zone, samples the world's heights and builds, and adds its collider on the terrain layer.</summary>
    private void Awake()
    {
        m_zone = ZoneSystem.GetZone(transform.position);
        Instances.Add(this);
        s_byZone[m_zone] = this;
        gameObject.layer = LayerMask.NameToLayer("terrain");
        m_baseHeights = new float[Size * Size];
        Vector3 origin = transform.position;
        WorldGenerator generator = WorldGenerator.instance;
        for (int z = 0; z < Size; z++)
        {
            for (int x = 0; x < Size; x++)
            {
                float height = generator != null ? generator.GetHeight(origin.x + x - 32f, origin.z + z - 32f) : 0f;
                m_baseHeights[z * Size + x] = height - origin.y;
            }
        }
        Regenerate();
        if (GetComponent<HeightmapCollider>() == null)
        {
            HeightmapCollider collider = gameObject.AddComponent<HeightmapCollider>();
            collider.enabled = true;
        }
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
        if (s_byZone.TryGetValue(m_zone, out Heightmap listed) && ReferenceEquals(listed, this))
        {
            s_byZone.Remove(m_zone);
        }
    }

    /// <summary>The heightmap of the zone the point lies in, or null when that zone is not loaded.</summary>
    public static Heightmap FindHeightmap(Vector3 point) => FindInZone(ZoneSystem.GetZone(point));

    /// <summary>Adds every heightmap whose zone square comes within the radius of the point.</summary>
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        Vector2s low = ZoneSystem.GetZone(new Vector3(point.x - radius, 0f, point.z - radius));
        Vector2s high = ZoneSystem.GetZone(new Vector3(point.x + radius, 0f, point.z + radius));
        for (int z = low.y; z <= high.y; z++)
        {
            for (int x = low.x; x <= high.x; x++)
            {
                Heightmap map = FindInZone(new Vector2s(x, z));
                if (map != null)
                {
                    heightmaps.Add(map);
                }
            }
        }
    }

    internal static Heightmap FindInZone(Vector2s zone)
    {
        if (s_byZone.TryGetValue(zone, out Heightmap map) && map != null)
        {
            return map;
        }
        return null;
    }

    /// <summary>Draw settings are not kept here.</summary>
    public static void ApplySettingsOnAll()
    {
    }

    /// <summary>The height at a grid point (0..64 each way), relative to the heightmap's own y, terrain edits included.</summary>
    public float GetHeight(int x, int y) => m_heights[y * Size + x];

    /// <summary>The world's own height at a grid point, before any terrain edit.</summary>
    internal float GetBaseHeight(int x, int y) => m_baseHeights[y * Size + x];

    /// <summary>The paint at a grid point (0..64 each way).</summary>
    public Color GetPaintMask(int x, int y) => m_paint[y * Size + x];

    /// <summary>The 65 x 65 paint mask as last built.</summary>
    public Texture2D GetPaintMask() => m_paintMask;

    /// <summary>Rebuilds the heights and paint from the world and the zone's terrain record, now.</summary>
    public void Poke(int delay, bool paintOnly)
    {
        Regenerate();
    }

    /// <summary>
    /// The zone's terrain record, made (a "_TerrainCompiler" object with its own ZDO at the
    /// zone's centre) when there is none yet.
    /// </summary>
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp existing = TerrainComp.FindTerrainCompiler(transform.position);
        if (existing != null)
        {
            return existing;
        }
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("_TerrainCompiler") : null;
        if (prefab == null)
        {
            return null;
        }
        GameObject made = Object.Instantiate(prefab, transform.position, Quaternion.identity);
        return made.GetComponent<TerrainComp>();
    }

    /// <summary>
    /// The base heights are put back, then the zone's terrain record adds its level and smooth
    /// changes and its paint (TerrainComp.ApplyToHeightmap); the result is this map's ground.
    /// </summary>
    private void Regenerate()
    {
        m_heights.Clear();
        m_heights.AddRange(m_baseHeights);
        Array.Copy(m_baseHeights, m_levelOnly, m_levelOnly.Length);
        Array.Copy(m_baseHeights, m_smoothOnly, m_smoothOnly.Length);
        if (m_paintMask == null)
        {
            m_paintMask = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        }
        m_paintMask.SetPixels32(new Color32[Size * Size]);
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
        if (compiler != null)
        {
            compiler.ApplyToHeightmap(m_paintMask, m_heights, m_levelOnly, m_smoothOnly, this);
        }
        m_paint = m_paintMask.GetPixels() ?? new Color[Size * Size];
        m_minHeight = float.MaxValue;
        m_maxHeight = float.MinValue;
        for (int i = 0; i < m_heights.Count; i++)
        {
            m_minHeight = Math.Min(m_minHeight, m_heights[i]);
            m_maxHeight = Math.Max(m_maxHeight, m_heights[i]);
        }
    }

    /// <summary>The ground height at a world point inside this zone, between the four grid points around it.</summary>
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        Vector3 origin = transform.position;
        float lx = worldPos.x - origin.x + 32f;
        float lz = worldPos.z - origin.z + 32f;
        if (lx < 0f || lz < 0f || lx > 64f || lz > 64f)
        {
            height = 0f;
            return false;
        }
        height = Sample(lx, lz) + origin.y;
        return true;
    }

    /// <summary>The ground's normal at a world point inside this zone.</summary>
    internal Vector3 GetWorldNormal(Vector3 worldPos)
    {
        Vector3 origin = transform.position;
        float lx = worldPos.x - origin.x + 32f;
        float lz = worldPos.z - origin.z + 32f;
        float dx = Sample(lx + 0.25f, lz) - Sample(lx - 0.25f, lz);
        float dz = Sample(lx, lz + 0.25f) - Sample(lx, lz - 0.25f);
        Vector3 normal = new Vector3(-dx * 2f, 1f, -dz * 2f);
        float length = MathF.Sqrt(normal.x * normal.x + normal.y * normal.y + normal.z * normal.z);
        return new Vector3(normal.x / length, normal.y / length, normal.z / length);
    }

    /// <summary>Bilinear height at local grid coordinates, clamped to the grid.</summary>
    private float Sample(float lx, float lz)
    {
        lx = Math.Clamp(lx, 0f, 64f);
        lz = Math.Clamp(lz, 0f, 64f);
        int ix = Math.Min((int)lx, Size - 2);
        int iz = Math.Min((int)lz, Size - 2);
        float fx = lx - ix;
        float fz = lz - iz;
        float h00 = m_heights[iz * Size + ix];
        float h10 = m_heights[iz * Size + ix + 1];
        float h01 = m_heights[(iz + 1) * Size + ix];
        float h11 = m_heights[(iz + 1) * Size + ix + 1];
        float near = h00 + (h10 - h00) * fx;
        float far = h01 + (h11 - h01) * fx;
        return near + (far - near) * fz;
    }

    /// <summary>The world box around the zone's ground.</summary>
    internal Bounds WorldBounds()
    {
        Vector3 origin = transform.position;
        float low = m_minHeight + origin.y - 0.5f;
        float high = m_maxHeight + origin.y + 0.5f;
        return new Bounds(new Vector3(origin.x, (low + high) * 0.5f, origin.z), new Vector3(64f, high - low, 64f));
    }

    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Ocean = 256
    }
}

/// <summary>
/// The terrain's collider: rays and spheres are tested against the heightmap's surface. A ray is
/// marched along in half-metre steps from above the ground and the crossing refined by bisection.
/// </summary>
public class HeightmapCollider : Collider
{
    private Heightmap m_heightmap;

    private Heightmap Map => m_heightmap != null ? m_heightmap : (m_heightmap = GetComponent<Heightmap>());

    public override Bounds bounds => Map != null ? Map.WorldBounds() : default;

    protected internal override bool RayTest(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
    {
        hit = default;
        Heightmap map = Map;
        if (map == null)
        {
            return false;
        }
        Bounds box = map.WorldBounds();
        if (!Clip(origin, direction, box.min, box.max, maxDistance, out float enter, out float exit))
        {
            return false;
        }
        const float Step = 0.5f;
        float previous = enter;
        float above = Above(map, origin, direction, enter);
        if (above <= 0f)
        {
            return false;
        }
        for (float t = Math.Min(enter + Step, exit); ; t = Math.Min(t + Step, exit))
        {
            if (Above(map, origin, direction, t) <= 0f)
            {
                float low = previous;
                float high = t;
                for (int i = 0; i < 24; i++)
                {
                    float mid = (low + high) * 0.5f;
                    if (Above(map, origin, direction, mid) > 0f) low = mid;
                    else high = mid;
                }
                Vector3 point = origin + direction * high;
                map.GetWorldHeight(point, out float ground);
                point = new Vector3(point.x, ground, point.z);
                hit.point = point;
                hit.normal = map.GetWorldNormal(point);
                hit.distance = high;
                hit.collider = this;
                return true;
            }
            if (t >= exit)
            {
                return false;
            }
            previous = t;
        }
    }

    protected internal override bool OverlapsSphere(Vector3 center, float radius)
    {
        Heightmap map = Map;
        if (map == null)
        {
            return false;
        }
        Bounds box = map.WorldBounds();
        Vector3 min = box.min;
        Vector3 max = box.max;
        if (center.x + radius < min.x || center.x - radius > max.x || center.z + radius < min.z || center.z - radius > max.z
            || center.y - radius > max.y)
        {
            return false;
        }
        if (map.GetWorldHeight(center, out float under) && center.y <= under)
        {
            return true;
        }
        float step = Math.Max(0.25f, Math.Min(1f, radius * 0.5f));
        for (float dz = -radius; dz <= radius; dz += step)
        {
            for (float dx = -radius; dx <= radius; dx += step)
            {
                Vector3 at = new Vector3(center.x + dx, 0f, center.z + dz);
                if (!map.GetWorldHeight(at, out float ground))
                {
                    continue;
                }
                float dy = ground - center.y;
                if (dx * dx + dy * dy + dz * dz <= radius * radius)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>The ground counts as solid below its surface: the box overlaps it where the ground under its footprint reaches its bottom.</summary>
    protected internal override bool OverlapsBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
    {
        Heightmap map = Map;
        if (map == null)
        {
            return false;
        }
        Bounds box = BoxBounds(center, orientation, halfExtents);
        Bounds ground = map.WorldBounds();
        Vector3 min = box.min;
        Vector3 max = box.max;
        Vector3 gmin = ground.min;
        Vector3 gmax = ground.max;
        float x0 = Math.Max(min.x, gmin.x);
        float x1 = Math.Min(max.x, gmax.x);
        float z0 = Math.Max(min.z, gmin.z);
        float z1 = Math.Min(max.z, gmax.z);
        if (x0 > x1 || z0 > z1 || min.y > gmax.y)
        {
            return false;
        }
        float stepX = Math.Max(0.25f, Math.Min(1f, (x1 - x0) * 0.5f));
        float stepZ = Math.Max(0.25f, Math.Min(1f, (z1 - z0) * 0.5f));
        for (float z = z0; z <= z1 + 1e-4f; z += stepZ)
        {
            for (float x = x0; x <= x1 + 1e-4f; x += stepX)
            {
                if (map.GetWorldHeight(new Vector3(x, 0f, z), out float height) && height >= min.y)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>Height of the ray's point at distance t above the ground (negative below it, or outside the zone).</summary>
    private static float Above(Heightmap map, Vector3 origin, Vector3 direction, float t)
    {
        Vector3 point = origin + direction * t;
        return map.GetWorldHeight(point, out float ground) ? point.y - ground : 1f;
    }

    /// <summary>The part of the ray [0, maxDistance] inside the box, by the slab method.</summary>
    private static bool Clip(Vector3 origin, Vector3 direction, Vector3 min, Vector3 max, float maxDistance, out float enter, out float exit)
    {
        enter = 0f;
        exit = maxDistance;
        for (int axis = 0; axis < 3; axis++)
        {
            float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
            float d = axis == 0 ? direction.x : axis == 1 ? direction.y : direction.z;
            float lo = axis == 0 ? min.x : axis == 1 ? min.y : min.z;
            float hi = axis == 0 ? max.x : axis == 1 ? max.y : max.z;
            if (Math.Abs(d) < 1e-9f)
            {
                if (o < lo || o > hi)
                {
                    return false;
                }
                continue;
            }
            float t0 = (lo - o) / d;
            float t1 = (hi - o) / d;
            if (t0 > t1)
            {
                (t0, t1) = (t1, t0);
            }
            enter = Math.Max(enter, t0);
            exit = Math.Min(exit, t1);
            if (enter > exit)
            {
                return false;
            }
        }
        return true;
    }
}
