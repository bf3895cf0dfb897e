// Stand-in for BepInEx 5: the plugin base class and attribute, Paths, config files (.cfg), log sources
// and the chainloader that starts the plugin (host side: Chainloader.Start / AddForeign).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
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
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    /// <summary>
    /// Only Metadata exists in this stub; in BepInEx, PluginInfo also carries the plugin's
    /// Instance, its Location and its dependency lists.
    /// </summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public static class Paths
    {
        /// <dataFolder>/config once the chainloader has started.
        public static string ConfigPath { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no [BepInPlugin]");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath ?? "config", meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static bool _started;
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// Host side: start the plugin(s) in this assembly, once per process; later calls return at once.
        public static void Start(Assembly pluginAssembly, string dataFolder)
        {
            if (_started) return;
            _started = true;
            dataFolder = Path.GetFullPath(dataFolder);
            Paths.ConfigPath = Path.Combine(dataFolder, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            ManualLogSource.LogPath = Path.Combine(dataFolder, "LogOutput.log");
            File.WriteAllText(ManualLogSource.LogPath, "");   // a fresh log each start, as BepInEx does

            var types = pluginAssembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            if (types.Count == 0) { Log.LogWarning("No [BepInPlugin] type in " + pluginAssembly.GetName().Name); return; }
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (var t in types)
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
                Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                try { manager.AddComponent(t); }
                catch (Exception e) { Log.LogError("Error loading [" + meta.Name + "]: " + (e.InnerException ?? e)); }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        /// Host side: another installed plugin (a PluginInfos entry only).
        public static void AddForeign(string guid, string name, string version)
        {
            PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        /// Host side: every line logged by any source, as written ("[Info   :Name] text").
        public static event Action<string> Logged;
        internal static string LogPath;
        static readonly object _lock = new object();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// This stub has only these four levels; BepInEx's ManualLogSource also has LogFatal,
        /// LogDebug and a Log(LogLevel, object) overload.
        /// </summary>
        public void LogError(object data) => Write("Error  ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogMessage(object data) => Write("Message", data);
        public void LogInfo(object data) => Write("Info   ", data);

        void Write(string level, object data)
        {
            string line = "[" + level + ":" + SourceName.PadLeft(10) + "] " + data;
            lock (_lock)
            {
                Console.Out.WriteLine(line);
                if (LogPath != null) File.AppendAllText(LogPath, line + "\n");
            }
            Logged?.Invoke(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be higher than minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue;
            Description = desc ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// Sets the value from its .cfg text; text that does not convert is ignored with a warning.
        public void SetSerializedValue(string value)
        {
            object v;
            try { v = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored (" + e.Message + "): " + value); return; }
            BoxedValue = v;
        }

        /// Applies the acceptable values: a range clamps, a list refuses (false) what it does not hold.
        protected bool Check(ref object value)
        {
            var av = Description.AcceptableValues;
            if (av == null || av.IsValid(value)) return true;
            var t = av.GetType();
            // This stub refuses a value that is not in an AcceptableValueList and keeps the old
            // value, unlike BepInEx, which clamps it to the list's first value.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(AcceptableValueList<>)) return false;
            value = av.Clamp(value);
            return true;
        }

        internal void WriteTo(StringBuilder sb)
        {
            if (Description.Description.Length > 0)
                foreach (var l in Description.Description.Split('\n')) sb.Append("## ").Append(l.TrimEnd('\r')).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null) sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            sb.Append(Definition.Key).Append(" = ").Append(GetSerializedValue()).Append('\n');
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc)
        {
            _value = defaultValue;
        }

        /// Setting clamps to a range, ignores a value outside a list, and writes the file on a change.
        public T Value
        {
            get => _value;
            set
            {
                object boxed = value;
                if (!Check(ref boxed)) return;
                T v = (T)boxed;
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = value is T t ? t : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _byDef = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose setting is not bound (yet): kept and written back.
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin _owner;
        bool _loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys => _entries.Select(e => e.Definition).ToList();
        public ConfigEntryBase this[ConfigDefinition key] => _byDef[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// A value already in the file wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Unlike BepInEx, this stub does not reject a setting type its converter cannot
            // handle. It also does not check section and key for characters the .cfg format cannot
            // hold, such as '=' or square brackets.
            var def = new ConfigDefinition(section, key);
            if (_byDef.TryGetValue(def, out var old))
                return old as ConfigEntry<T> ?? throw new ArgumentException("The setting " + def + " is already bound with type " + old.SettingType.Name);
            var e = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries.Add(e); _byDef[def] = e;
            _loading = true;
            try { if (_orphans.TryGetValue(def, out var text)) { e.SetSerializedValue(text); _orphans.Remove(def); } }
            finally { _loading = false; }
            if (SaveOnConfigSet) Save();
            return e;
        }

        /// Reads the file again: bound settings take its values, the rest are kept for later binds.
        public void Reload()
        {
            _orphans.Clear();
            string section = "";
            _loading = true;
            try
            {
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_byDef.TryGetValue(def, out var e)) e.SetSerializedValue(value);
                    else _orphans[def] = value;
                }
            }
            finally { _loading = false; }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version)
                  .Append("\n## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            var sections = _entries.Select(e => e.Definition.Section).Concat(_orphans.Keys.Select(d => d.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var s in sections)
            {
                sb.Append('[').Append(s).Append("]\n\n");
                foreach (var e in _entries.Where(e => e.Definition.Section == s)) { e.WriteTo(sb); sb.Append('\n'); }
                foreach (var o in _orphans.Where(o => o.Key.Section == s)) sb.Append(o.Key.Key).Append(" = ").Append(o.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged()
        {
            // Saving on a change is all this stub does; BepInEx also raises SettingChanged on the
            // entry and on the ConfigFile, and this stub has no such events.
            if (!_loading && SaveOnConfigSet) Save();
        }
    }

    /// Value <-> .cfg text: bool, numbers (invariant culture), string (escaped), enums by name.
    internal static class TomlTypeConverter
    {
        internal static string ConvertToString(object v, Type t)
        {
            if (v == null) return "";
            if (t == typeof(bool)) return (bool)v ? "true" : "false";
            if (t == typeof(string)) return ((string)v).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            if (t.IsEnum) return v.ToString();
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Unity types that BepInEx converts, such as Color or Vector3, have no case here and reach
        /// Convert.ChangeType, which throws for them, so SetSerializedValue ignores their value in
        /// the file.
        /// </summary>
        internal static object ConvertToValue(string s, Type t)
        {
            if (t == typeof(string))
            {
                var sb = new StringBuilder();
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (c == '\\' && i + 1 < s.Length)
                    {
                        char n = s[++i];
                        sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
                    }
                    else sb.Append(c);
                }
                return sb.ToString();
            }
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }
}
