// Stand-in for Valheim.Player: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class Player : Humanoid
{
    public static List<Player> GetAllPlayers() { return default; }
    public static Player GetPlayer(long p0) { return default; }
    public static Player m_localPlayer;
    public void AddEitr(float p0) { }
    public void AttachStart(Transform p0, GameObject p1, bool p2, bool p3, bool p4, string p5, Vector3 p6, Transform p7 = default) { }
    public void AttachStop() { }
    public Transform GetAttachCameraPoint() { return default; }
    public Transform GetAttachPoint() { return default; }
    public IDoodadController GetDoodadController() { return default; }
    public Inventory GetInventory() { return default; }
    public Quaternion GetLookYaw() { return default; }
    public long GetPlayerID() { return default; }
    public string GetPlayerName() { return default; }
    public Dictionary<string, string> m_customData;
    public void Message(MessageHud.MessageType p0, string p1, int p2, Sprite p3, bool p4) { }
    public void Message(MessageHud.MessageType p0, string p1, int p2 = default, Sprite p3 = default) { }
    public void StartDoodadControl(IDoodadController p0) { }
    public void StopDoodadControl() { }
    public bool TeleportTo(Vector3 p0, Quaternion p1, bool p2) { return default; }
}
