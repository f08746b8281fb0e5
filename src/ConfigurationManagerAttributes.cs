namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Read by configuration managers from a setting's tags: an admin-only setting is shown as
    /// such.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}
