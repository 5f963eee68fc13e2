// Stand-in for BepInEx 6 (IL2CPP): the plug-in attribute and base class, the config file and the
// log source, with only the members that the plug-in and the host call.
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPluginAttribute : Attribute
    {
        public BepInPluginAttribute(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            BepInPluginAttribute info = GetType().GetCustomAttribute<BepInPluginAttribute>();
            Log = new ManualLogSource(info.Name);
            // BepInEx/config under the game's folder, which is the working folder here.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>
        /// A new GameObject holding a T, which lives until the game closes.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            return new GameObject().AddComponent<T>();
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Setting this in the stub writes nothing to the file and raises no event, unlike BepInEx,
        /// which saves a changed value to the config file by default.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// Reads "[Section]" and "Key = value" lines, and appends each setting the file lacks with its
    /// default and description, so the user edits the file to change a setting.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private string _lastSection;

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
            {
                return;
            }
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    _lastSection = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _values[_lastSection + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>
        /// The stub makes a new entry on each call, unlike BepInEx, which returns the entry already
        /// bound to that section and key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>();
            string saved;
            if (_values.TryGetValue(section + "." + key, out saved))
            {
                entry.Value = (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture);
                return entry;
            }
            entry.Value = defaultValue;
            string shown = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            string text = _lastSection == section ? "" : "[" + section + "]" + Environment.NewLine + Environment.NewLine;
            text += "## " + description + Environment.NewLine
                + "# Default value: " + shown + Environment.NewLine
                + key + " = " + shown + Environment.NewLine
                + Environment.NewLine;
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.AppendAllText(_path, text);
            _lastSection = section;
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source)
        {
            _source = source;
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level + ": " + _source + "] " + data);
        }
    }
}
