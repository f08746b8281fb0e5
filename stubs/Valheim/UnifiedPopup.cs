// Stand-in for Valheim's UnifiedPopup: a stack of popups, printed when pushed; available once the host made its object.
using System.Collections.Generic;
using UnityEngine;

public partial class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup s_instance;
    private static readonly List<PopupBase> s_popups = new List<PopupBase>();

    /// <summary>The popup on top, the one the player answers; null when none is open.</summary>
    public static PopupBase Current => s_popups.Count > 0 ? s_popups[s_popups.Count - 1] : null;

    private void Awake()
    {
        s_instance = this;
    }

    public static bool IsAvailable() => s_instance != null;

    public static void Push(PopupBase popup)
    {
        s_popups.Add(popup);
        if (popup is YesNoPopup question)
        {
            System.Console.WriteLine("[popup] " + question.m_header + ": " + question.m_text + " (yes/no)");
        }
    }

    /// <summary>Closes the popup on top.</summary>
    public static void Pop()
    {
        if (s_popups.Count > 0) s_popups.RemoveAt(s_popups.Count - 1);
    }
}
