// Stand-in for the mod loader's settings (BepInEx.Configuration): a file of "[Section]" and "Key = Value" lines; only what src/ uses.
// Bind keeps one entry per section and key, starting from the value saved in the file if there is one;
// setting an entry's Value clamps it to its range, raises SettingChanged and saves the file.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> entries = new Dictionary<(string Section, string Key), ConfigEntryBase>();
        private readonly Dictionary<(string Section, string Key), string> saved = new Dictionary<(string Section, string Key), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                    }
                    else if (equals > 0 && !line.StartsWith("#"))
                    {
                        saved[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                    }
                }
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Section and key go unchecked in this stub, whereas BepInEx throws for null ones and
            // for ones holding characters such as brackets, quotes or newlines.
            if (entries.TryGetValue((section, key), out ConfigEntryBase known))
            {
                return (ConfigEntry<T>)known;
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (saved.TryGetValue((section, key), out string text))
            {
                entry.SetSerializedValue(text);
            }
            entries[(section, key)] = entry;
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.Values.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    // Only the key and value are written here, and values read from the file but
                    // never bound are lost on save, unlike BepInEx, which writes each entry's
                    // description, type and default as # comments above it and keeps such unbound
                    // entries in the file.
                    lines.Add(entry.Key + " = " + entry.GetSerializedValue());
                    saved[(entry.Section, entry.Key)] = entry.GetSerializedValue();
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }

        public string Section { get; }

        public string Key { get; }

        public ConfigDescription Description { get; }

        public abstract string GetSerializedValue();

        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, description)
        {
            DefaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T DefaultValue { get; }

        public T Value
        {
            get => value;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, clamped))
                {
                    return;
                }
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet)
                {
                    ConfigFile.Save();
                }
            }
        }

        private T Clamp(T candidate)
            => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(candidate) : candidate;

        public override string GetSerializedValue()
            => value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";

        // A value that does not read as T is left at the current one.
        public override void SetSerializedValue(string text)
        {
            try
            {
                object read = typeof(T).IsEnum
                    ? Enum.Parse(typeof(T), text)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                value = Clamp((T)read);
            }
            catch (Exception error) when (error is FormatException || error is ArgumentException || error is InvalidCastException || error is OverflowException)
            {
            }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts any bounds, unlike BepInEx, which throws an ArgumentException when
        /// minValue is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}
