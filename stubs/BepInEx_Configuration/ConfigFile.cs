// Stand-in for BepInEx.Configuration.ConfigFile: a plug-in's settings, read from and written to a .cfg file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        private readonly BepInPlugin m_owner;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        /// <summary>Values read from the file whose settings are not bound yet, by (section, key).</summary>
        private readonly Dictionary<(string, string), string> m_orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Read();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binds a setting: the same entry for a section and key bound before, else a new one whose value is the one in
        /// the file when there is one, else the default. The whole file is written again.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase found = m_entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (found != null)
            {
                return found as ConfigEntry<T> ?? throw new ArgumentException("The setting " + section + "." + key + " is bound already with the type " + found.SettingType.Name + ".");
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            m_entries.Add(entry);
            if (m_orphans.TryGetValue((section, key), out string text))
            {
                m_orphans.Remove((section, key));
                entry.SetSerializedValue(text);
            }
            Save();
            return entry;
        }

        /// <summary>Reads the file again and sets every bound setting to its value there.</summary>
        public void Reload()
        {
            m_orphans.Clear();
            Read();
            // Every bound key leaves the orphans before any value is set, so the saves that the
            // changes make do not write a key twice.
            var read = new List<(ConfigEntryBase, string)>();
            foreach (ConfigEntryBase entry in m_entries)
            {
                if (m_orphans.TryGetValue((entry.Section, entry.Key), out string text))
                {
                    m_orphans.Remove((entry.Section, entry.Key));
                    read.Add((entry, text));
                }
            }
            foreach ((ConfigEntryBase entry, string text) in read)
            {
                entry.SetSerializedValue(text);
            }
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0) continue;
                m_orphans[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>Writes every setting, grouped by section in name order, in BepInEx's layout.</summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var writer = new StreamWriter(ConfigFilePath, false, new System.Text.UTF8Encoding(false)))
            {
                if (m_owner != null)
                {
                    writer.WriteLine("## Settings file was created by plugin " + m_owner.Name + " v" + m_owner.Version);
                    writer.WriteLine("## Plugin GUID: " + m_owner.GUID);
                    writer.WriteLine();
                }
                IEnumerable<string> sections = m_entries.Select(e => e.Section).Concat(m_orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    writer.WriteLine("[" + section + "]");
                    foreach (ConfigEntryBase entry in m_entries.Where(e => e.Section == section))
                    {
                        writer.WriteLine();
                        entry.WriteDescription(writer);
                        writer.WriteLine(entry.Key + " = " + entry.GetSerializedValue());
                    }
                    foreach (KeyValuePair<(string, string), string> orphan in m_orphans.Where(o => o.Key.Item1 == section))
                    {
                        writer.WriteLine();
                        writer.WriteLine(orphan.Key.Item2 + " = " + orphan.Value);
                    }
                    writer.WriteLine();
                }
            }
        }
    }
}
