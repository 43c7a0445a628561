/*
 * Stand-in for BepInEx.Configuration, written from the mod's calls. A ConfigFile reads its .cfg
 * when made; Bind hands back an entry holding the file's value (clamped to its accepted range) or
 * the default, and the file is written with every entry, sections and keys in name order. Setting
 * a Value clamps it and, while SaveOnConfigSet is on, writes the file. KeyboardShortcut is stored
 * as "Key + Modifier".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string _path;
        // Values read from the file by section and key; bound entries take theirs from here.
        readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (_entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_read.TryGetValue((section, key), out string text))
            {
                // A value that does not parse leaves the default, which the next Save writes back.
                try { entry.SetQuiet((T)ConfigEntryBase.Parse(text, typeof(T))); }
                catch (Exception) { }
            }
            _entries[(section, key)] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in _entries.Values.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var e in section.OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    sb.Append("## ").Append(e.Description.Description).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Write(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null)
                        sb.Append("# Acceptable values: ").Append(e.Description.AcceptableValues.Describe()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(ConfigEntryBase.Write(e.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description;
        }

        internal static string Write(object value) => value is bool b ? (b ? "true" : "false")
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            SetQuiet(defaultValue);
        }

        public override object BoxedValue => _value;

        public T Value
        {
            get => _value;
            set
            {
                SetQuiet(value);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        internal void SetQuiet(T value)
        {
            _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description; AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string Describe() => "From " + ConfigEntryBase.Write(MinValue) + " to " + ConfigEntryBase.Write(MaxValue);
    }
}
