namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Where the camera sits while the Troll Titan flies: behind him, or in his eyes.
    /// </summary>
    public enum TitanView
    {
        Behind,
        Eyes,
    }
}
