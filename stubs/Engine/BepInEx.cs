// Stand-in for BepInEx, the plug-in loader: the plug-in base class, its attribute, a logger that
// prints, and a config file kept as plain text in the loader's format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    /// <summary>Where the loader keeps config files; the host sets it.</summary>
    public static class Paths
    {
        /// <summary>
        /// Settable and defaulting to the working directory here; in BepInEx the loader sets it to
        /// its config folder and it has no public setter.
        /// </summary>
        public static string ConfigPath { get; set; } = Directory.GetCurrentDirectory();
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))!;
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        /// <summary>
        /// Written is not part of BepInEx's ManualLogSource; there, log lines go to registered
        /// listeners rather than straight to the console.
        /// </summary>
        public static event Action<string>? Written;
        void Log(string level, object data)
        {
            var line = $"[{level,-7}:{sourceName,10}] {data}";
            Console.WriteLine(line);
            Written?.Invoke(line);
        }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
        public void LogMessage(object data) => Log("Message", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition(string section, string key) : IEquatable<ConfigDefinition>
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
        public bool Equals(ConfigDefinition? other) => other is not null && other.Section == Section && other.Key == Key;
        public override bool Equals(object? obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    public abstract class AcceptableValueBase(Type valueType)
    {
        public Type ValueType { get; } = valueType;
        public abstract bool IsValid(object value);
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase(typeof(T)) where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;
        public override bool IsValid(object value) => value is T v && v.CompareTo(MinValue) >= 0 && v.CompareTo(MaxValue) <= 0;
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description ?? "";
        public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
        public object[] Tags { get; } = tags;
    }

    public abstract class ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription? description)
    {
        public ConfigFile ConfigFile { get; } = file;
        public ConfigDefinition Definition { get; } = definition;
        public Type SettingType { get; } = type;
        public object DefaultValue { get; } = defaultValue;
        public ConfigDescription Description { get; } = description ?? new ConfigDescription("");
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription? description)
            : base(file, definition, typeof(T), defaultValue!, description) => value = defaultValue;

        public event EventHandler? SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value!);
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => value!; set => Value = (T)value; }
    }

    /// <summary>
    /// A config file in the loader's text format: "[Section]" headers, each entry's description and
    /// range as "#" comments, then "Key = value". Values read from the file that nothing has bound
    /// are kept and written back.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        readonly Dictionary<ConfigDefinition, string> orphans = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                var text = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out var entry) && TryRead(text, entry.SettingType, out var value)) entry.BoxedValue = value;
                else orphans[definition] = text;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? description = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            entries[definition] = entry;
            if (orphans.TryGetValue(definition, out var text))
            {
                orphans.Remove(definition);
                if (TryRead(text, typeof(T), out var value)
                    && entry.Description.AcceptableValues?.IsValid(value) != false) entry.BoxedValue = value;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) => entries.Remove(key) | orphans.Remove(key);

        /// <summary>
        /// Unlike BepInEx, no header naming the owning plug-in is written before the first section.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            var sections = entries.Keys.Concat(orphans.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var entry in entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    if (entry.Description.Description.Length > 0) text.Append("## ").AppendLine(entry.Description.Description);
                    text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    text.Append("# Default value: ").AppendLine(Write(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.Append(entry.Definition.Key).Append(" = ").AppendLine(Write(entry.BoxedValue)).AppendLine();
                }
                foreach (var orphan in orphans.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                    text.Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value).AppendLine();
            }
            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Write(object? value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        /// <summary>
        /// Only bool, int, float and string are read here; BepInEx's converters also handle types
        /// such as enums and doubles. Entries of other types never take a value from the file.
        /// </summary>
        static bool TryRead(string text, Type type, out object value)
        {
            value = null!;
            var culture = CultureInfo.InvariantCulture;
            if (type == typeof(bool) && bool.TryParse(text, out var b)) value = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, culture, out var i)) value = i;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, culture, out var f)) value = f;
            else if (type == typeof(string)) value = text;
            return value != null;
        }
    }
}
