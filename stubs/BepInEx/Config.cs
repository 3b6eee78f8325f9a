// Stand-in for the BepInEx mod loader's config file: entries bound by section and key, the
// values already in the file taking the place of the defaults, and the file written back
// whenever an entry is bound or set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file whose entries are not bound yet; kept so saving loses none.
        private readonly Dictionary<(string Section, string Key), string> _unbound = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Load();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var bound = _entries.Find(e => e.Section == section && e.Key == key);
            if (bound != null) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_unbound.Remove((section, key), out var text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Load()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _unbound[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        internal void Save()
        {
            var sections = new List<string>();
            foreach (var e in _entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (var k in _unbound.Keys) if (!sections.Contains(k.Section)) sections.Add(k.Section);
            sections.Sort(StringComparer.Ordinal);

            var text = new StringBuilder();
            foreach (var section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (var e in _entries)
                {
                    if (e.Section != section) continue;
                    if (!string.IsNullOrEmpty(e.Description.Description)) text.Append("## ").Append(e.Description.Description).Append('\n');
                    text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(ConfigEntryBase.Serialize(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) text.Append("# ").Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    text.Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
                foreach (var u in _unbound)
                    if (u.Key.Section == section) text.Append(u.Key.Key).Append(" = ").Append(u.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => Serialize(BoxedValue);

        /// <summary>Takes a value from the file; text that doesn't parse leaves the value as it is.</summary>
        public abstract void SetSerializedValue(string value);

        internal static string Serialize(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            _value = Clamp(defaultValue);
        }

        public override Type SettingType => typeof(T);
        public override object DefaultValue { get; }
        public override object BoxedValue => _value;

        public T Value
        {
            get => _value;
            set
            {
                _value = Clamp(value);
                // Setting Value saves every time in this stub. BepInEx saves on set only while
                // SaveOnConfigSet is true, and this stub has no way to turn that off.
                ConfigFile.Save();
            }
        }

        public override void SetSerializedValue(string value)
        {
            // Convert.ChangeType cannot turn text into an enum. Here an enum entry keeps its
            // default whatever the file holds, and the next save writes the default back over it.
            // BepInEx parses enum names.
            try { _value = Clamp((T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { }
        }

        private T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>The nearest acceptable value.</summary>
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        public override object Clamp(object value)
            => Array.Exists(AcceptableValues, v => v.Equals((T)value)) ? value : AcceptableValues[0];

        public override string ToDescriptionString() => "Acceptable values: " + string.Join(", ", AcceptableValues);
    }
}
