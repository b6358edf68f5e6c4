// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Logging, BepInEx.Configuration): the
// plug-in base class with its logger, settings file and info, the loader's folders, and the settings
// file format ([Section], "## description", "Key = Value"). Not BepInEx's code.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version argument is dropped here, unlike BepInEx, whose attribute keeps it as
        /// Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    /// <summary>The loader's folders, under BepInEx/ in the current folder.</summary>
    public static class Paths
    {
        public static string PluginPath => Path.GetFullPath("BepInEx/plugins");
        public static string ConfigPath => Path.GetFullPath("BepInEx/config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        // Ready before Awake, from the plug-in's own BepInPlugin attribute.
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string _source;
        public ManualLogSource(string sourceName) { _source = sourceName; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        void Write(string level, object data) => Engine.Print(level + ":" + _source, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() => string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        { Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc; }

        protected object ClampValue(object v) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v;
        internal string Serialize() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        internal void Deserialize(string text)
        {
            // A text that fails to convert leaves the default in place without any message, and
            // only FormatException is caught; BepInEx logs a warning for any value it cannot
            // parse.
            try { BoxedValue = Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal ConfigEntry(ConfigDefinition def, T defaultValue, ConfigDescription desc) : base(def, typeof(T), defaultValue, desc) { Value = defaultValue; }
        /// <summary>
        /// Setting Value here only clamps and stores it. BepInEx also raises SettingChanged and,
        /// with SaveOnConfigSet on by default, rewrites the file, which this stub does only when
        /// Bind adds an entry.
        /// </summary>
        public T Value { get => _value; set => _value = (T)ClampValue(value); }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> _stored = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(def, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_stored.TryGetValue(def, out string text)) entry.Deserialize(text);
            _entries[def] = entry;
            Save();
            return entry;
        }

        void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _stored[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var sb = new StringBuilder();
            // Only bound entries are written, so a key read from the file but never bound is lost
            // at the next save; BepInEx keeps such orphaned entries.
            foreach (var group in _entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description.Description)) sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.Serialize()).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
