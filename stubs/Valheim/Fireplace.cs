// Stand-in for Valheim.Fireplace: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class Fireplace : MonoBehaviour
{
    public GameObject m_emptyObject;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectHigh;
    public GameObject m_enabledObjectLow;
    public GameObject m_fullObject;
    public GameObject m_halfObject;
    public GameObject m_playerBaseObject;
}
