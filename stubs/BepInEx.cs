// Stand-in for the BepInEx mod loader's plug-in API: only the members the plug-in calls. There is no
// chainloader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;

        /// <summary>
        /// The Version argument is dropped here, while BepInEx keeps it on the attribute.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public class BepInProcess : Attribute
    {
        public BepInProcess(string processName)
        {
        }
    }

    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        public BepInDependency(string dependencyGUID, DependencyFlags flags)
        {
        }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_sourceName;

        public ManualLogSource(string sourceName)
        {
            m_sourceName = sourceName;
        }

        /// <summary>
        /// Writes straight to the console, not through BepInEx's log listeners.
        /// </summary>
        public void LogInfo(object data)
        {
            Console.WriteLine($"[Info   :{m_sourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    // A plug-in's settings file of "[Section]", "## description" and "Key = value" lines.
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_fileValues = new Dictionary<string, string>();
        private readonly List<(string section, string text)> m_entries = new List<(string, string)>();

        public ConfigFile(string path)
        {
            m_path = path;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string text = line.Trim();
                string[] pair = text.Split('=', 2);
                if (text.StartsWith("["))
                {
                    section = text.Trim('[', ']');
                }
                else if (pair.Length == 2 && !text.StartsWith("#"))
                {
                    m_fileValues[section + "." + pair[0].Trim()] = pair[1].Trim();
                }
            }
        }

        // Takes the value from the file when it holds the key, else writes the entry there.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
            bool inFile = m_fileValues.TryGetValue(section + "." + key, out string text);
            if (inFile)
            {
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            m_entries.Add((section, $"## {description}\n{key} = {Convert.ToString(entry.Value, CultureInfo.InvariantCulture)}\n"));
            if (!inFile)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(m_path));
                File.WriteAllLines(m_path, m_entries.GroupBy(e => e.section).SelectMany(g => g.Select(e => e.text).Prepend($"[{g.Key}]\n")));
            }
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here writes nothing, while BepInEx saves the file on each set by default.
        /// </summary>
        public T Value { get; set; }
    }
}
