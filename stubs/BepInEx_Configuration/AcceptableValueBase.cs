// Stand-in for BepInEx.Configuration.AcceptableValueBase: the base of the rules that limit a setting's values.
using System;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        /// <summary>Returns the nearest acceptable value.</summary>
        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        /// <summary>The comment line written above the setting in the file.</summary>
        public abstract string ToDescriptionString();
    }
}
