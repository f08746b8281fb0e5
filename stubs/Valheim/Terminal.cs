// Stand-in for Valheim's Terminal: runs typed commands (the game's goto and pos, then Jotunn's) and prints its lines to stdout.
using System;
using System.Globalization;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    /// <summary>Prints a line of the terminal's output.</summary>
    public void AddString(string text)
    {
        System.Console.WriteLine(text);
    }

    /// <summary>Runs a typed line: the words after the first are the command's arguments.</summary>
    public void TryRunCommand(string text)
    {
        string[] words = (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        string name = words[0].ToLowerInvariant();
        string[] args = new string[words.Length - 1];
        Array.Copy(words, 1, args, 0, args.Length);
        if (name == "goto")
        {
            Goto(args);
            return;
        }
        if (name == "pos")
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Vector3 p = player.transform.position;
            AddString(string.Format(CultureInfo.InvariantCulture, "Player position ({0:0.0}, {1:0.0}, {2:0.0})", p.x, p.y, p.z));
            return;
        }
        ConsoleCommand command = CommandManager.Instance.Find(name);
        if (command == null)
        {
            AddString("Unknown command " + words[0]);
            return;
        }
        command.Run(args, this);
    }

    /// <summary>The game's goto X Z: puts the local player on the ground there.</summary>
    private void Goto(string[] args)
    {
        Player player = Player.m_localPlayer;
        if (args.Length < 2 || player == null
            || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
        {
            AddString("Usage: goto X Z");
            return;
        }
        float y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)) : player.transform.position.y;
        player.TeleportTo(new Vector3(x, y, z), player.transform.rotation, true);
    }
}
