// Stand-in for Valheim.Piece: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class Piece : StaticTarget
{
    public static void GetAllPiecesInRadius(Vector3 p0, float p1, List<Piece> p2) { }
    public bool CanBeRemoved() { return default; }
    public bool IsPlacedByPlayer() { return default; }
    public EffectList m_placeEffect;
    public Piece.Requirement[] m_resources;
    public partial class Requirement
    {
            public int m_amount;
            public bool m_recover;
            public ItemDrop m_resItem;
    }
}
