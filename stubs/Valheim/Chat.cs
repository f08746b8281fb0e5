// Stand-in for Valheim's Chat: the chat box; sends said and shouted lines and runs slash commands.
using System.Runtime.CompilerServices;

public partial class Chat : Terminal
{
    public static Chat instance { get; private set; }

    public bool HasFocus() => false;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>What the chat box does with a line: "/s" or "/shout" shouts, "/say" or plain text says, other slash words are commands.</summary>
    public void SendInput(string line)
    {
        line = (line ?? "").Trim();
        if (line.Length == 0) return;
        if (!line.StartsWith("/"))
        {
            SendText(Talker.Type.Normal, line);
            return;
        }
        int space = line.IndexOf(' ');
        string word = (space < 0 ? line.Substring(1) : line.Substring(1, space - 1)).ToLowerInvariant();
        string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        if (word == "s" || word == "shout")
        {
            if (rest.Length > 0) SendText(Talker.Type.Shout, rest);
        }
        else if (word == "say")
        {
            if (rest.Length > 0) SendText(Talker.Type.Normal, rest);
        }
        else
        {
            TryRunCommand(line.Substring(1));
        }
    }

    /// <summary>Sends a line as the local player (patched by the plug-in); it shows as "NAME: text" or "NAME shouts: TEXT".</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(Talker.Type type, string text)
    {
        string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Player";
        if (type == Talker.Type.Shout)
        {
            AddString(name + " shouts: " + text.ToUpperInvariant());
        }
        else if (type == Talker.Type.Whisper)
        {
            AddString(name + " whispers: " + text);
        }
        else
        {
            AddString(name + ": " + text);
        }
    }
}
