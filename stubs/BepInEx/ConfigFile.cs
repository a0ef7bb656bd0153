// Stand-in for BepInEx's config system: a real ConfigFile that binds entries, writes them to its file
// as [Section] / ## description / Key = value, reads them back, and reloads the file on request.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public record ConfigDefinition(string Section, string Key);

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>
    /// BepInEx throws when minValue is not lower than maxValue; this stub accepts any pair without
    /// checking.
    /// </summary>
    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public sealed class SettingChangedEventArgs(ConfigEntryBase changedSetting) : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; } = changedSetting;
    }

    public abstract class ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description,
        Type settingType)
    {
        public ConfigFile ConfigFile { get; } = file;
        public ConfigDefinition Definition { get; } = definition;
        public ConfigDescription Description { get; } = description;
        public Type SettingType { get; } = settingType;
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// Convert.ToString writes a bool as True or False, while BepInEx's TOML converter writes
        /// lowercase true or false.
        /// </summary>
        internal string Serialized => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        internal void SetSerialized(string text) =>
            BoxedValue = TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(text.Trim());
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description, typeof(T)) => value = Clamp(defaultValue);

        public T Value
        {
            get => value;
            // BepInEx also raises the entry's own SettingChanged event when the value changes;
            // this stub raises only the file's event.
            set
            {
                T clamped = Clamp(value);
                if (Equals(this.value, clamped))
                {
                    return;
                }
                this.value = clamped;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T raw) => Description?.AcceptableValues is { } range ? (T)range.Clamp(raw) : raw;
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        /// <summary>Values read from the file for entries not bound yet; written back unchanged.</summary>
        private readonly Dictionary<ConfigDefinition, string> orphans = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphans.Remove(definition, out string text))
            {
                entry.SetSerialized(text);
            }
            // BepInEx saves here only while SaveOnConfigSet is true; this stub has no such switch
            // and always writes.
            Save();
            return entry;
        }

        /// <summary>Reads the file again; each bound entry whose value changed raises SettingChanged. A missing file throws.</summary>
        public void Reload()
        {
            string section = "";
            var values = new Dictionary<ConfigDefinition, string>();
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                }
                else if (line.Length > 0 && !line.StartsWith('#') && line.IndexOf('=') is int eq and > 0)
                {
                    values[new ConfigDefinition(section, line[..eq].Trim())] = line[(eq + 1)..];
                }
            }
            foreach ((ConfigDefinition definition, string text) in values)
            {
                if (entries.TryGetValue(definition, out ConfigEntryBase entry))
                {
                    entry.SetSerialized(text);
                }
                else
                {
                    orphans[definition] = text;
                }
            }
        }

        /// <summary>
        /// BepInEx also writes a file header and, for each entry, the setting type, default value
        /// and acceptable values as # lines; this stub writes only the ## description and Key =
        /// value.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var lines = new List<string>();
            var all = entries.Values.Select(e => (e.Definition, e.Description?.Description, e.Serialized))
                .Concat(orphans.Select(o => (o.Key, (string)null, o.Value.Trim())));
            foreach (var group in all.GroupBy(e => e.Item1.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach ((ConfigDefinition definition, string description, string value) in group)
                {
                    lines.Add("");
                    if (!string.IsNullOrEmpty(description))
                    {
                        lines.AddRange(description.Split('\n').Select(l => "## " + l));
                    }
                    lines.Add($"{definition.Key} = {value}");
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            Save();
        }
    }
}
