/*
 * Checks that wmd_give adds exactly one staff, counted by the name of each item's drop prefab, and
 * that with the inventory full it answers that there is no room and leaves the item count as it
 * was. The stones used to fill the inventory are removed in a finally block, so they do not stay
 * with the player even when an assertion fails.
 */
using System.Collections.Generic;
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

        [Fact]
        public void Wmd_give_with_a_full_inventory_says_there_is_no_room()
        {
            World.Play("goto -60 60");
            Inventory inventory = World.Host.Player.GetInventory();
            List<ItemDrop.ItemData> filler = new List<ItemDrop.ItemData>();
            try
            {
                ItemDrop.ItemData stone;
                // AddItem gives null once nothing more fits, which ends the loop with the
                // inventory full; every stone it returns is kept for removal.
                while ((stone = inventory.AddItem("Stone", 1, 1, 0, 0L, "", false, false)) != null)
                {
                    filler.Add(stone);
                }
                int before = inventory.GetAllItems().Count;

                string said = World.Play("wmd_give");

                Assert.Contains("wmd_give: no room in your inventory.", said);
                Assert.Equal(before, inventory.GetAllItems().Count);
            }
            finally
            {
                foreach (ItemDrop.ItemData item in filler)
                {
                    inventory.RemoveItem(item);
                }
            }
        }

        private static int Staffs(string name)
        {
            // Items without a drop prefab are never counted.
            return World.Host.Player.GetInventory().GetAllItems().Count(item => item.m_dropPrefab != null && item.m_dropPrefab.name == name);
        }
    }
}
