// Stand-in for Jotunn.Managers.LocalizationManager: hands out the plug-in's CustomLocalization.
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public partial class LocalizationManager
    {
        private static LocalizationManager s_instance;
        private readonly CustomLocalization m_localization = new CustomLocalization();

        public static LocalizationManager Instance => s_instance ?? (s_instance = new LocalizationManager());

        /// <summary>
        /// One instance is shared by every caller, whereas Jotunn keeps a separate localization for
        /// each calling mod.
        /// </summary>
        public CustomLocalization GetLocalization() => m_localization;
    }
}
