// Stand-in for BepInEx, the plugin loader: loads a plugin into the Unity stand-in, gives it a
// console logger and its config file at BepInEx/config/<GUID>.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here. BepInEx's attribute keeps it as a Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
    }

    public static class Chainloader
    {
        public static T Load<T>() where T : BaseUnityPlugin, new() => new GameObject().AddComponent<T>();
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
    }

    public class ManualLogSource
    {
        readonly string _name;
        public ManualLogSource(string name) => _name = name;

        public void LogInfo(object data) => Console.WriteLine($"[Info   : {_name}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning: {_name}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  : {_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // The file holds [Section] lines and Key = Value lines, each with its description as comment
    // lines above it. It is read once; every bound entry is written back on each Bind and set.
    public class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<string, string> _read = new();
        readonly List<(string Section, string Key, string Description, Func<object> Value)> _entries = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Each Bind here makes a new entry, even for a section and key already bound. BepInEx
        /// returns the existing entry for that key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, defaultValue);
            if (_read.TryGetValue(section + "." + key, out var text))
            {
                try { entry.Held = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
                catch (OverflowException) { }
            }
            _entries.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (var e in section)
                {
                    // Only the description is written above each key. BepInEx also writes the
                    // setting's type and default value as comment lines.
                    foreach (var line in e.Description.Split('\n')) text.Append("# ").Append(line).Append('\n');
                    text.Append(e.Key).Append(" = ").Append(Convert.ToString(e.Value(), CultureInfo.InvariantCulture)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }

    public class ConfigEntry<T>
    {
        readonly ConfigFile _file;
        internal T Held;

        internal ConfigEntry(ConfigFile file, T value)
        {
            _file = file;
            Held = value;
        }

        public T Value
        {
            get => Held;
            set
            {
                Held = value;
                _file.Save();
            }
        }
    }
}
