// Stand-in for Jotunn.Utils.NetworkCompatibilityAttribute: a plug-in's network compatibility rule (single player: only stored).
using System;

namespace Jotunn.Utils
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}
