/*
 * Stand-in for BepInEx's configuration: a ConfigFile holds entries bound by section and key and
 * keeps them in a text file of "[Section]" headers, "## description" comments and "Key = value"
 * lines. Bind takes a value already in the file, every set saves the file, and Reload reads it
 * again. Values are strings, bools, ints, floats (invariant culture) or enum names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    /// <summary>The part of an entry that does not depend on its type.</summary>
    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        internal ConfigFile File;

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description)
        {
            File = file;
            Definition = definition;
            Description = description;
        }

        internal abstract string GetText();
        internal abstract void SetText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T value, string description)
            : base(file, definition, description)
        {
            _value = value;
        }

        /// <summary>Setting a new value saves the file, as BepInEx does by default.</summary>
        public T Value
        {
            get { return _value; }
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                if (File.SaveOnConfigSet) File.Save();
            }
        }

        internal override string GetText()
        {
            return Convert.ToString(_value, CultureInfo.InvariantCulture);
        }

        /// <summary>Text that does not parse as T leaves the value as it was.</summary>
        internal override void SetText(string text)
        {
            try
            {
                _value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text.Trim(), true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>"Section|Key" -> text read from the file, for entries not bound yet.</summary>
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Read();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = _entries.OfType<ConfigEntry<T>>()
                .FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            string text;
            if (_fileValues.TryGetValue(section + "|" + key, out text)) entry.SetText(text);
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again; bound entries take the values written there.</summary>
        public void Reload()
        {
            Read();
            foreach (var e in _entries)
            {
                string text;
                if (_fileValues.TryGetValue(e.Definition.Section + "|" + e.Definition.Key, out text)) e.SetText(text);
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var e in section)
                {
                    if (!string.IsNullOrEmpty(e.Description)) sb.Append("## ").Append(e.Description).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetText()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private void Read()
        {
            _fileValues.Clear();
            if (!System.IO.File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _fileValues[section + "|" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }
    }
}
