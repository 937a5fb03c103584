// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plug-in attributes,
// BaseUnityPlugin, a config file written to and read from disk, and a log on standard output.
// Also the one member of HarmonyX that Lib.Harmony lacks: Harmony.UnpatchSelf().
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        /// <summary>
        /// The argument is dropped, unlike BepInEx, whose attribute keeps the GUID for its loader
        /// to check against the plug-ins it has loaded.
        /// </summary>
        public BepInIncompatibility(string IncompatibilityGUID) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped, unlike BepInEx, which keeps them so that its loader can
        /// order plug-ins and refuse one whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        /// <summary>
        /// The config path is relative to the working directory, unlike BepInEx, which puts the
        /// file under its own config folder. A class without BepInPlugin fails here with a null
        /// reference.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), info);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Lines go straight to standard output, unlike BepInEx, which passes each event to its
        /// registered log listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// The bounds are not checked here, unlike BepInEx, which throws when minValue is not below
        /// maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Default;
        internal ConfigDescription Description;
        internal Type SettingType;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file) { this.file = file; }
        public T Value
        {
            get => value;
            // Each set writes the whole file and raises no event, unlike BepInEx, which raises
            // SettingChanged and saves only while SaveOnConfigSet is on.
            set
            {
                this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                file.Save();
            }
        }
        internal void Load(T loaded) => value = Description.AcceptableValues == null ? loaded : (T)Description.AcceptableValues.Clamp(loaded);
        internal override string Text => ConfigFile.Write(value);
    }

    /// <summary>Sections of "Key = value" lines, each with its description, type, default and range.</summary>
    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (!File.Exists(ConfigFilePath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var split = line.IndexOf('=');
                    stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }
        internal static string Write(object value) => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>
        /// Binding the same section and key again adds a second entry, unlike BepInEx, which hands
        /// back the existing entry, or throws if its type differs.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Default = Write(defaultValue), Description = configDescription, SettingType = typeof(T) };
            entry.Load(defaultValue);
            if (stored.TryGetValue((section, key), out var text))
            {
                try { entry.Load((T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text)); }
                catch (Exception) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }
        internal void Save()
        {
            var lines = new List<string> { "## Settings file was created by plugin " + owner.Name + " v" + owner.Version, "## Plugin GUID: " + owner.GUID };
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("");
                lines.Add("[" + group.Key + "]");
                foreach (var entry in group)
                {
                    lines.Add("");
                    lines.Add("## " + entry.Description.Description);
                    lines.Add("# Setting type: " + entry.SettingType.Name);
                    lines.Add("# Default value: " + entry.Default);
                    if (entry.Description.AcceptableValues != null) lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
                    lines.Add(entry.Key + " = " + entry.Text);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>HarmonyX's UnpatchSelf: removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
