// Stand-in for Valheim's MessageHud: centre and top-left messages, printed to stdout.
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public static MessageHud instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Shows a message: prints "[centre] text" or "[top-left] text", with its $tokens translated.</summary>
    public void ShowMessage(MessageHud.MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        System.Console.WriteLine((type == MessageType.Center ? "[centre] " : "[top-left] ") + text);
    }

    public enum MessageType
    {
        TopLeft = 1, Center
    }
}
