// Stand-in for Valheim.Character: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class Character : MonoBehaviour
{
    public static bool InInterior(Vector3 p0) { return default; }
    public void ApplyPushback(Vector3 p0, float p1) { }
    public void Damage(HitData p0) { }
    public void ForceJump(Vector3 p0, bool p1) { }
    public Vector3 GetCenterPoint() { return default; }
    public Vector3 GetHeadPoint() { return default; }
    public float GetHealth() { return default; }
    public string GetHoverName() { return default; }
    public Vector3 GetLookDir() { return default; }
    public float GetMass() { return default; }
    public bool GetWalk() { return default; }
    public bool InInterior() { return default; }
    public bool IsAttached() { return default; }
    public bool IsBoss() { return default; }
    public bool IsDead() { return default; }
    public bool IsPlayer() { return default; }
    public bool IsTamed() { return default; }
    public bool IsTeleporting() { return default; }
    public Transform m_eye;
    public float m_health;
    public void SetLookDir(Vector3 p0, float p1) { }
    public void SetWalk(bool p0) { }
    public void Stagger(Vector3 p0) { }
    public enum Faction
    {
        Players
    }
}
