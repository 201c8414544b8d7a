// Stand-in for BepInEx's config files (BepInEx.Configuration), which can't be had here. The file layout is BepInEx's:
// [Section] headers, "## description" comments, "Key = value" lines (bools as true/false). Values are read back from the
// file when bound; every Bind and every change of a value saves the file while SaveOnConfigSet is on, as BepInEx does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace BepInEx.Configuration
{
    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Accepts any text for section and key, while BepInEx's constructor throws
        /// ArgumentException on characters such as '=', newlines or brackets, and on leading or
        /// trailing whitespace.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    public partial class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description is kept here, while BepInEx throws ArgumentNullException;
            // BepInEx's constructor also takes a tags array, absent here.
            Description = description;
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract partial class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract partial class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);
        public void SetSerializedValue(string value)
        {
            // A value that fails to parse is dropped silently here, whereas BepInEx also logs a
            // warning naming the setting and the value.
            try { BoxedValue = ConfigFile.Deserialize(value, SettingType); }
            catch (Exception) { }   // an unreadable value keeps the default, as BepInEx does
        }

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            typedValue = ClampValue(defaultValue);
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public partial class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // values read from the file that no Bind has claimed yet; kept and written back so none is lost
        private readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();
        private readonly object ioLock = new object();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binds any T, while BepInEx first throws ArgumentException when its TOML type converter
        /// has no converter for T.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            lock (ioLock)
            {
                if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                entries[definition] = entry;
                if (orphaned.TryGetValue(definition, out string stored))
                {
                    orphaned.Remove(definition);
                    entry.SetSerializedValue(stored);
                }
            }
            if (SaveOnConfigSet) Save();
            return entries[definition] as ConfigEntry<T>;
        }

        public void Reload()
        {
            lock (ioLock)
            {
                orphaned.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                    else orphaned[definition] = value;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            lock (ioLock)
            {
                var sb = new StringBuilder();
                var all = entries.Values.Select(e => (e.Definition, Entry: e, Value: e.GetSerializedValue()))
                    .Concat(orphaned.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, o.Value)));
                foreach (var group in all.GroupBy(x => x.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(group.Key).Append("]\n\n");
                    foreach (var (definition, entry, value) in group)
                    {
                        if (entry != null)
                        {
                            if (!string.IsNullOrEmpty(entry.Description.Description))
                                sb.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                            sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                            sb.Append("# Default value: ").Append(Serialize(entry.DefaultValue)).Append('\n');
                            // For an enum setting without acceptable values, BepInEx also writes
                            // an "# Acceptable values:" line listing the names; this stub writes
                            // none.
                            if (entry.Description.AcceptableValues != null)
                                sb.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        }
                        sb.Append(definition.Key).Append(" = ").Append(value).Append("\n\n");
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (SaveOnConfigSet) Save();
        }

        /// <summary>
        /// Strings are written unescaped and unknown types fall back to ToString, while BepInEx
        /// escapes strings and throws for a type its converter does not support.
        /// </summary>
        internal static string Serialize(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        internal static object Deserialize(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
