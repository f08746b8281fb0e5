// Stand-in for BepInEx.Configuration.ConfigEntry<T>: one typed setting that clamps, saves and reports its changes.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, typeof(T), defaultValue, description)
        {
            m_value = (T)ClampValue(defaultValue);
        }

        /// <summary>Raised when Value is set to something new.</summary>
        public event EventHandler SettingChanged;

        /// <summary>The setting; a new value is clamped to the acceptable range, saved and reported.</summary>
        public T Value
        {
            get { return m_value; }
            set
            {
                value = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                m_value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}
