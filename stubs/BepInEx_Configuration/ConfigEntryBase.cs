// Stand-in for BepInEx.Configuration.ConfigEntryBase: one bound setting of a config file, untyped.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract partial class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
            {
                throw new ArgumentException("The acceptable values are of another type than the setting " + key + ".");
            }
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }

        /// <summary>The value as it is written in the file.</summary>
        public string GetSerializedValue() => ToText(BoxedValue, SettingType);

        /// <summary>Sets the value from its text in the file; text that does not parse leaves the value as it is.</summary>
        public void SetSerializedValue(string text)
        {
            try
            {
                BoxedValue = FromText(text, SettingType);
            }
            catch (Exception)
            {
                // Prints to the console, whereas BepInEx writes this parse warning through its own
                // logger.
                System.Console.WriteLine("[Warning:   BepInEx] Config value of setting \"" + Section + "." + Key + "\" could not be parsed and will be ignored: " + text);
            }
        }

        /// <summary>Returns the value kept within the acceptable values.</summary>
        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        /// <summary>Writes the comment lines and the "Key = value" line in BepInEx's layout.</summary>
        public void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            }
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + ToText(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                // A [Flags] enum gets no second line about setting several values at once, unlike
                // BepInEx, which adds one after this list.
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            }
        }

        internal static string ToText(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable formattable && !type.IsEnum) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static readonly string[][] s_escapes =
        {
            new[] { "\\", "\\\\" }, new[] { "\n", "\\n" }, new[] { "\r", "\\r" }, new[] { "\t", "\\t" }, new[] { "\"", "\\\"" },
        };

        private static string Escape(string text)
        {
            return s_escapes.Aggregate(text, (t, pair) => t.Replace(pair[0], pair[1]));
        }

        private static string Unescape(string text)
        {
            var result = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[++i];
                    result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
                }
                else
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }
    }
}
