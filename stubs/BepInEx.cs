// Stand-in for the BepInEx mod loader: the plug-in base with its logger, and the config file at
// BepInEx/config/<GUID>.cfg that a user edits between runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            // The path is built from the working directory, unlike BepInEx, which keeps config
            // files in the config folder under its own root.
            Config = new ConfigFile(Path.Combine(Path.GetFullPath("BepInEx"), "config", info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) => source = sourceName;
        public void LogInfo(object data) => Console.WriteLine($"[Info   : {source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning: {source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string path;
        readonly List<(string section, string key)> order = new();
        readonly Dictionary<(string, string), string> written = new();
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is int i and > 0)
                {
                    var id = (section, line[..i].Trim());
                    if (!written.ContainsKey(id)) order.Add(id);
                    written[id] = line[(i + 1)..].Trim();
                }
            }
        }

        /// <summary>The entry already bound under that section and key, else one with the file's value or the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var id = (section, key);
            if (entries.TryGetValue(id, out var bound)) return (ConfigEntry<T>)bound;
            var value = defaultValue;
            // Only a FormatException falls back to the default here and other conversion errors
            // propagate, while BepInEx logs a warning and ignores any value it cannot parse.
            if (written.TryGetValue(id, out var text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            if (configDescription?.AcceptableValues is AcceptableValueBase range) value = (T)range.Clamp(value);
            var entry = new ConfigEntry<T> { Value = value, description = configDescription?.Description };
            if (!written.ContainsKey(id)) order.Add(id);
            entries[id] = entry;
            Save();
            return entry;
        }

        /// <summary>
        /// Each entry is written as its description and key = value only, without the setting type
        /// and default value comments that BepInEx adds.
        /// </summary>
        void Save()
        {
            var file = new StringBuilder();
            foreach (var section in order.Select(id => id.section).Distinct())
            {
                file.Append($"[{section}]\n\n");
                foreach (var id in order.Where(id => id.section == section))
                    if (entries.TryGetValue(id, out var entry))
                        file.Append(string.Concat((entry.description ?? "").Split('\n').Select(l => $"## {l}\n")))
                            .Append($"{id.key} = {entry.Text}\n\n");
                    else file.Append($"{id.key} = {written[id]}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, file.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here neither clamps to the range nor saves the file, unlike BepInEx, whose
        /// setter clamps and raises SettingChanged.
        /// </summary>
        public T Value { get; set; }
        internal override string Text => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        internal override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }
}
