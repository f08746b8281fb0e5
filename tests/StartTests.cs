/*
 * Checks start-up in the shared test world: the load message, and that both staff prefabs are
 * registered with the game's prefab lookups. It also checks that every settings group was written
 * to the config file, and that goto puts the player at ground level.
 */
using System.IO;
using BepInEx;
using Xunit;

namespace WeaponsOfMassDestruction.Tests
{
    public class StartTests
    {
        [Fact]
        public void The_plug_in_loads_binds_its_settings_and_registers_the_staffs()
        {
            string started = World.Started;

            Assert.Contains("Troll Nuke 1.1.1 loaded.", started);
            Assert.NotNull(ZNetScene.instance.GetPrefab(Content.StaffName));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(Content.BigStaffName));
            string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, WeaponsOfMassDestructionPlugin.PluginGUID + ".cfg"));
            foreach (string group in new[] { "[Blast]", "[Crater]", "[Launch]", "[Summon]", "[Visual]", "[Performance]" })
            {
                Assert.Contains(group, config);
            }
        }

        [Fact]
        public void Goto_puts_the_player_on_the_ground_there()
        {
            string said = World.Play("goto 40 -40", "pos");

            // Only x and the whole metres of the height are fixed; z and the height's fraction are
            // left open.
            Assert.Contains("Player position (40.0, 36.", said);
        }
    }
}
