// Stand-in for BepInEx's configuration files, which can't be had here. It does their work: the .cfg
// file is read when opened, Bind returns the stored value where there is one (numbers invariant,
// enums by name, kept inside an AcceptableValueRange) and the default otherwise, and the file is
// written, with sections, descriptions and values, whenever an entry is bound or its Value is set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        /// <summary>
        /// In BepInEx, values read from the file but never bound are kept and written back on save;
        /// here a save writes bound entries only, so any other key in the file is dropped.
        /// </summary>
        private readonly object gate = new();
        private readonly Dictionary<(string Section, string Key), string> stored = new();
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Read();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice adds a second entry here. BepInEx returns the
            // entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            lock (gate)
            {
                if (stored.TryGetValue((section, key), out var text))
                {
                    entry.SetSerializedValue(text);
                }

                entries.Add(entry);
            }

            Save();
            return entry;
        }

        internal void Save()
        {
            lock (gate)
            {
                var writer = new StringWriter(CultureInfo.InvariantCulture);
                foreach (var section in entries.GroupBy(e => e.Section))
                {
                    writer.WriteLine($"[{section.Key}]");
                    foreach (var entry in section)
                    {
                        writer.WriteLine();
                        writer.WriteLine($"## {entry.Description.Description}");
                        writer.WriteLine($"# Default value: {ConfigEntryBase.Serialize(entry.DefaultValue)}");
                        writer.WriteLine($"{entry.Key} = {entry.GetSerializedValue()}");
                    }

                    writer.WriteLine();
                }

                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
                File.WriteAllText(ConfigFilePath, writer.ToString());
            }
        }

        private void Read()
        {
            var section = string.Empty;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line[1..^1].Trim();
                }
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                {
                    stored[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
                }
            }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws when minValue is not below maxValue; this stub accepts any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            File = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile File { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }

        public abstract string GetSerializedValue();

        /// <summary>Takes a value from the file; one that does not parse leaves the entry as it was.</summary>
        public abstract void SetSerializedValue(string text);

        internal static string Serialize(object value) =>
            value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString() ?? string.Empty;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue!, description)
        {
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                this.value = Clamp(value);
                File.Save();
            }
        }

        public override string GetSerializedValue() => Serialize(value!);

        public override void SetSerializedValue(string text)
        {
            try
            {
                value = Clamp((T)(typeof(T).IsEnum
                    ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)));
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException or InvalidCastException)
            {
            }
        }

        private T Clamp(T raw) => Description.AcceptableValues is { } range ? (T)range.Clamp(raw!) : raw;
    }
}
