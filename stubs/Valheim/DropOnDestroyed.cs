// Stand-in for Valheim.DropOnDestroyed: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed;
}
