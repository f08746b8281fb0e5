using System;
using System.IO;
using WeaponsOfMassDestruction.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeaponsOfMassDestruction.Tests
{
    /// <summary>
    /// The one world of a test run, started once through the example's host code (the engine's
    /// loop and the plug-in's statics are process-wide), and the player's lines played in it with
    /// what they printed.
    /// </summary>
    public static class World
    {
        private static Host s_host;
        private static string s_started;

        public static Host Host
        {
            get
            {
                if (s_host == null)
                {
                    StringWriter text = new StringWriter();
                    TextWriter before = System.Console.Out;
                    System.Console.SetOut(text);
                    try
                    {
                        string folder = Path.Combine(Path.GetTempPath(), "wmd-tests-" + Environment.ProcessId);
                        s_host = Host.Start(folder);
                    }
                    finally
                    {
                        System.Console.SetOut(before);
                    }
                    s_started = text.ToString();
                }
                return s_host;
            }
        }

        /// <summary>What the start printed.</summary>
        public static string Started
        {
            get
            {
                _ = Host;
                return s_started;
            }
        }

        /// <summary>Plays the lines, one after another, and returns everything they printed.</summary>
        public static string Play(params string[] lines)
        {
            Host host = Host;
            StringWriter text = new StringWriter();
            TextWriter before = System.Console.Out;
            System.Console.SetOut(text);
            try
            {
                foreach (string line in lines)
                {
                    host.Do(line);
                }
            }
            finally
            {
                System.Console.SetOut(before);
            }
            return text.ToString();
        }
    }
}
