/*
 * Rocket looks: Classic by default, Blueprint, or Troll, the value TrollRocket's switch checks.
 */
namespace WeaponsOfMassDestruction
{
    public enum RocketStyle
    {
        Classic,
        Blueprint,
        Troll,
    }
}
