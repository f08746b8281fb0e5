// Stand-in for Valheim.ZPackage: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class ZPackage
{
    public ZPackage() { }
    public ZPackage(string p0) { }
    public double ReadDouble() { return default; }
    public int ReadInt() { return default; }
    public long ReadLong() { return default; }
    public float ReadSingle() { return default; }
    public Vector3 ReadVector3() { return default; }
    public void Write(Vector3 p0) { }
    public void Write(double p0) { }
    public void Write(float p0) { }
    public void Write(int p0) { }
    public void Write(long p0) { }
}
