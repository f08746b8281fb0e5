/*
 * Edits the BlastRadius line straight in the config file and reloads it. It then checks that
 * wmd_dump reports the new value both as the setting and as the radius a launch uses.
 */
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Xunit;

namespace WeaponsOfMassDestruction.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void A_blast_radius_changed_in_the_config_file_is_the_one_wmd_dump_prints_and_a_launch_uses()
        {
            World.Play("goto -60 60");
            ConfigFile file = Settings.BlastRadius.ConfigFile;
            float before = Settings.BlastRadius.Value;
            try
            {
                string text = File.ReadAllText(file.ConfigFilePath);
                File.WriteAllText(file.ConfigFilePath, Regex.Replace(text, @"(?m)^BlastRadius = .*$", "BlastRadius = 150"));
                file.Reload();

                string said = World.Play("wmd_dump");

                // The trailing space keeps a longer number such as 1500 from passing.
                Assert.Contains("BlastRadius=150 ", said);
                Assert.Contains("blast used=150m", said);
            }
            finally
            {
                // This runs in finally, so later tests in the same world get the earlier radius
                // back even when an assertion fails.
                Settings.BlastRadius.Value = before;
            }
        }
    }
}
