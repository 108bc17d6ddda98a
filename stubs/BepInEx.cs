// Replacement for the BepInEx loader's plug-in and settings API, which no registry serves: only the
// members that the plug-in, example/ and the other stand-ins call, written from those callers. The
// settings file is the loader's plain text: "[Section]" lines, "Key = value" lines, "#" comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Name and Version are dropped here, so only GUID can be read back; the real attribute
        /// keeps both as properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
        }

        public string GUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// The settings file is BepInEx/config/&lt;GUID&gt;.cfg under the working folder.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), false);
        }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return (Section, Key).GetHashCode();
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// The bounds are not checked here, whereas the real BepInEx constructor throws when
        /// minValue is not below maxValue, so a range this stub accepts may fail under the loader.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }

            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Throws FormatException when the text isn't a value of the setting's type.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            // Bad text throws here and reaches the caller, whereas the real BepInEx method catches
            // the failure, logs a warning and leaves the value as it was.
            BoxedValue = Convert.ChangeType(value, BoxedValue.GetType(), CultureInfo.InvariantCulture);
        }

        internal abstract void Load(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, description)
        {
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        /// <summary>
        /// A new value is clamped to the acceptable range, saved, and then raises SettingChanged;
        /// the same value raises nothing.
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }

                _value = value;
                // This saves on every change, whereas the real file saves only while its
                // SaveOnConfigSet is on, which is the default.
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T value)
        {
            return Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        internal override void Load(string value)
        {
            _value = Clamp((T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Keys read from the file that nothing has bound yet.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                string section = string.Empty;
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                    }
                    else if (!line.StartsWith("#") && equals > 0)
                    {
                        _orphans[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                    }
                }
            }

            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ICollection<ConfigDefinition> Keys => _entries.Keys;

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        /// <summary>
        /// A key bound before gives its entry back; else the value comes from the file when the key
        /// is there, or is the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase bound))
            {
                return (ConfigEntry<T>)bound;
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (_orphans.TryGetValue(definition, out string value))
            {
                // Text that doesn't convert throws here, whereas the real Bind loads it through
                // SetSerializedValue, which logs and keeps the default. The real Bind also saves
                // the file after binding, which this one doesn't.
                entry.Load(value);
                _orphans.Remove(definition);
            }

            _entries[definition] = entry;
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            _entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase bound);
            entry = bound as ConfigEntry<T>;
            return entry != null;
        }

        public bool Remove(ConfigDefinition key)
        {
            bool removedEntry = _entries.Remove(key);
            return _orphans.Remove(key) || removedEntry;
        }

        /// <summary>
        /// Writes the bound entries and the keys read from the file that nothing bound or removed,
        /// sections and keys in order.
        /// </summary>
        public void Save()
        {
            var values = _entries.Values
                .Select(entry => (entry.Definition, Value: entry.GetSerializedValue(), entry.Description.Description))
                .Concat(_orphans.Select(orphan => (Definition: orphan.Key, orphan.Value, Description: string.Empty)));
            var lines = new List<string>();
            foreach (var section in values.GroupBy(value => value.Definition.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                lines.Add($"[{section.Key}]");
                lines.Add(string.Empty);
                foreach (var value in section.OrderBy(value => value.Definition.Key, StringComparer.Ordinal))
                {
                    if (!string.IsNullOrEmpty(value.Description))
                    {
                        lines.Add("## " + value.Description);
                    }

                    lines.Add($"{value.Definition.Key} = {value.Value}");
                    lines.Add(string.Empty);
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
