// Stand-in for BepInEx's configuration: entries bound in a plug-in's .cfg file, read from what the
// user wrote there, with what is missing written back with its default and description.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Takes any bounds as given, even a minimum above the maximum, whereas BepInEx throws an
        /// ArgumentException when the minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Write(BoxedValue);

        /// <summary>Sets the value from its text in the file; text that doesn't parse leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            // Convert.ChangeType cannot turn text into an enum, so an enum setting read from the
            // file is always reported as unparsable and keeps its default, whereas BepInEx parses
            // enum names.
            try { BoxedValue = Convert.ChangeType(value.Trim(), DefaultValue.GetType(), CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
            {
                Console.WriteLine($"[Warning:BepInEx] Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored: {value}");
            }
        }

        internal static string Write(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description) => value = defaultValue;

        public T Value
        {
            get => value;
            set
            {
                // Every assignment saves the whole file and raises no SettingChanged event, even
                // when the value is unchanged, whereas BepInEx returns early on an equal value and
                // raises SettingChanged on a change.
                this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new();
        // What the file holds for settings that are not bound yet, by section and key.
        readonly Dictionary<(string, string), string> unbound = new();
        bool loading;

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                var section = "";
                foreach (var raw in File.ReadAllLines(configPath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith('#') || line.Length == 0) continue;
                    if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
                    var eq = line.IndexOf('=');
                    if (eq > 0) unbound[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // A key already bound with another type gets a second, separate entry here, whereas
            // BepInEx's cast to ConfigEntry<T> throws.
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            loading = true;
            if (unbound.Remove((section, key), out var text)) entry.SetSerializedValue(text);
            loading = false;
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            if (loading) return;
            var text = new StringBuilder();
            var sections = entries.Select(e => e.Section).Concat(unbound.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                text.Append($"[{section}]\n\n");
                foreach (var e in entries.Where(e => e.Section == section))
                {
                    text.Append($"## {e.Description.Description}\n# Setting type: {e.DefaultValue.GetType().Name}\n# Default value: {ConfigEntryBase.Write(e.DefaultValue)}\n");
                    if (e.Description.AcceptableValues != null) text.Append(e.Description.AcceptableValues.ToDescriptionString() + "\n");
                    text.Append($"{e.Key} = {e.GetSerializedValue()}\n\n");
                }
                foreach (var ((s, key), value) in unbound.Where(u => u.Key.Item1 == section))
                    text.Append($"{key} = {value}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
