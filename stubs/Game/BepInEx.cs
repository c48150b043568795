// Stand-in for the mod loader (BepInEx): the plug-in base class with its logger and config file,
// and the attributes the loader reads. Only the members that the plug-in and the host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>Folders of the game installation; the host sets them.</summary>
    public static class Paths
    {
        /// <summary>
        /// Relative, so it resolves against the current folder; BepInEx sets it to an absolute path
        /// under the game folder.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints each line to the console.</summary>
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + sourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + sourceName + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  :" + sourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        Dictionary<(string, string), string> stored;

        public ConfigFile(string configPath) { ConfigFilePath = configPath; stored = Read(); }

        public string ConfigFilePath { get; }
        /// <summary>When false, neither Bind nor setting a Value writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding a key that is already bound adds a second entry here, so Save writes it
            // twice; BepInEx returns the existing entry instead.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (stored.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Writes the bound entries, section by section, over the whole file.</summary>
        public void Save()
        {
            // Only bound entries are written, each with its description; BepInEx also writes type,
            // default and range comment lines, and keeps unbound values read from the file.
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var entry in section)
                    text.Append("## ").Append(entry.Description.Description).Append('\n')
                        .Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// <summary>Reads the bound entries' values back from the file.</summary>
        public void Reload()
        {
            stored = Read();
            foreach (var entry in entries)
                if (stored.TryGetValue((entry.Section, entry.Key), out var text)) entry.SetSerializedValue(text);
        }

        Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                int split = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && split > 0) values[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
            return values;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; Description = description;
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
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description) { value = Clamp(defaultValue); }

        public T Value
        {
            get => value;
            set { this.value = Clamp(value); if (ConfigFile.SaveOnConfigSet) ConfigFile.Save(); }
        }

        T Clamp(T v) => Description.AcceptableValues is AcceptableValueBase range ? (T)range.Clamp(v) : v;

        public override string GetSerializedValue() =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>A value that doesn't parse as T leaves the entry as it was.</summary>
        public override void SetSerializedValue(string text)
        {
            // Only a FormatException is swallowed, silently, so an out-of-range number such as
            // 99999999999 for an int throws here; BepInEx catches any parse failure and logs a
            // warning.
            try { value = Clamp((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
            catch (FormatException) { }
        }
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>
    /// No check that the minimum is below the maximum here; BepInEx throws an ArgumentException in
    /// that case.
    /// </summary>
    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }
}
