// Stand-in for Jotunn.Configs.ItemConfig: an item's recipe: station, station level and requirements.
namespace Jotunn.Configs
{
    public partial class ItemConfig
    {
        public ItemConfig()
        {
        }

        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}
