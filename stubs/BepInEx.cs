// Stand-in for the BepInEx mod loader: the plugin attribute and base class, the plugin's config
// file (kept as "<GUID>.cfg" in plain "[Section]" / "Key = Value" text) and its log, which prints
// one line per message to the console.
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata) => Metadata = metadata;

        public BepInPlugin Metadata { get; }
    }

    public static class Paths
    {
        /// <summary>The loader's config folder, beside the program that runs it.</summary>
        public static string ConfigPath { get; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The loader sets these up before the plugin's Awake runs.
        protected BaseUnityPlugin()
        {
            // With no BepInPlugin attribute, metadata is null and this throws
            // NullReferenceException; BepInEx throws InvalidOperationException naming the missing
            // attribute.
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo(metadata);
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);

        /// <summary>
        /// Writes straight to the console; BepInEx hands each message to its log listeners, which
        /// also write it to the log file on disk.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values read from the file that no setting is bound to yet; kept when the file is written.
        readonly Dictionary<(string Section, string Key), string> _unbound = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Unlike BepInEx, section and key aren't checked for characters such as '=', '[' or line
        /// breaks, which there throw ArgumentException.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase bound))
                return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries[(section, key)] = entry;
            if (_unbound.TryGetValue((section, key), out string text))
            {
                entry.SetSerializedValue(text);
                _unbound.Remove((section, key));
            }
            Save();
            return entry;
        }

        /// <summary>Reads the file again; bound settings take the values found in it.</summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    (string, string) definition = (section, line.Substring(0, split).Trim());
                    string value = line.Substring(split + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                        entry.SetSerializedValue(value);
                    else
                        _unbound[definition] = value;
                }
            }
        }

        /// <summary>
        /// BepInEx starts the file with lines naming the plugin, its version and GUID, and lists
        /// the names an enum setting accepts; this stub writes neither.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (string section in _entries.Keys.Concat(_unbound.Keys).Select(key => key.Section).Distinct().OrderBy(s => s))
            {
                lines.Add($"[{section}]");
                lines.Add("");
                foreach (ConfigEntryBase entry in _entries.Values.Where(entry => entry.Section == section))
                {
                    lines.AddRange(entry.Description.Description.Split('\n').Select(text => "## " + text));
                    lines.Add($"# Setting type: {entry.SettingType.Name}");
                    lines.Add($"# Default value: {ConfigEntryBase.Serialize(entry.DefaultValue)}");
                    if (entry.Description.AcceptableValues != null)
                        lines.Add($"# {entry.Description.AcceptableValues.ToDescriptionString()}");
                    lines.Add($"{entry.Key} = {entry.GetSerializedValue()}");
                    lines.Add("");
                }
                foreach (KeyValuePair<(string Section, string Key), string> value in _unbound.Where(pair => pair.Key.Section == section))
                {
                    lines.Add($"{value.Key.Key} = {value.Value}");
                    lines.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue,
            ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        internal string Section { get; }
        internal string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        /// <summary>
        /// Only format, argument and overflow errors are swallowed, silently; BepInEx catches any
        /// exception here and logs a warning that the value was ignored.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = Deserialize(value, SettingType);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                // A value that can't be read keeps the current one.
            }
        }

        internal static string Serialize(object value) => value switch
        {
            bool flag => flag ? "true" : "false",
            IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        static object Deserialize(string text, Type type) =>
            type == typeof(string) ? text
            : type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
            : type.IsEnum ? Enum.Parse(type, text, true)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description) => _value = Clamp(defaultValue);

        public T Value
        {
            get => _value;
            // Setting a new value saves the file, as BepInEx does by default, but raises no
            // SettingChanged event, which this stub doesn't have.
            set
            {
                T clamped = Clamp(value);
                if (Equals(clamped, _value))
                    return;
                _value = clamped;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public struct KeyboardShortcut
    {
        readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        /// <summary>True on the frame the main key goes down while the modifiers are held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        /// <summary>True while the main key and the modifiers are held.</summary>
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() =>
            MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Append(MainKey));

        /// <summary>
        /// A key name that doesn't parse throws, so SetSerializedValue keeps the old shortcut;
        /// BepInEx's Deserialize logs an error and returns an empty shortcut instead.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(key => (KeyCode)Enum.Parse(typeof(KeyCode), key.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys.Last(), keys.Take(keys.Length - 1).ToArray());
        }
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check that the minimum lies below the maximum; BepInEx's constructor throws
        /// ArgumentException when it doesn't.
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

        public override string ToDescriptionString() =>
            $"Acceptable value range: From {Serialize(MinValue)} to {Serialize(MaxValue)}";

        static string Serialize(T value) => ConfigEntryBase.Serialize(value);
    }
}
