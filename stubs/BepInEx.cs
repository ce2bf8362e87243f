// Stand-in for the BepInEx mod loader, which can't be had here: the plug-in attribute, the
// plug-in base class, its logger and its config file, with only the members that are called.
using System;
using System.Collections.Generic;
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
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here, whereas BepInEx parses it into the attribute's
        /// Version.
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
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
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
            Console.WriteLine($"[Info   :{_sourceName}] {data}");
        }

        public void LogError(object data)
        {
            Console.WriteLine($"[Error  :{_sourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Value is a plain property here; in BepInEx, setting it applies the entry's
        /// acceptable-value rules and raises SettingChanged.
        /// </summary>
        public T Value { get; set; }
    }

    // [section] headers, then "key = value" lines, each under a "## " description.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, string Text)> _entries =
            new List<(string, string, string, string)>();

        public ConfigFile(string path)
        {
            _path = path;
            string section = "";
            foreach (string line in (File.Exists(path) ? File.ReadAllLines(path) : new string[0]).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _fileValues[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry here, whereas BepInEx
            // hands back the entry that is already bound.
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_fileValues.TryGetValue(section + "\n" + key, out string text))
            {
                entry.Value = typeof(T) == typeof(KeyboardShortcut)
                    ? (T)(object)KeyboardShortcut.Parse(text)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }

            _entries.Add((section, key, description, Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));

            var file = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                file.Append($"[{group.Key}]\n");
                foreach (var e in group)
                {
                    file.Append($"\n## {e.Description}\n{e.Key} = {e.Text}\n");
                }

                file.Append('\n');
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, file.ToString());
            return entry;
        }
    }

    // A main key with modifiers, written "G + LeftShift".
    public struct KeyboardShortcut
    {
        private readonly KeyCode _mainKey;
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _mainKey = mainKey;
            _modifiers = modifiers;
        }

        internal static KeyboardShortcut Parse(string text)
        {
            var keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public bool IsDown()
        {
            // Only the listed modifiers are checked here; BepInEx's KeyboardShortcut also returns
            // false while some other modifier key is held.
            return Input.GetKeyDown(_mainKey) && _modifiers.All(Input.GetKey);
        }

        public bool IsPressed()
        {
            return Input.GetKey(_mainKey) && _modifiers.All(Input.GetKey);
        }

        public override string ToString()
        {
            return string.Join(" + ", new[] { _mainKey }.Concat(_modifiers));
        }
    }
}
