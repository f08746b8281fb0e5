namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// None is the first value, so it is the default of BlastBand.
    /// </summary>
    public enum BlastBand
    {
        None,
        Push,
        Damage,
        Vaporise,
    }
}
