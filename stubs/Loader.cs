// Stand-in for the plugin loader (BepInEx for IL2CPP games) and the two loader calls that
// Lib.Harmony lacks: plugin attribute, base plugin, config file and log source.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>The loader's folders; the host points ConfigPath at a folder of its own.</summary>
    public static class Paths
    {
        /// <summary>
        /// Settable here and based on the working folder; in BepInEx the path is read-only and lies
        /// under BepInEx's own root folder.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>What the loader hands each plugin: a log named after it and its own config file.</summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
        public virtual bool Unload() => false;
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints each line with its level and source, and keeps it for the host to read.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public List<string> Lines { get; } = new();

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            var line = $"[{level,-7}:{SourceName}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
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
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;
        /// <summary>
        /// No check here that minValue lies below maxValue; BepInEx throws an ArgumentException
        /// when it does not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }
        public override object Clamp(object value) =>
            _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            File = file; Section = section; Key = key; Description = description;
        }
        public ConfigFile File { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract string Serialized { get; }
        /// <summary>Takes a value from the file; a text that does not parse leaves the value as it is.</summary>
        public abstract void Parse(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description) => _value = defaultValue;

        public T Value
        {
            get => _value;
            set
            {
                // Setting the value it already holds still saves here; BepInEx returns early on an
                // equal value and otherwise raises SettingChanged, an event this stub lacks.
                _value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (File.SaveOnConfigSet) File.Save();
            }
        }

        public override string Serialized => Convert.ToString(_value, CultureInfo.InvariantCulture);

        public override void Parse(string text)
        {
            object parsed;
            try
            {
                parsed = typeof(T).IsEnum
                    ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { return; }
            Value = (T)parsed;
        }
    }

    /// <summary>
    /// An .ini-like file of sections, "## description" comments and "Key = value" lines. Bind
    /// takes the value already in the file, or writes the default.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private Dictionary<(string, string), string> _read = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (System.IO.File.Exists(configPath)) _read = ReadFile();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // A second Bind of the same section and key adds another entry here, which Save then
            // writes twice; BepInEx returns the entry already bound, or throws on a type mismatch.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            _entries.Add(entry);
            var save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (_read.TryGetValue((section, key), out var text)) entry.Parse(text);
            SaveOnConfigSet = save;
            // This runs even when SaveOnConfigSet is off, whereas BepInEx saves on Bind only when
            // it is on.
            Save();
            return entry;
        }

        /// <summary>Re-reads the file into the bound entries.</summary>
        public void Reload()
        {
            _read = ReadFile();
            foreach (var entry in _entries)
                if (_read.TryGetValue((entry.Section, entry.Key), out var text)) entry.Parse(text);
        }

        /// <summary>
        /// Writes only section heads, descriptions and values, and drops keys that were read but
        /// never bound; BepInEx also writes type and default value comments and keeps unbound keys
        /// as orphaned entries.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{section.Key}]");
                foreach (var e in section)
                {
                    w.WriteLine();
                    w.WriteLine("## " + e.Description?.Description);
                    w.WriteLine($"{e.Key} = {e.Serialized}");
                }
                w.WriteLine();
            }
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            var section = "";
            foreach (var raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq && eq > 0)
                    values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            return values;
        }
    }
}

namespace HarmonyLib
{
    /// <summary>The loader's two Harmony calls, handed on to Lib.Harmony.</summary>
    public static class LoaderHarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
