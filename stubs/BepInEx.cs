// Stand-in for BepInEx 5 (BepInEx, BepInEx.Configuration, BepInEx.Logging): a plug-in base class
// with its Logger and Config, a config file read from and saved to a real .cfg text file, and log
// sources that hand each line to the registered listeners.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = new Version(Version);
        }
    }

    /// <summary>
    /// Here the root defaults to a BepInEx folder under the system temp path, and any caller may
    /// set it. In BepInEx the root is the BepInEx folder in the game directory, and plug-ins can't
    /// set it.
    /// </summary>
    public static class Paths
    {
        /// <summary>The host chooses the folder before the plug-in loads.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = BepInEx.Logging.Logger.CreateLogSource(info?.Name ?? GetType().Name);
            // Passes saveOnInit true, so a missing .cfg is written at once. BepInEx passes false
            // here.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().Name) + ".cfg"), true);
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\u0001" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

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
        /// No check of the bounds here. BepInEx's constructor throws when minValue is not below
        /// maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped in this stub, while BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc ?? new ConfigDescription("");
        }

        internal string Serialized() => Text.Write(BoxedValue, SettingType);
        internal void SetSerialized(string raw)
        {
            try { BoxedValue = Text.Read(raw, SettingType); } catch (Exception) { /* a value that doesn't parse keeps the default */ }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc)
        {
            value = Clamp(defaultValue);
        }

        private T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;

        public T Value
        {
            get => value;
            set
            {
                var v = Clamp(value);
                if (Equals(v, this.value)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    internal static class Text
    {
        public static string Write(object v, Type t)
        {
            if (v == null) return "";
            if (t == typeof(bool)) return (bool)v ? "true" : "false";
            if (v is IFormattable f && !t.IsEnum) return f.ToString(null, CultureInfo.InvariantCulture);
            return v.ToString();
        }

        public static object Read(string raw, Type t)
        {
            raw = raw.Trim();
            if (t == typeof(string)) return raw;
            if (t == typeof(bool)) return bool.Parse(raw);
            if (t.IsEnum) return Enum.Parse(t, raw, true);
            return Convert.ChangeType(raw, t, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A config file in BepInEx's text form: "[Section]" lines, "## description" comments and
    /// "Key = value" lines. Values in the file win over the defaults given to Bind.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public IEnumerable<ConfigDefinition> Keys => entries.Keys;
        public int Count => entries.Count;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public void Reload()
        {
            orphans.Clear();
            string section = "";
            foreach (var line in File.ReadAllLines(ConfigFilePath))
            {
                var l = line.Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                if (l.StartsWith("[") && l.EndsWith("]")) { section = l.Substring(1, l.Length - 2).Trim(); continue; }
                int eq = l.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, l.Substring(0, eq).Trim());
                var raw = l.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out var e)) e.SetSerialized(raw); else orphans[def] = raw;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            entries[def] = entry;
            bool saving = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (orphans.TryGetValue(def, out var raw)) { entry.SetSerialized(raw); orphans.Remove(def); }
            SaveOnConfigSet = saving;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(new ConfigDefinition(section, key), out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var all = entries.Keys.Select(d => (d, entry: entries[d], raw: (string)null))
                .Concat(orphans.Select(o => (d: o.Key, entry: (ConfigEntryBase)null, raw: o.Value)));
            foreach (var group in all.GroupBy(x => x.d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var (d, entry, raw) in group)
                {
                    if (entry != null)
                    {
                        foreach (var line in entry.Description.Description.Split('\n')) sb.Append("## ").AppendLine(line);
                        sb.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                        sb.Append("# Default value: ").AppendLine(Text.Write(entry.DefaultValue, entry.SettingType));
                        if (entry.Description.AcceptableValues != null) sb.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    sb.Append(d.Key).Append(" = ").AppendLine(entry != null ? entry.Serialized() : raw).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public sealed class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() { }
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new List<ILogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            source.LogEvent += (sender, e) => { foreach (var l in Listeners.ToList()) l.LogEvent(sender, e); };
            Sources.Add(source);
            return source;
        }
    }

    /// <summary>Prints each line as "[Info   :Rogue Climb] text".</summary>
    public sealed class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e) => Console.WriteLine(e.ToString());
        public void Dispose() { }
    }
}
