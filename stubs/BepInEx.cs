// Stand-in for the BepInEx mod loader: only what the plug-in and its host call, in their plainest
// working form. Not BepInEx's code; written from the callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        /// <summary>
        /// The Version argument is dropped in this stub, whereas BepInEx parses it into the
        /// plug-in's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    /// <summary>A plug-in's base: its log source and its config file at BepInEx/config/&lt;GUID&gt;.cfg.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string m_sourceName;

        public ManualLogSource(string sourceName)
        {
            m_sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine("[Info: " + m_sourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning: " + m_sourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Lines of "[Section]", "## description" and "Key = value". Bind takes the file's value when
    /// it has the key, else the default, and writes the file with every bound entry.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> m_fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        private readonly string m_path;

        public event EventHandler SettingChanged;

        public ConfigFile(string configPath)
        {
            m_path = Path.GetFullPath(configPath);
            if (!File.Exists(m_path))
                return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(m_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                    m_fileValues[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>
        /// Each call adds a new entry, so binding the same section and key twice writes it twice.
        /// BepInEx instead returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (m_fileValues.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    value = typeof(T).IsEnum
                        ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    value = defaultValue;
                }
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, description, value);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.Section))
            {
                text.Append("[").Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    foreach (string line in entry.Description.Split('\n'))
                        text.Append("## ").AppendLine(line);
                    text.Append(entry.Key).Append(" = ").AppendLine(entry.SerializedValue).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllText(m_path, text.ToString());
        }

        internal void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        internal abstract string SerializedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value)
        {
            m_file = file;
            Section = section;
            Key = key;
            Description = description;
            m_value = value;
        }

        /// <summary>Setting the value raises the file's SettingChanged.</summary>
        public T Value
        {
            get { return m_value; }
            // This stub raises SettingChanged on every set, even with an equal value, and never
            // saves the file. BepInEx skips an unchanged value and, by default, saves on set.
            set
            {
                m_value = value;
                m_file.OnSettingChanged();
            }
        }

        internal override string SerializedValue => Convert.ToString(m_value, CultureInfo.InvariantCulture);
    }
}
