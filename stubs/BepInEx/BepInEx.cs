/*
 * Stand-in for the BepInEx mod loader so that the add-on runs without it: the plug-in attribute,
 * BaseUnityPlugin with its Config and Logger, a ConfigFile kept in BepInEx/config/GUID.cfg under
 * the working directory, and a log source that writes to the console.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        /// <summary>Reads the `[Section]` headers and `Key = Value` lines already in the file.</summary>
        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0) stored[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>The stored value wins over the default; then the file is written with every bound key.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(this, section, key, description, defaultValue);
            string text;
            if (stored.TryGetValue(section + "\n" + key, out text)) entry.SetSerializedValue(text);
            // Binding the same key again adds another entry, so the file lists that key twice;
            // real BepInEx returns the entry already bound for that key.
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("");
                    // Only the description is written above each key; real BepInEx also writes the
                    // setting type, the default value and any acceptable range as # comment lines.
                    lines.Add("## " + entry.Description.Description);
                    lines.Add(entry.Key + " = " + entry.GetSerializedValue());
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private readonly T defaultValue;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, ConfigDescription description, T defaultValue)
            : base(section, key, description)
        {
            this.file = file;
            this.defaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        /// <summary>A value out of the acceptable range is clamped; a change is saved.</summary>
        public T Value
        {
            get { return value; }
            set
            {
                this.value = Clamp(value);
                // Every assignment saves, even of an unchanged value, and no SettingChanged event
                // is raised; real BepInEx returns early on an unchanged value and raises that
                // event on a change.
                file.Save();
            }
        }

        private T Clamp(T candidate)
        {
            AcceptableValueBase range = Description.AcceptableValues;
            return range == null ? candidate : (T)range.Clamp(candidate);
        }

        public override string GetSerializedValue()
        {
            if (value is float f) return f.ToString(CultureInfo.InvariantCulture);
            if (value is bool b) return b ? "true" : "false";
            return value.ToString();
        }

        /// <summary>Enums by name, float in the invariant culture, bool, string; what does not parse keeps the default.</summary>
        public override void SetSerializedValue(string text)
        {
            try
            {
                object parsed = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                    : typeof(T) == typeof(float) ? float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                value = Clamp((T)parsed);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                value = Clamp(defaultValue);
            }
        }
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
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// A minimum that is not below the maximum is accepted here; real BepInEx throws an
        /// ArgumentException for it.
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
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data)
        {
            Console.WriteLine("[{0,-7}:{1,10}] {2}", level, SourceName, data);
        }
    }
}
