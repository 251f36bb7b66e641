// Stand-in for BepInEx 5's configuration: ConfigFile (a .cfg file of [Section] Key = Value lines, read at start,
// saved on each change), ConfigEntry<T>, ConfigDefinition, ConfigDescription, AcceptableValueRange/List.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Takes any section and key; BepInEx throws an ArgumentException for null, surrounding
        /// whitespace, or characters such as =, newline, tab, [ and ].
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) { return o != null && Section == o.Section && Key == o.Key; }
        public override bool Equals(object o) { return Equals(o as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\u0001" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type t) { ValueType = t; }
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// No order check here; BepInEx throws an ArgumentException unless minValue is below
        /// maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        /// <summary>
        /// An empty list is accepted here; BepInEx throws an ArgumentException when no acceptable
        /// value is given.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T)) { AcceptableValues = acceptableValues; }
        public override object Clamp(object value) { return AcceptableValues.Any(v => v.Equals((T)value)) ? value : AcceptableValues[0]; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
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
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() { return ConfigFile.Serialize(BoxedValue); }
        public void SetSerializedValue(string value)
        {
            // Text that does not parse is dropped silently and the value stays; BepInEx drops it
            // too but logs a warning naming the setting.
            try { BoxedValue = ConfigFile.Deserialize(value, SettingType); } catch { }
        }
        protected object ClampValue(object v) { return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v; }
        protected void OnSettingChanged(object sender) { ConfigFile.OnSettingChanged(sender, this); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc) : base(file, def, typeof(T), defaultValue, desc) { value = (T)ClampValue(defaultValue); }
        public T Value
        {
            get { return value; }
            set
            {
                value = (T)ClampValue(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        /// <summary>
        /// ownerMetadata is ignored; BepInEx uses it to head the saved file with the plugin's name,
        /// version and GUID.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) { return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description)); }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) { return Bind(new ConfigDefinition(section, key), defaultValue, configDescription); }
        /// <summary>
        /// Any T is accepted; BepInEx throws an ArgumentException when T has no TOML type
        /// converter, while this stub falls back to ToString and Convert.ChangeType.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase existing;
            if (entries.TryGetValue(configDefinition, out existing)) return (ConfigEntry<T>)existing;
            var e = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = e;
            string saved;
            if (orphans.TryGetValue(configDefinition, out saved)) { orphans.Remove(configDefinition); e.SetSerializedValue(saved); }
            if (SaveOnConfigSet) Save();
            return e;
        }

        public void Reload()
        {
            orphans.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string v = line.Substring(eq + 1).Trim();
                ConfigEntryBase e;
                if (entries.TryGetValue(def, out e)) e.SetSerializedValue(v); else orphans[def] = v;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var all = entries.Values.Select(e => new { e.Definition, Value = e.GetSerializedValue(), Desc = e.Description.Description })
                .Concat(orphans.Select(o => new { Definition = o.Key, Value = o.Value, Desc = "" }));
            foreach (var group in all.GroupBy(x => x.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var x in group)
                {
                    if (x.Desc.Length > 0) sb.Append("## ").Append(x.Desc.Replace("\n", "\n## ")).Append('\n');
                    // BepInEx also writes the setting type, default value and acceptable values as
                    // # lines before each key; only the description is written here.
                    sb.Append(x.Definition.Key).Append(" = ").Append(x.Value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        internal static string Serialize(object v)
        {
            if (v == null) return "";
            if (v is bool b) return b ? "true" : "false";
            if (v is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return v.ToString().Replace("\\", "\\\\").Replace("\n", "\\n");
        }

        internal static object Deserialize(string s, Type t)
        {
            if (t == typeof(string)) return s.Replace("\\n", "\n").Replace("\\\\", "\\");
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(bool)) return bool.Parse(s);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            ConfigEntryBase e; entries.TryGetValue(configDefinition, out e); entry = e as ConfigEntry<T>; return entry != null;
        }

        // IDictionary over the bound entries.
        public ConfigEntryBase this[ConfigDefinition key] { get { return entries[key]; } set { throw new InvalidOperationException("Use Bind"); } }
        public ConfigEntryBase this[string section, string key] { get { return entries[new ConfigDefinition(section, key)]; } }
        public ICollection<ConfigDefinition> Keys { get { return entries.Keys.ToList(); } }
        public ICollection<ConfigEntryBase> Values { get { return entries.Values.ToList(); } }
        public int Count { get { return entries.Count; } }
        public bool IsReadOnly { get { return false; } }
        public bool ContainsKey(ConfigDefinition key) { return entries.ContainsKey(key); }
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { return entries.TryGetValue(key, out value); }
        public bool Remove(ConfigDefinition key) { return entries.Remove(key); }
        public void Clear() { entries.Clear(); }
        public void Add(ConfigDefinition key, ConfigEntryBase value) { throw new InvalidOperationException("Use Bind"); }
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { throw new InvalidOperationException("Use Bind"); }
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)entries).Contains(item); }
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex) { ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)entries).CopyTo(array, arrayIndex); }
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { return entries.Remove(item.Key); }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { return entries.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
