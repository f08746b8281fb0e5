// Stand-in for Valheim.ZDOID: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial struct ZDOID
{
    public static ZDOID None { get => default; set { } }
    public static bool operator ==(ZDOID p0, ZDOID p1) => default;
    public static bool operator !=(ZDOID p0, ZDOID p1) => default;
    public uint ID { get; set; }
}
