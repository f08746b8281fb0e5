// Stand-in for Valheim's ZDO: one networked object's record, a typed store keyed by int with its place, prefab and owner.
using System.Collections.Generic;
using UnityEngine;

public partial class ZDO
{
    public ZDOID m_uid;

    private readonly ZDOMan m_man;
    private Vector3 m_position;
    private Quaternion m_rotation;
    private int m_prefab;
    private long m_owner;
    private Vector2s m_sector;
    private bool m_valid = true;

    private Dictionary<int, float> m_floats;
    private Dictionary<int, int> m_ints;
    private Dictionary<int, long> m_longs;
    private Dictionary<int, string> m_strings;
    private Dictionary<int, byte[]> m_byteArrays;
    private Dictionary<int, Vector3> m_vectors;
    private Dictionary<int, Quaternion> m_quaternions;

    internal ZDO(ZDOMan man, ZDOID uid, Vector3 position, int prefab)
    {
        m_man = man;
        m_uid = uid;
        m_position = position;
        m_rotation = Quaternion.identity;
        m_prefab = prefab;
        m_sector = ZoneSystem.GetZone(position);
        Persistent = true;
    }

    /// <summary>True while an object of the scene stands for this record.</summary>
    public bool Created { get; set; }

    /// <summary>Raised by one on every Set.</summary>
    public uint DataRevision { get; private set; }

    public bool Persistent { get; set; }

    /// <summary>False once the record is destroyed.</summary>
    public bool IsValid() => m_valid;

    internal void Invalidate() => m_valid = false;

    public int GetPrefab() => m_prefab;

    public Vector3 GetPosition() => m_position;

    public Quaternion GetRotation() => m_rotation;

    public Vector2s GetSector() => m_sector;

    /// <summary>Moves the record, and files it under its new zone when it crossed into one.</summary>
    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        Vector2s sector = ZoneSystem.GetZone(pos);
        if (sector != m_sector)
        {
            Vector2s old = m_sector;
            m_sector = sector;
            if (m_valid && m_man != null)
            {
                m_man.Refile(this, old);
            }
        }
    }

    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public long GetOwner() => m_owner;

    public bool HasOwner() => m_owner != 0L;

    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid) => m_owner = uid;

    public void Set(int hash, float value) => Put(ref m_floats, hash, value);

    public void Set(int hash, int value) => Put(ref m_ints, hash, value);

    public void Set(int hash, long value) => Put(ref m_longs, hash, value);

    /// <summary>A bool is kept as an int, 1 or 0.</summary>
    public void Set(int hash, bool value) => Put(ref m_ints, hash, value ? 1 : 0);

    public void Set(int hash, string value) => Put(ref m_strings, hash, value);

    public void Set(int hash, byte[] value) => Put(ref m_byteArrays, hash, value);

    public void Set(int hash, Vector3 value) => Put(ref m_vectors, hash, value);

    public void Set(int hash, Quaternion value) => Put(ref m_quaternions, hash, value);

    public float GetFloat(int hash, float defaultValue = 0f) => Take(m_floats, hash, defaultValue);

    public int GetInt(int hash, int defaultValue = 0) => Take(m_ints, hash, defaultValue);

    public long GetLong(int hash, long defaultValue = 0L) => Take(m_longs, hash, defaultValue);

    public bool GetBool(int hash, bool defaultValue = false) => Take(m_ints, hash, defaultValue ? 1 : 0) != 0;

    public string GetString(int hash, string defaultValue = "") => Take(m_strings, hash, defaultValue);

    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Take(m_byteArrays, hash, defaultValue);

    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Take(m_vectors, hash, defaultValue);

    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Take(m_quaternions, hash, defaultValue);

    private void Put<T>(ref Dictionary<int, T> store, int hash, T value)
    {
        if (store == null)
        {
            store = new Dictionary<int, T>();
        }
        store[hash] = value;
        DataRevision++;
    }

    private static T Take<T>(Dictionary<int, T> store, int hash, T defaultValue)
    {
        return store != null && store.TryGetValue(hash, out T value) ? value : defaultValue;
    }

    public override string ToString() => "ZDO " + m_uid;
}
