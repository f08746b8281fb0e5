namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// What a launch order is: a plain rocket, or one of the Troll Titan's shots. Sent as an int,
    /// so the values keep their numbers.
    /// </summary>
    public enum OrbitShot
    {
        None = 0,
        Single = 1,
        Gun = 2,
        Beam = 3,
    }
}
