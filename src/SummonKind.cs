namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// What a shouted phrase asks for. None is the default: nothing was asked.
    /// </summary>
    public enum SummonKind
    {
        None,
        Staff,
        BigStaff,
        Submarine,
        Titan,
    }
}
