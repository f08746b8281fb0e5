// Stand-in for Valheim.MessageHud: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class MessageHud : MonoBehaviour
{
    public static MessageHud instance { get; set; }
    public void ShowMessage(MessageHud.MessageType p0, string p1, int p2 = default, Sprite p3 = default) { }
    public enum MessageType
    {
        Center, TopLeft
    }
}
