// Stand-in for BepInEx.BepInDependency: the attribute that names a plug-in another one needs.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumVersion)
        {
            this.DependencyGUID = DependencyGUID;
            this.MinimumVersion = MinimumVersion;
        }

        public string DependencyGUID { get; }
        public string MinimumVersion { get; }
    }
}
