// Stand-in for BepInEx: plugin attributes, the chainloader's plugin table, config files kept as
// "[Section]" / "Key = value" text, and a log that writes to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = Version.Parse(version); }
    }
    /// <summary>
    /// Only the GUID is kept, and the minimum version argument is dropped, whereas BepInEx stores
    /// it as MinimumVersion.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute { public string DependencyGUID { get; } public BepInDependency(string guid, string minimumVersion) { DependencyGUID = guid; } }
    /// <summary>
    /// The process name is ignored here, so nothing limits where a plugin loads, while BepInEx
    /// keeps it and skips plugins whose process does not match.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute { public BepInProcess(string processName) { } }

    public sealed class PluginInfo { public BepInPlugin Metadata { get; set; } public BaseUnityPlugin Instance { get; set; } public string Location { get; set; } }

    public static class Paths
    {
        /// <summary>The BepInEx config folder; the host sets it before loading plugins.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            // A class with no BepInPlugin attribute falls back to its type name for the log source
            // and the config file name, where BepInEx throws instead.
            Logger = new Logging.ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        /// <summary>Every line logged, for the host to read.</summary>
        public static event Action<LogLevel, string, string> Logged;
        public ManualLogSource(string name) { SourceName = name; }
        public void Log(LogLevel level, object data) { if (Logged != null) Logged(level, SourceName, data?.ToString()); else Console.WriteLine($"[{level,-7}:{SourceName}] {data}"); }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        /// <summary>
        /// There is no check that min lies below max, while BepInEx throws ArgumentException for
        /// such a range.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value) { var v = (T)value; return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v; }
    }
    public sealed class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; } public string Key { get; internal set; } public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }
    }
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File; T value;
        public T DefaultValue { get; internal set; }
        public T Value
        {
            get => value;
            // A change saves the file, but no SettingChanged event is raised, unlike BepInEx
            // entries.
            set { var v = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value; if (Equals(this.value, v)) return; this.value = v; File?.Save(); }
        }
        internal void Load(T v) => value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override Type SettingType => typeof(T);
    }

    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>
        /// saveOnInit is ignored, so a missing file is only written at the first Bind, while
        /// BepInEx writes it at once when asked to.
        /// </summary>
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path; string section = "";
            if (File.Exists(path))
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim(); if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('='); if (eq > 0) stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key); if (existing != null) return existing;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            entry.Load(stored.TryGetValue(section + "\n" + key, out var text) && TryParse(text, out T parsed) ? parsed : defaultValue);
            entries.Add(entry); entry.File = this; Save(); return entry;
        }
        static bool TryParse<T>(string text, out T value)
        {
            value = default;
            try
            {
                object v = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : typeof(T) == typeof(bool) ? bool.Parse(text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                value = (T)v; return true;
            }
            catch { return false; }
        }
        public void Save()
        {
            if (!SaveOnConfigSet) return;
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]"); lines.Add("");
                foreach (var e in group) { if (!string.IsNullOrEmpty(e.Description?.Description)) lines.Add("## " + e.Description.Description); lines.Add(e.Key + " = " + Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)); lines.Add(""); }
            }
            foreach (var kv in stored) { var parts = kv.Key.Split('\n'); if (!entries.Any(e => e.Section == parts[0] && e.Key == parts[1])) { lines.Add("[" + parts[0] + "]"); lines.Add(parts[1] + " = " + kv.Value); lines.Add(""); } }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
