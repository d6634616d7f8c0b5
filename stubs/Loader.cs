// Stand-in for the BepInEx plug-in loader (plugin base class and attributes, logging, .cfg configuration) and
// R2API.Utils' compatibility attribute.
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
    public sealed class BepInPluginAttribute : Attribute
    {
        public BepInPluginAttribute(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependencyAttribute : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1 }
        public BepInDependencyAttribute(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    // Stand-in only: the host sets ConfigPath before it creates a plug-in.
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>
    /// This stub reads the BepInPlugin attribute only the first time Logger or Config is used, so a
    /// class missing it fails then, unlike BepInEx, whose BaseUnityPlugin constructor throws at
    /// once.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        ManualLogSource logger;
        ConfigFile config;
        BepInPluginAttribute Metadata => (BepInPluginAttribute)GetType().GetCustomAttributes(typeof(BepInPluginAttribute), false).FirstOrDefault()
            ?? throw new InvalidOperationException("Plugin " + GetType().FullName + " has no BepInPlugin attribute");
        protected ManualLogSource Logger => logger ??= new ManualLogSource(Metadata.Name);
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), false, Metadata);
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// This stub's Chainloader is empty, unlike BepInEx, whose Chainloader exposes the loaded
    /// plug-ins and their metadata.
    /// </summary>
    public static class Chainloader { }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Error = 2, Warning = 4, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        // Stand-in only: every line logged by any source (level, source name, text).
        public static event Action<LogLevel, string, string> onLog;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// Every line goes straight to the console and the stub's onLog event, unlike BepInEx,
        /// where a source's lines go to the registered log listeners.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "null";
            Console.WriteLine("[" + level + ":" + SourceName + "] " + text);
            onLog?.Invoke(level, SourceName, text);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// This stub does not check the section or key for characters that would break the file
        /// layout, such as '=', '[', ']' or line breaks, unlike BepInEx, which throws on them.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>
    /// This stub's description carries only text, with no acceptable-value range or tags, unlike
    /// BepInEx's ConfigDescription.
    /// </summary>
    public sealed class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description ?? ""; }
        public string Description { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        { ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) { value = defaultValue; }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            // This stub stores the new value as given, unlike BepInEx, which first clamps it to
            // the description's acceptable values.
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // A .cfg file in BepInEx's TOML-like layout: "[Section]", "## description" comments and "Key = value" lines.
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPluginAttribute owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPluginAttribute ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (orphans.TryGetValue(definition, out string stored))
            {
                try { entry.SetSerializedValue(stored); } catch (Exception) { }
                orphans.Remove(definition);
            }
            entries[definition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out ConfigEntryBase entry)) { try { entry.SetSerializedValue(value); } catch (Exception) { } }
                else orphans[definition] = value;
            }
        }

        public void Save()
        {
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            StringBuilder text = new StringBuilder();
            if (owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                text.AppendLine("## Plugin GUID: " + owner.GUID);
                text.AppendLine();
            }
            var all = entries.Select(e => (e.Key, Value: e.Value.GetSerializedValue(), Entry: e.Value))
                .Concat(orphans.Select(o => (o.Key, Value: o.Value, Entry: (ConfigEntryBase)null)));
            foreach (var group in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + group.Key + "]");
                text.AppendLine();
                foreach (var item in group)
                {
                    if (item.Entry != null)
                    {
                        if (item.Entry.Description.Description.Length > 0)
                            text.AppendLine("## " + item.Entry.Description.Description.Replace("\n", "\n## "));
                        text.AppendLine("# Setting type: " + item.Entry.SettingType.Name);
                        text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(item.Entry.DefaultValue, item.Entry.SettingType));
                    }
                    text.AppendLine(item.Key.Key + " = " + item.Value);
                    text.AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// This stub accepts only string, bool, float, double, int, KeyboardShortcut and enums,
        /// unlike BepInEx, whose converter also handles types such as long and Unity's Color and
        /// vectors, so Bind throws here for settings that BepInEx allows.
        /// </summary>
        public static bool CanConvert(Type type) => type == typeof(string) || type == typeof(bool) || type == typeof(float) || type == typeof(double)
            || type == typeof(int) || type == typeof(KeyboardShortcut) || type.IsEnum;

        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (type == typeof(double)) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (type == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (type.IsEnum) return value.ToString();
            throw new InvalidOperationException("Cannot convert from type " + type);
        }

        public static object ConvertToValue(string value, Type type)
        {
            if (type == typeof(string)) return Unescape(value);
            if (type == typeof(bool)) return bool.Parse(value);
            if (type == typeof(float)) return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(double)) return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (type.IsEnum) return Enum.Parse(type, value, true);
            throw new InvalidOperationException("Cannot convert to type " + type);
        }

        static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        static string Unescape(string text)
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\\' || i + 1 == text.Length) { result.Append(text[i]); continue; }
                char next = text[++i];
                result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
            }
            return result.ToString();
        }
    }

    public struct KeyboardShortcut
    {
        static readonly KeyCode[] modifierKeys = { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift, KeyCode.RightShift,
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftCommand, KeyCode.RightCommand };
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            allKeys = mainKey == KeyCode.None ? new KeyCode[0]
                : new[] { mainKey }.Concat((modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct()).ToArray();
        }

        public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => (allKeys ?? new KeyCode[0]).Skip(1);

        bool ModifiersHeld()
        {
            KeyCode[] keys = allKeys;
            return keys.Skip(1).All(Input.GetKey) && modifierKeys.Where(k => !keys.Contains(k)).All(k => !Input.GetKey(k));
        }
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", allKeys.Select(k => k.ToString()));
        /// <summary>
        /// An unknown key name throws here, unlike BepInEx, which logs the error and returns Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = (text ?? "").Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", allKeys.Select(k => k.ToString()));
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.DifferentModVersionsAreOk)
        { CompatibilityLevel = compatibility; VersionStrictness = versionStrictness; }
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
    }
}
