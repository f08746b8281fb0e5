using System.IO;

namespace WeaponsOfMassDestruction.Example
{
    /// <summary>
    /// The start: builds the world, loads the plug-in as BepInEx does, then plays the player's
    /// lines from standard input, running game frames between them; when the input ends, the player leaves the game.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Host host = Host.Start(Path.Combine(Directory.GetCurrentDirectory(), "run"));
            string line;
            while ((line = System.Console.In.ReadLine()) != null)
            {
                host.Do(line);
            }
            host.Leave();
            return 0;
        }
    }
}
