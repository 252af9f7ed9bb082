// Stand-in for the BepInEx plug-in loader, which can't be had here: the plug-in base class, its
// settings file and its log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub; the real attribute keeps it as its Version
        /// property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new Configuration.ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new Logging.ManualLogSource(info.Name);
        }

        public Configuration.ConfigFile Config { get; }

        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<string> _lines = new List<string>();

        public ConfigFile(string path)
        {
            _path = path;

            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    _lines.Add(line.Trim());
                }
            }
        }

        // A value the user wrote under [section] as key = value wins over the default. Entries the
        // file lacks are written to it with their description, so the user can edit them.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string header = "[" + section + "]";
            string currentSection = null;

            foreach (string line in _lines)
            {
                if (line.StartsWith("["))
                {
                    currentSection = line;
                }
                else if (currentSection == header && line.Split('=')[0].Trim() == key)
                {
                    string text = line.Substring(line.IndexOf('=') + 1).Trim();
                    // A new entry is made on each call here, even for a key already bound; BepInEx
                    // returns the entry it already holds.
                    return new ConfigEntry<T>((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                }
            }

            int at = _lines.IndexOf(header);

            if (at < 0)
            {
                _lines.Add(header);
                at = _lines.Count - 1;
            }

            do
            {
                at++;
            }
            while (at < _lines.Count && !_lines[at].StartsWith("["));

            string value = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            _lines.InsertRange(at, new[] { "# " + description, key + " = " + value, "" });
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, _lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public class ConfigEntry<T>
    {
        public ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Setting Value here raises no change event and does not save the file, unlike BepInEx.
        /// </summary>
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine($"[Info :{_sourceName}] {data}");
        }

        public void LogDebug(object data)
        {
            Console.WriteLine($"[Debug :{_sourceName}] {data}");
        }
    }
}

namespace HarmonyLib
{
    // The loader ships its own Harmony build with UnpatchSelf, which the served Lib.Harmony lacks.
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
