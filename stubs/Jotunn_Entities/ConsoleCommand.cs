// Stand-in for Jotunn.Entities.ConsoleCommand: a console command that CommandManager adds and Terminal runs.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public abstract partial class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat { get; }

        /// <summary>The words offered to complete the command's first argument.</summary>
        public virtual List<string> CommandOptionList() => new List<string>();

        /// <summary>Runs the command with the words typed after its name.</summary>
        public virtual void Run(string[] args)
        {
        }

        /// <summary>Runs the command from a console or chat; by default the one without the terminal.</summary>
        public virtual void Run(string[] args, Terminal context) => Run(args);
    }
}
