// Stand-in for Valheim's Menu: the Escape menu, opened and shut by Escape.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Menu : MonoBehaviour
{
    private static Menu s_instance;
    private bool m_visible;

    private void Awake()
    {
        s_instance = this;
    }

    public static bool IsVisible() => s_instance != null && s_instance.m_visible;

    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape))
        {
            if (m_visible) Hide();
            else Show();
        }
    }

    /// <summary>Opens the menu (patched by the plug-in, which can keep it shut).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        m_visible = true;
        System.Console.WriteLine("[menu] open");
    }

    public void Hide()
    {
        m_visible = false;
        System.Console.WriteLine("[menu] shut");
    }
}
