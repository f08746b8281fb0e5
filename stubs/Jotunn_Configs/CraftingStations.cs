// Stand-in for Jotunn.Configs.CraftingStations: the prefab names of the game's crafting stations.
namespace Jotunn.Configs
{
    public static partial class CraftingStations
    {
        public const string GaldrTable = "piece_magetable";
    }
}
