// Stand-in for Valheim.MineRock: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class MineRock : MonoBehaviour
{
    public GameObject m_areaRoot;
    public EffectList m_destroyedEffect;
    public DropTable m_dropItems;
    public float m_health;
}
