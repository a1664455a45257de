// Stand-in for BepInEx, the loader of the mod: plugin attributes, the plugin base class with
// its logger, and config files kept in BepInEx/config/<plugin GUID>.cfg under the folder the
// process starts in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>
    /// Plugin attributes, a plugin base class that makes its logger and config file from its
    /// BepInPlugin attribute, and a config file that binds typed entries and writes them back as
    /// sections.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console as BepInEx's console log does.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads the file's values when made; each Bind takes the stored value (kept in its range) or
    /// the default, and writes the file back with every bound entry.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var pair = line.Split('=', 2);
                    _stored[section + "." + pair[0].Trim()] = pair[1].Trim();
                }
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry and writes both to the file;
        /// BepInEx returns the entry bound first.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (_stored.TryGetValue(section + "." + key, out var text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            var lines = new List<string>();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{section.Key}]");
                foreach (var e in section)
                {
                    lines.Add("");
                    lines.Add("## " + e.Description.Description);
                    lines.Add("# Default value: " + Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture));
                    lines.Add($"{e.Key} = {Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }

    public class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public object BoxedValue { get; private set; }

        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            BoxedValue = DefaultValue = defaultValue;
            Description = description;
        }

        internal void SetSerializedValue(string text)
        {
            // Text that does not parse throws out of Bind, and ChangeType cannot give an enum;
            // BepInEx logs such a value, ignores it and keeps the default.
            var value = Convert.ChangeType(text, DefaultValue.GetType(), CultureInfo.InvariantCulture);
            BoxedValue = Description.AcceptableValues?.Clamp(value) ?? value;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description) { }

        /// <summary>
        /// There is no setter here, so the mod cannot change a value at run time; BepInEx's Value
        /// can be set.
        /// </summary>
        public T Value => (T)BoxedValue;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v;
        }
    }
}

namespace HarmonyLib
{
    /// <summary>The Harmony that BepInEx ships can undo its own patches; Lib.Harmony gets that here.</summary>
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
