/*
 * Stand-in for BepInEx: BaseUnityPlugin, the plug-in attributes, the configuration file
 * (Bind, TryGetEntry, Save to "<ConfigPath>/<GUID>.cfg", AcceptableValueRange clamping), the
 * chainloader's table of loaded plug-ins, and logging to the console. Only the members the mod
 * uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public static class Paths
    {
        /// <summary>
        /// Fixed here to BepInEx/config under the working folder and settable by a host; in BepInEx
        /// the path is derived from the BepInEx root folder the loader found.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance) { Metadata = metadata; Instance = instance; }
    }

    /// <summary>
    /// Reads its BepInPlugin attribute, opens its .cfg file and enters itself in the chainloader's
    /// table, as the chainloader does for each plug-in it loads.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Plugin has no BepInPlugin attribute.");
            Info = new PluginInfo(meta, this);
            // Passes true, so this stub writes an empty .cfg file at once when none exists;
            // BepInEx passes false, and the file first appears when a setting is bound.
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Logger = new Logging.ManualLogSource(meta.Name);
            Bootstrap.Chainloader.PluginInfos[meta.GUID] = Info;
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
    public class ManualLogSource
    {
        public string SourceName { get; }
        /// <summary>Every line this source logged, so a host can read it back.</summary>
        public static readonly List<string> Lines = new List<string>();
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Writes straight to the console and the Lines list; in BepInEx a source raises a log
        /// event that the registered listeners, such as the console and the log file, write out.
        /// </summary>
        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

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
        /// No check that MinValue is not above MaxValue, unlike BepInEx, whose constructor throws
        /// in that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file;
            Definition = def;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = desc;
        }

        public string GetSerializedValue()
        {
            string s = Convert.ToString(BoxedValue, System.Globalization.CultureInfo.InvariantCulture);
            return SettingType == typeof(bool) ? s.ToLowerInvariant() : s;
        }

        public void SetSerializedValue(string text)
        {
            // Only FormatException is swallowed here, so text that converts with another exception
            // (an overflowing number, or any enum setting, which Convert.ChangeType cannot build)
            // throws out of Reload or Bind; BepInEx catches any failure and logs a warning.
            try { BoxedValue = Convert.ChangeType(text, SettingType, System.Globalization.CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc)
        {
            _value = Clamp(defaultValue);
        }

        private T Clamp(T value) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        public T Value
        {
            get => _value;
            set
            {
                T v = Clamp(value);
                if (Equals(_value, v)) return;
                // No SettingChanged event is raised on the entry or the file, unlike BepInEx,
                // which raises both when a value changes.
                _value = v;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[def] = entry;
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (_orphans.TryGetValue(def, out string text))
            {
                entry.SetSerializedValue(text);
                _orphans.Remove(def);
            }
            SaveOnConfigSet = save;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(configDefinition, out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    ConfigDefinition def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else _orphans[def] = value;
                }
            }
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var group in _entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) sb.Append("## ").Append(e.Description.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Convert.ToString(e.DefaultValue, System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
                    if (e.Description?.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            foreach (var orphan in _orphans)
                sb.Append('[').Append(orphan.Key.Section).Append("]\n").Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append("\n\n");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
