// Stand-in for the mod loader: plugin attributes and base class, settings files, logging and
// plugin loading.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are dropped here. BepInEx uses declared dependencies to order loading and
        /// to skip a plugin whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public static class Paths
    {
        /// <summary>
        /// Settable and placed under the working directory in this stub; in BepInEx it is the
        /// config folder inside the BepInEx root.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName) => _name = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string path)
        {
            _path = Path.GetFullPath(path);
            var section = "";
            foreach (var raw in File.Exists(_path) ? File.ReadAllLines(_path) : new string[0])
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && eq > 0) _read[section + "]" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key again adds a second entry here, and Save then writes
        /// the key twice; BepInEx hands back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = description, Default = defaultValue };
            _entries.Add(entry);
            entry.BoxedValue = (_read.TryGetValue(section + "]" + key, out var text) ? entry.Parse(text) : null) ?? defaultValue;
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so values read for keys never bound are lost at the
        /// first save, which the first Bind already triggers. BepInEx keeps such orphaned entries
        /// and writes them back.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.AppendLine("[" + group.Key + "]");
                foreach (var e in group)
                {
                    sb.AppendLine();
                    if (!string.IsNullOrEmpty(e.Description?.Description)) sb.AppendLine("## " + e.Description.Description);
                    sb.AppendLine("# Default value: " + Convert.ToString(e.Default, CultureInfo.InvariantCulture));
                    sb.AppendLine(e.Key + " = " + e.GetSerializedValue());
                }
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        internal object Default;

        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        // A value that doesn't parse leaves the setting as it was.
        public void SetSerializedValue(string value) => BoxedValue = Parse(value) ?? BoxedValue;

        internal object Parse(string text)
        {
            try { return Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture); }
            catch (Exception) { return null; }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T DefaultValue => (T)Default;
        public override Type SettingType => typeof(T);

        public T Value
        {
            get => _value;
            set { _value = (T)(Description?.AcceptableValues?.Clamp(value) ?? value); File.Save(); }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) =>
            (Description, AcceptableValues) = (description, acceptableValues);
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue) => (_min, _max) = (minValue, maxValue);

        public override object Clamp(object value) => _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
    }
}

namespace BepInEx.Bootstrap
{
    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        // Stand-in only: loads the plugin types in order, each on a GameObject of its own.
        public static void Load(params Type[] pluginTypes)
        {
            foreach (var type in pluginTypes)
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                var go = new UnityEngine.GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                info.Instance = (BaseUnityPlugin)go.AddComponent(type);
            }
        }
    }
}
