// Stand-in for the plugin loader's (BepInEx 5) settings file: reads the values a player wrote,
// and writes every bound setting back with its description.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<Setting> _settings = new List<Setting>();

        public ConfigFile(string path)
        {
            _path = path;
            if (File.Exists(path)) Read();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string text;
            T value = _fileValues.TryGetValue(section + "\n" + key, out text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            // Binding the same section and key again adds a second entry here, so the saved file
            // repeats the key; BepInEx hands back the entry already bound.
            _settings.Add(new Setting { Section = section, Key = key, Description = description, Value = Convert.ToString(value, CultureInfo.InvariantCulture) });
            Save();
            return new ConfigEntry<T>(value);
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) section = line.Substring(1, line.Length - 2);
                else if (equals > 0 && !line.StartsWith("#", StringComparison.Ordinal))
                    _fileValues[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        private void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, Setting> section in _settings.GroupBy(s => s.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]");
                foreach (Setting setting in section)
                    text.AppendLine().Append("## ").AppendLine(setting.Description).Append(setting.Key).Append(" = ").AppendLine(setting.Value);
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }

        private sealed class Setting
        {
            public string Section;
            public string Key;
            public string Description;
            public string Value;
        }
    }

    public sealed class ConfigEntry<T>
    {
        public ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Value is read-only here; in BepInEx it has a setter that changes the setting.
        /// </summary>
        public T Value { get; }
    }
}
