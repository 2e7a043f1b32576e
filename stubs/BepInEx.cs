// Stand-in for BepInEx 5 (BepInEx, BepInEx.Logging, BepInEx.Configuration): the plugin attributes, the
// plugin base class, a log on the console and a real, hand-editable .cfg settings file. Not the loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version is accepted but not kept, unlike BepInEx, whose BepInPlugin exposes it as a
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is ignored, unlike BepInEx, which keeps it as ProcessName and loads the
        /// plugin only in a process of that name.
        /// </summary>
        public BepInProcess(string ProcessName)
        {
        }
    }

    public static class Paths
    {
        /// <summary>
        /// This path is rooted in the working directory, unlike BepInEx, where the config folder
        /// lies under BepInEx's own root folder beside the game.
        /// </summary>
        public static string ConfigPath { get; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_sourceName;

        public ManualLogSource(string sourceName) => m_sourceName = sourceName;

        /// <summary>
        /// This prints straight to the console, while in BepInEx a log source hands each entry to
        /// the registered log listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{m_sourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error  :{m_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// The settings file: `[section]`, each entry's description as `##` lines, then `key = value`.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> m_saved;
        private bool m_reloading;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            m_saved = Read();
        }

        public string ConfigFilePath { get; }

        /// <summary>The value saved in the file takes the place of the default; the file is written.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            // Binding the same section and key a second time adds another entry here, unlike
            // BepInEx, which returns the entry already bound.
            m_entries.Add(entry);
            if (m_saved.TryGetValue((section, key), out string saved)) entry.SetSerializedValue(saved);
            Save();
            return entry;
        }

        /// <summary>Sets each entry from the file as it is now; what changes fires SettingChanged. The file is not rewritten.</summary>
        public void Reload()
        {
            m_saved = Read();
            m_reloading = true;
            foreach (ConfigEntryBase entry in m_entries)
                if (m_saved.TryGetValue((entry.Definition.Section, entry.Definition.Key), out string saved)) entry.SetSerializedValue(saved);
            m_reloading = false;
        }

        public void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(entry => entry.Definition.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    foreach (string line in entry.Description.Description.Split('\n'))
                        text.AppendLine("## " + line);
                    text.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged()
        {
            if (!m_reloading) Save();
        }

        private Dictionary<(string, string), string> Read()
        {
            Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(line => line.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            return values;
        }
    }

    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] m_acceptableValues;

        public AcceptableValueList(params T[] acceptableValues) => m_acceptableValues = acceptableValues;

        public override bool IsValid(object value) => value is T typed && m_acceptableValues.Contains(typed);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => BoxedValue is bool value ? (value ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        /// <summary>Text that does not read as the setting's type leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) => m_value = defaultValue;

        public event EventHandler SettingChanged;

        /// <summary>A value outside the acceptable ones falls back to the default; a change rewrites the file and fires SettingChanged.</summary>
        public T Value
        {
            get => m_value;
            set
            {
                // A rejected value falls back to the default here, unlike BepInEx, where an
                // AcceptableValueList clamps it to the first acceptable value.
                if (Description.AcceptableValues != null && !Description.AcceptableValues.IsValid(value)) value = (T)DefaultValue;
                if (Equals(m_value, value)) return;
                m_value = value;
                ConfigFile.OnSettingChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
