/*
 * Stand-in for the BepInEx plug-in loader: the plug-in base class and attribute, the config folder,
 * a log source that writes to the console, a config file that writes and reads its .cfg, and a
 * loader that creates each plug-in of a dll the way the real loader does before Awake.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new Version(Version);
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = PluginLoader.Loading;
            Logger = new ManualLogSource(Info.Metadata.Name);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    /// <summary>Loads a plug-in dll and creates each of its plug-ins on one manager object.</summary>
    public static class PluginLoader
    {
        internal static PluginInfo Loading;

        public static List<PluginInfo> Load(string dll)
        {
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(dll));
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var loaded = new List<PluginInfo>();
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                Loading = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>(), Location = assembly.Location };
                if (Loading.Metadata == null) continue;
                Loading.Instance = (BaseUnityPlugin)manager.AddComponent(type);
                loaded.Add(Loading);
            }
            Loading = null;
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Each entry is written straight to the console here. The real ManualLogSource hands it to
        /// the registered log listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(string section, string key, T defaultValue, string description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
            Value = defaultValue;
        }

        public string Section { get; }
        public string Key { get; }
        public T DefaultValue { get; }
        public string Description { get; }
        /// <summary>
        /// Setting Value here neither saves the file nor raises SettingChanged. In BepInEx, the
        /// entry's setter does both.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>A .cfg file: sections in brackets, each key with its description and default as comments.</summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly List<(string Section, string Key, Func<string> Text, string Comment)> entries = new List<(string, string, Func<string>, string)>();
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();

        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            if (File.Exists(path))
            {
                string section = "";
                foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
                {
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                    else if (!line.StartsWith('#') && line.Contains('='))
                        read[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding a section and key twice here adds a second entry to the file. The real
            // ConfigFile returns the entry it already holds.
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            var convert = TypeDescriptor.GetConverter(typeof(T));
            if (read.Remove((section, key), out string text))
            {
                try { entry.Value = (T)convert.ConvertFromInvariantString(text); }
                catch (Exception) { }
            }
            Func<T, string> show = v => convert.ConvertToInvariantString(v);
            entries.Add((section, key, () => show(entry.Value),
                $"## {description}\n# Setting type: {typeof(T).Name}\n# Default value: {show(defaultValue)}"));
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            var all = entries.Select(e => (e.Section, e.Key, Text: e.Text(), e.Comment))
                .Concat(read.Select(r => (Section: r.Key.Item1, Key: r.Key.Item2, Text: r.Value, Comment: "")));
            foreach (var section in all.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append($"[{section.Key}]\n\n");
                foreach (var e in section) text.Append((e.Comment.Length > 0 ? e.Comment + "\n" : "") + $"{e.Key} = {e.Text}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }
}
