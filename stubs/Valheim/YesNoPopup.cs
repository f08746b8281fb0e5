// Stand-in for Valheim's YesNoPopup: a question with a yes and a no callback.
public partial class YesNoPopup : PopupBase
{
    public readonly string m_header;
    public readonly string m_text;
    private readonly PopupButtonCallback m_yesCallback;
    private readonly PopupButtonCallback m_noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true, bool isSystemCall = false)
    {
        m_header = header;
        m_text = text;
        m_yesCallback = yesCallback;
        m_noCallback = noCallback;
    }

    /// <summary>The player's answer: runs its callback, then closes the popup if the callback has not.</summary>
    public void Answer(bool yes)
    {
        (yes ? m_yesCallback : m_noCallback)?.Invoke();
        if (UnifiedPopup.Current == this) UnifiedPopup.Pop();
    }
}
