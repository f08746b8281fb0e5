using System.Linq;
using Xunit;

namespace WeaponsOfMassDestruction.Tests
{
    public class GiveTests
    {
        [Fact]
        public void Wmd_give_puts_a_rocket_staff_in_the_inventory()
        {
            int before = Staffs(Content.StaffName);

            string said = World.Play("wmd_give");

            Assert.Contains("wmd_give: Rocket Staff added.", said);
            Assert.Equal(before + 1, Staffs(Content.StaffName));
        }

        private static int Staffs(string name)
        {
            return World.Host.Player.GetInventory().GetAllItems().Count(item => item.m_dropPrefab != null && item.m_dropPrefab.name == name);
        }
    }
}
