// Stand-in for the BepInEx mod loader: plugin base, plugin list and loading step, paths, log and a
// working config file (read, bind, clamp, change events, remove, save).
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
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// Settable here and based on the working directory; in BepInEx it is read-only and set
        /// from the game's root folder.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        /// <summary>The plugin list entry, Config and Logger are there before Awake runs.</summary>
        protected BaseUnityPlugin()
        {
            // A plugin class without BepInPlugin fails here with a NullReferenceException; BepInEx
            // throws an InvalidOperationException that names the class.
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Bootstrap.Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Instance = this };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
            Logger = new ManualLogSource(metadata.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The loader's step: the plugin goes on a GameObject of its own, so its Awake runs.</summary>
        public static BaseUnityPlugin Load(Type pluginType)
            => (BaseUnityPlugin)new GameObject(pluginType.GetCustomAttribute<BepInPlugin>().Name).AddComponent(pluginType);
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        /// <summary>
        /// Writes straight to standard output; BepInEx's log source raises LogEvent instead and
        /// leaves the output to its listeners.
        /// </summary>
        private void Log(string level, object data) => System.Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are taken as given; BepInEx throws for a null name, for one padded with
        /// whitespace, or for one holding characters such as '=' or brackets.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// No check that MinValue is at most MaxValue; BepInEx throws an ArgumentException when it
        /// is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        internal override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        internal override string Describe() => "From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// Tags are dropped and a null description becomes empty; BepInEx keeps the tags and throws
        /// ArgumentNullException on a null description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    /// <summary>
    /// Carries nothing; BepInEx's event arguments give the changed entry as ChangedSetting.
    /// </summary>
    public sealed class SettingChangedEventArgs : EventArgs
    {
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
        /// <summary>
        /// A value that fails to parse throws out of here; BepInEx catches it, logs a warning and
        /// keeps the old value.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = ConfigFile.Read(value, SettingType);
        internal abstract void Load(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => value = Clamp(defaultValue);

        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        /// <summary>A new value is clamped; when it differs, SettingChanged is raised, then the file saved.</summary>
        public T Value
        {
            get => value;
            // Only the file's SettingChanged fires here; BepInEx's ConfigEntry also raises a
            // SettingChanged event of its own.
            set
            {
                T clamped = Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                ConfigFile.Changed();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        /// <summary>A value read from the file: clamped, with no change event.</summary>
        internal override void Load(string text) => value = Clamp((T)ConfigFile.Read(text, SettingType));
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>Reads the file if it is there: [Section] lines, Key = Value lines and # comments.</summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath; owner = ownerMetadata;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                    {
                        int split = line.IndexOf('=');
                        orphans[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                    }
                }
            }
            // Saves even when the file was already there; BepInEx saves on init only when no file
            // exists.
            if (saveOnInit) Save();
        }

        /// <summary>The entry bound under that section and key, for the host's settings editor.</summary>
        public ConfigEntryBase this[string section, string key] => entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase entry) ? entry : null;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The entry already bound, else a new one with the orphan's value (used up), else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphans.TryGetValue(definition, out string text))
            {
                orphans.Remove(definition);
                try { entry.Load(text); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key)
        {
            bool removed = entries.Remove(key);
            if (removed && SaveOnConfigSet) Save();
            return removed;
        }

        internal void Changed()
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs());
            if (SaveOnConfigSet) Save();
        }

        /// <summary>Every entry with its description, type, default and range, and the orphans still held, by section.</summary>
        public void Save()
        {
            var lines = new List<string>();
            if (owner != null) lines.AddRange(new[] { "## Settings file was created by plugin " + owner.Name + " v" + owner.Version, "## Plugin GUID: " + owner.GUID, "" });
            var sections = entries.Keys.Concat(orphans.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (ConfigEntryBase entry in entries.Values.Where(e => e.Definition.Section == section))
                {
                    if (entry.Description.Description.Length > 0)
                        lines.AddRange(entry.Description.Description.Split('\n').Select(l => "## " + l));
                    lines.Add("# Setting type: " + entry.SettingType.Name);
                    lines.Add("# Default value: " + Write(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) lines.Add("# Acceptable value range: " + entry.Description.AcceptableValues.Describe());
                    lines.Add(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    lines.Add("");
                }
                foreach (var orphan in orphans.Where(o => o.Key.Section == section))
                {
                    lines.Add(orphan.Key.Key + " = " + orphan.Value);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal static string Write(object value)
            => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object Read(string text, Type type)
        {
            // Strings are read and written as they stand; BepInEx unescapes and escapes backslash
            // sequences in them.
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
