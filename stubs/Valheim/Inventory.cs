// Stand-in for Valheim.Inventory: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class Inventory
{
    public ItemDrop.ItemData AddItem(string p0, int p1, int p2, int p3, long p4, string p5, bool p6, bool p7) { return default; }
    public List<ItemDrop.ItemData> GetAllItems() { return default; }
}
