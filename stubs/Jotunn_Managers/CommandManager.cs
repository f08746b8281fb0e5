// Stand-in for Jotunn.Managers.CommandManager: keeps the added console commands for Terminal to run.
using System;
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public partial class CommandManager
    {
        private static CommandManager s_instance;
        private readonly Dictionary<string, ConsoleCommand> m_commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

        public static CommandManager Instance => s_instance ?? (s_instance = new CommandManager());

        /// <summary>The added commands.</summary>
        public IEnumerable<ConsoleCommand> CustomCommands => m_commands.Values;

        /// <summary>Adds a command; a second command of the same name is refused with a warning.</summary>
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name) || cmd.Name.Contains(" "))
            {
                Main.Log.LogWarning("Cannot add a console command without a name or with a space in its name.");
                return;
            }
            if (m_commands.ContainsKey(cmd.Name))
            {
                Main.Log.LogWarning("Cannot have two console commands with the name " + cmd.Name + ".");
                return;
            }
            m_commands.Add(cmd.Name, cmd);
        }

        /// <summary>The command of that name (any case), or null.</summary>
        public ConsoleCommand Find(string name)
        {
            return name != null && m_commands.TryGetValue(name, out ConsoleCommand cmd) ? cmd : null;
        }
    }
}
