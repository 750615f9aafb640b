// Stand-in for BepInEx, the plug-in loader: the plug-in attribute, the base class, a
// config file that is really written and read back, and a log source. Only the members
// the plug-in and the host example call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid; Name = name; Version = version;
        }
    }

    public static class Paths
    {
        /// <summary>The folder the .cfg files live in. The host sets it.</summary>
        public static string ConfigPath = ".";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }

        /// <summary>
        /// Writes straight to the console in this stub. BepInEx's ManualLogSource instead raises a
        /// log event that its listeners pick up, so the disk log and level filters do not apply
        /// here.
        /// </summary>
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data) =>
            Console.WriteLine($"[{level,-7}:{_name,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue; MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description; AcceptableValues = acceptableValues;
        }
    }

    /// <summary>Text to value and back, as the .cfg file and the synced values hold them.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type) =>
            type == typeof(bool) ? value.ToString().ToLowerInvariant()
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        public static object ConvertToValue(string value, Type type) =>
            type.IsEnum ? Enum.Parse(type, value.Trim(), true)
            : Convert.ChangeType(value.Trim(), type, CultureInfo.InvariantCulture);

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public event EventHandler SettingChanged;
        internal ConfigFile File;

        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section; Key = key; Description = description;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, BoxedValue.GetType());
        /// <summary>
        /// An unreadable value throws in this stub, while BepInEx's SetSerializedValue catches the
        /// failure and logs a warning.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, BoxedValue.GetType());

        protected void OnSettingChanged()
        {
            File?.Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, T value, ConfigDescription description)
            : base(section, key, description)
        {
            _value = Clamp(value);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T value) =>
            Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    /// <summary>A .cfg file: [Section] headers and "Key = value" lines, read at start, written on change.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public string ConfigFilePath { get; }

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// An unbound section and key give null here, while BepInEx's indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public ConfigEntryBase this[string section, string key] =>
            _entries.FirstOrDefault(e => e.Section == section && e.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, while BepInEx hands
        /// back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (_read.TryGetValue(section + "." + key, out var text))
            {
                try { entry.BoxedValue = TomlTypeConverter.ConvertToValue(text, typeof(T)); }
                catch (Exception) { /* an unreadable value keeps the default */ }
            }
            entry.File = this;
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes only bound entries, so keys read from the file but never bound are dropped.
        /// BepInEx keeps such orphaned entries when it saves.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var e in group)
                    lines.Add("## " + e.Description.Description + "\n" + e.Key + " = " + e.GetSerializedValue() + "\n");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
