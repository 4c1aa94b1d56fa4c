// Stand-in for BepInEx: BaseUnityPlugin, the BepInPlugin attribute, Paths.ConfigPath, ConfigFile
// with Bind and ConfigEntry, ManualLogSource, and Chainloader.LoadPlugins, which adds each plug-in
// class of an assembly to a manager object as the loader does at game start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        /// <summary>Folder of the plug-ins' .cfg files.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    namespace Bootstrap
    {
        public static class Chainloader
        {
            /// <summary>Adds every BepInPlugin class of the assembly to one manager object.</summary>
            public static GameObject LoadPlugins(Assembly assembly)
            {
                var manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
                foreach (Type type in assembly.GetTypes()
                             .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    manager.AddComponent(type);
                }
                return manager;
            }
        }
    }

    namespace Logging
    {
        public class ManualLogSource
        {
            public string SourceName { get; }
            public ManualLogSource(string sourceName) { SourceName = sourceName; }
            public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
            public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
        }
    }

    namespace Configuration
    {
        public class ConfigEntry<T>
        {
            /// <summary>
            /// Setting Value in this stub only changes the value in memory. In BepInEx the setter
            /// raises SettingChanged and, with SaveOnConfigSet on by default, writes the file.
            /// </summary>
            public T Value { get; set; }
            internal ConfigEntry(T value) { Value = value; }
        }

        /// <summary>
        /// Reads "Key = Value" lines under "[Section]" headers from the .cfg file, and writes the file
        /// again with the defaults of entries that it did not hold.
        /// </summary>
        public class ConfigFile
        {
            private readonly string _path;
            private readonly Dictionary<string, Dictionary<string, string>> _values = new Dictionary<string, Dictionary<string, string>>();
            private readonly Dictionary<string, string> _descriptions = new Dictionary<string, string>();

            public ConfigFile(string path)
            {
                _path = path;
                if (!File.Exists(path)) return;
                string section = "";
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (line.Contains("="))
                    {
                        int eq = line.IndexOf('=');
                        Section(section)[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }

            private Dictionary<string, string> Section(string name) =>
                _values.TryGetValue(name, out var s) ? s : _values[name] = new Dictionary<string, string>();

            /// <summary>
            /// BepInEx returns the existing entry when the same section and key are bound again,
            /// and a stored value that fails to parse is logged as a warning while the default is
            /// kept. This stub builds a new entry on every call, and a bad value throws.
            /// </summary>
            public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            {
                var values = Section(section);
                _descriptions[section + "." + key] = description;
                if (values.TryGetValue(key, out string text)) return new ConfigEntry<T>((T)Parse(typeof(T), text));
                values[key] = Format(defaultValue);
                Save();
                return new ConfigEntry<T>(defaultValue);
            }

            /// <summary>
            /// Only a "## description" line goes before each key. BepInEx also writes a header and
            /// lines for the setting's type and default value.
            /// </summary>
            private void Save()
            {
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var lines = new List<string>();
                foreach (var section in _values.Where(s => s.Value.Count > 0))
                {
                    lines.Add($"[{section.Key}]");
                    foreach (var kv in section.Value)
                    {
                        if (_descriptions.TryGetValue(section.Key + "." + kv.Key, out string d)) lines.Add("## " + d);
                        lines.Add($"{kv.Key} = {kv.Value}");
                    }
                    lines.Add("");
                }
                File.WriteAllLines(_path, lines);
            }

            private static string Format(object value)
            {
                switch (value)
                {
                    case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                    case bool b: return b ? "true" : "false";
                    case Vector3 v:
                        return string.Format(CultureInfo.InvariantCulture, "{{\"x\":{0},\"y\":{1},\"z\":{2}}}", v.x, v.y, v.z);
                    default: return Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }

            private static object Parse(Type type, string text)
            {
                if (type.IsEnum) return Enum.Parse(type, text, true);
                if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
                if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
                if (type == typeof(bool)) return bool.Parse(text);
                if (type == typeof(Vector3))
                {
                    var v = new Vector3();
                    foreach (Match m in Regex.Matches(text, "\"?([xyz])\"?\\s*:\\s*([-+0-9.eE]+)"))
                        v["xyz".IndexOf(m.Groups[1].Value, StringComparison.Ordinal)] = float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    return v;
                }
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
        }
    }
}
