/*
 * Stand-in for the BepInEx loader: the plugin attributes, the base plugin class that gives a plugin its
 * logger and its settings file, the folders the host sets, a settings file that really writes and reads
 * its .cfg text, and a log source that prints to the console and to BepInEx/LogOutput.log.
 */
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;

        public string DependencyGUID { get; }
    }

    /// <summary>Folders and the process name, set by the host before it loads a plugin.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = "BepInEx";
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        /// <summary>
        /// This is a fixed default that the host may overwrite; in BepInEx the process name is
        /// taken from the running game's executable.
        /// </summary>
        public static string ProcessName { get; set; } = "valheim";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Directory.CreateDirectory(Paths.ConfigPath);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            System.Console.WriteLine(line);
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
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
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToString() => $"From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        public void SetSerializedValue(string value)
        {
            try
            {
                // Only FormatException is caught, so a value that Convert.ChangeType cannot turn
                // into the type, such as an enum name, or one that overflows, throws out of Bind
                // or Reload here. BepInEx's own converter handles enums and logs a warning instead
                // of throwing for any unreadable value.
                BoxedValue = Convert.ChangeType(value, DefaultValue.GetType(), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                // An unreadable value keeps the current one, as the loader does.
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description) => _value = Clamp(defaultValue);

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (!Equals(value, _value))
                {
                    _value = value;
                    ConfigFile.OnSettingChanged(this);
                }
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T value) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>A .cfg file: [Section] headers and "Key = Value" lines; values of unbound keys are kept for a later Bind.</summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Reload();
            }
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Each Bind adds a new entry, so binding the same section and key twice here gives two
            // entries; BepInEx hands back the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            _entries.Add(entry);
            if (_orphans.Remove((section, key), out string stored))
            {
                entry.SetSerializedValue(stored);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int split = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && split > 0)
                {
                    string key = line.Substring(0, split).Trim();
                    string value = line.Substring(split + 1).Trim();
                    ConfigEntryBase entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                    if (entry != null)
                    {
                        entry.SetSerializedValue(value);
                    }
                    else
                    {
                        _orphans[(section, key)] = value;
                    }
                }
            }
        }

        public void Save()
        {
            var text = new System.Text.StringBuilder();
            var lines = _entries.Select(e => (e.Section, e.Key, Value: e.GetSerializedValue(), Entry: e))
                .Concat(_orphans.Select(o => (o.Key.Item1, o.Key.Item2, o.Value, Entry: (ConfigEntryBase)null)));
            foreach (var group in lines.GroupBy(l => l.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{group.Key}]").AppendLine();
                foreach (var line in group)
                {
                    if (line.Entry != null)
                    {
                        text.AppendLine("## " + line.Entry.Description?.Description);
                        text.AppendLine($"# Setting type: {line.Entry.DefaultValue.GetType().Name}");
                        text.AppendLine($"# Default value: {Convert.ToString(line.Entry.DefaultValue, CultureInfo.InvariantCulture)}");
                        if (line.Entry.Description?.AcceptableValues != null)
                        {
                            text.AppendLine($"# Acceptable value range: {line.Entry.Description.AcceptableValues}");
                        }
                    }
                    text.AppendLine($"{line.Item2} = {line.Value}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet)
            {
                Save();
            }
        }
    }
}
