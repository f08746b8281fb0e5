// Stand-in for Valheim.YesNoPopup: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class YesNoPopup : PopupBase
{
    public YesNoPopup(string p0, string p1, PopupButtonCallback p2, PopupButtonCallback p3, bool p4, bool p5) { }
}
