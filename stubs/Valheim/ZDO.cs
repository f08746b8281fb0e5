// Stand-in for Valheim.ZDO: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class ZDO
{
    public bool Created { get; set; }
    public uint DataRevision { get; set; }
    public bool GetBool(int p0, bool p1 = default) { return default; }
    public byte[] GetByteArray(int p0, byte[] p1 = default) { return default; }
    public float GetFloat(int p0, float p1 = default) { return default; }
    public int GetInt(int p0, int p1 = default) { return default; }
    public long GetLong(int p0, long p1 = default) { return default; }
    public long GetOwner() { return default; }
    public Vector3 GetPosition() { return default; }
    public int GetPrefab() { return default; }
    public string GetString(int p0, string p1 = default) { return default; }
    public bool HasOwner() { return default; }
    public bool IsOwner() { return default; }
    public bool IsValid() { return default; }
    public ZDOID m_uid;
    public bool Persistent { get; set; }
    public void Set(int p0, byte[] p1) { }
    public void Set(int p0, float p1) { }
    public void Set(int p0, long p1) { }
    public void SetOwner(long p0) { }
}
