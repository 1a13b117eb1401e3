// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plug-in base class,
// its logger and its config file, which is read from and written to a .cfg file (section, key = value).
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
    public static class Paths
    {
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // This stub names the log source and the config file after the plug-in type's
            // namespace, or after its name when it has none. BepInEx itself takes both from the
            // class's BepInPlugin attribute: the file from its GUID and the log source from its
            // name.
            string name = GetType().Namespace ?? GetType().Name;
            Logger = new ManualLogSource(name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, name + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogWarning(object data) { Console.Error.WriteLine("[Warning: " + SourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        // the file's form: the key, then its modifiers, joined by " + "
        public override string ToString() { return string.Join(" + ", new[] { MainKey }.Concat(Modifiers)); }

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description, Default;
        public ConfigFile File;
        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        public T Value
        {
            get => m_value;
            set
            {
                m_value = value;
                File.Save();
            }
        }

        public override string GetSerializedValue()
        {
            return m_value is bool b ? (b ? "true" : "false") : Convert.ToString(m_value, CultureInfo.InvariantCulture);
        }

        public override void SetSerializedValue(string value)
        {
            Type type = typeof(T);
            Value = (T)(type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(value)
                : type.IsEnum ? Enum.Parse(type, value, true)
                : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
        }

        public void Load(T value) { m_value = value; }
    }

    public class ConfigFile
    {
        public readonly string ConfigFilePath;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> m_read = new Dictionary<string, string>();   // section + "\n" + key: the value in the file

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) m_read[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, File = this };
            entry.Load(defaultValue);
            entry.Default = entry.GetSerializedValue();
            m_entries.Add(entry);
            if (m_read.TryGetValue(section + "\n" + key, out string value))
            {
                try { entry.SetSerializedValue(value); }
                catch (Exception e) when (e is FormatException || e is ArgumentException) { entry.Load(defaultValue); }
            }
            Save();
            return entry;
        }

        // an entry by its key, in any section
        public ConfigEntryBase Find(string key) { return m_entries.FirstOrDefault(e => e.Key == key); }

        public void Save()
        {
            List<string> lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("");
                    lines.Add("## " + entry.Description);
                    lines.Add("# Default value: " + entry.Default);
                    lines.Add(entry.Key + " = " + entry.GetSerializedValue());
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            System.IO.File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
