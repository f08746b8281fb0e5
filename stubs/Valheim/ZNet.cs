// Stand-in for Valheim.ZNet: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance { get; set; }
    public ZNetPeer GetPeer(long p0) { return default; }
    public List<ZNetPeer> GetPeers() { return default; }
    public Vector3 GetReferencePosition() { return default; }
    public ZNetPeer GetServerPeer() { return default; }
    public SimulationDistance GetSyncedSimulationDistance() { return default; }
    public double GetTimeSeconds() { return default; }
    public bool IsDedicated() { return default; }
    public bool IsServer() { return default; }
}
