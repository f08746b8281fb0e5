// Stand-in for Valheim's PopupBase and PopupButtonCallback: the base of the popups UnifiedPopup shows, and their button callback.
public class PopupBase
{
}

public delegate void PopupButtonCallback();
