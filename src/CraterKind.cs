namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The shape a crater is dug in: a smooth bowl, or a bowl stepped into terraces.
    /// </summary>
    public enum CraterKind
    {
        Bowl,
        Terraces,
    }
}
