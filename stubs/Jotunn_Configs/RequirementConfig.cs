// Stand-in for Jotunn.Configs.RequirementConfig: one ingredient of a recipe.
namespace Jotunn.Configs
{
    public partial class RequirementConfig
    {
        public RequirementConfig(string item = "", int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }
}
