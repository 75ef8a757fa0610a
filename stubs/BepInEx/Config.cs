// Stand-in for the mod loader's settings: entries bound by section and key, kept in a plain .cfg text file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key)) throw new ArgumentException("A setting needs a section and a key.");
            if (section.IndexOfAny(new[] { '[', ']', '\n', '\r' }) >= 0 || key.IndexOfAny(new[] { '=', '\n', '\r' }) >= 0) throw new ArgumentException("The section or key holds a character the file cannot keep: " + section + "/" + key);
            // BepInEx throws when a section or key starts or ends with white space, but this stub
            // trims it instead; it also forbids fewer characters than BepInEx, so a tab, a
            // backslash or a quote passes here.
            Section = section.Trim(); Key = key.Trim();
        }
        public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        // The value as it may be kept; for a list a value outside it comes back as `fallback` (refused).
        public abstract object Clamp(object value, object fallback);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("The top of a range is below its bottom.");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value, object fallback)
        {
            if (value is not T v) return fallback;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }
        public override bool IsValid(object value) => value is T v && v.CompareTo(MinValue) >= 0 && v.CompareTo(MaxValue) <= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigText.Write(MinValue) + " to " + ConfigText.Write(MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("A list of acceptable values needs at least one value.");
            AcceptableValues = acceptableValues;
        }
        /// <summary>
        /// BepInEx's list clamp turns a refused value into the list's first value, but this stub
        /// returns the fallback instead: the entry keeps its current value, and a default outside
        /// the list stays as it is.
        /// </summary>
        public override object Clamp(object value, object fallback) => IsValid(value) ? value : fallback;
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => ConfigText.Write(a)));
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

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            Description = description ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !Description.AcceptableValues.ValueType.IsAssignableFrom(settingType))
                throw new ArgumentException("The acceptable values of " + definition + " are not of its type " + settingType.Name);
            DefaultValue = ClampValue(defaultValue, defaultValue);
        }

        public string GetSerializedValue() => ConfigText.Write(BoxedValue);
        // Throws when the text is not a value of the setting's type (a profile counts that as skipped).
        public void SetSerializedValue(string value) => BoxedValue = ConfigText.Read(value, SettingType);

        // Clamped by the acceptable values; a value they refuse gives `current`.
        protected object ClampValue(object value, object current) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value, current) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Replace("\r", "").Split('\n')) writer.WriteLine("## " + line);
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + ConfigText.Write(DefaultValue));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum && Enum.GetNames(SettingType).Length <= 24) writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public event EventHandler SettingChanged;
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)DefaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                T now = (T)ClampValue(value, _value);
                if (Equals(_value, now)) return;
                _value = now;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    // Values to and from the text of the file, in the invariant culture.
    public static class ConfigText
    {
        /// <summary>
        /// BepInEx's converter also handles Unity vectors, quaternions and colours, so binding one
        /// of those works there but throws here.
        /// </summary>
        public static bool CanHold(Type type) => type == typeof(string) || type.IsEnum || type.IsPrimitive || type == typeof(decimal);

        public static string Write(object value)
        {
            switch (value)
            {
                case null: return "";
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
                case bool b: return b ? "true" : "false";
                case Enum e: return e.ToString();
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static object Read(string text, Type type)
        {
            text ??= "";
            if (type == typeof(string))
            {
                var sb = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == '\\' && i + 1 < text.Length)
                    {
                        char n = text[++i];
                        sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                    }
                    else sb.Append(c);
                }
                return sb.ToString();
            }
            text = text.Trim();
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly object _lock = new object();

        public string ConfigFilePath { get; }
        public BepInPlugin OwnerMetadata { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        // Lines of the file that no Bind has claimed; written back on Save.
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (string.IsNullOrEmpty(configPath)) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys { get { lock (_lock) return _entries.Keys.ToList(); } }
        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_lock) return _entries[key]; } }
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) { lock (_lock) return _entries.ContainsKey(key); }

        // Takes the entry out; it is not written again.
        public bool Remove(ConfigDefinition key) { lock (_lock) return _entries.Remove(key); }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> copy;
            lock (_lock) copy = _entries.ToList();
            return copy.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigText.CanHold(typeof(T))) throw new ArgumentException("Settings of type " + typeof(T).Name + " cannot be written to the file.");
            lock (_lock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase had))
                {
                    if (had is ConfigEntry<T> same) return same;
                    throw new InvalidOperationException(configDefinition + " is already bound as " + had.SettingType.Name);
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string stored))
                {
                    // A stored value that cannot be read keeps the default.
                    try { entry.SetSerializedValue(stored); } catch (Exception) { }
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        // Reads the file again: bound entries take the stored values, the rest is kept as orphaned.
        public void Reload()
        {
            // BepInEx raises a ConfigReloaded event when a reload ends, but this stub has no such
            // event, so only the SettingChanged of each entry whose value changed reports a
            // reload.
            Dictionary<ConfigDefinition, string> read = Parse(ConfigFilePath);
            bool saving = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                lock (_lock) OrphanedEntries.Clear();
                foreach (var kv in read)
                {
                    ConfigEntryBase entry;
                    lock (_lock) _entries.TryGetValue(kv.Key, out entry);
                    if (entry == null) { lock (_lock) OrphanedEntries[kv.Key] = kv.Value; continue; }
                    // BepInEx's SetSerializedValue catches a value it cannot read and logs a
                    // warning, but this stub's throws, so this catch and the one in Bind keep the
                    // old value with no log line at all.
                    try { entry.SetSerializedValue(kv.Value); } catch (Exception) { }
                }
            }
            finally { SaveOnConfigSet = saving; }
        }

        private static Dictionary<ConfigDefinition, string> Parse(string path)
        {
            var found = new Dictionary<ConfigDefinition, string>();
            if (!File.Exists(path)) return found;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split <= 0 || section.Length == 0) continue;
                string key = line.Substring(0, split).Trim();
                if (key.Length == 0) continue;
                try { found[new ConfigDefinition(section, key)] = line.Substring(split + 1).Trim(); } catch (ArgumentException) { }
            }
            return found;
        }

        public void Save()
        {
            lock (_lock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var text = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\n" };
                if (OwnerMetadata != null)
                {
                    text.WriteLine("## Settings file was created by plugin " + OwnerMetadata.Name + " v" + OwnerMetadata.Version);
                    text.WriteLine("## Plugin GUID: " + OwnerMetadata.GUID);
                    text.WriteLine();
                }
                var all = _entries.Select(e => (e.Key, Entry: e.Value, Text: (string)null))
                    .Concat(OrphanedEntries.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
                foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.WriteLine("[" + section.Key + "]");
                    foreach (var item in section.OrderBy(x => x.Key.Key, StringComparer.Ordinal))
                    {
                        text.WriteLine();
                        item.Entry?.WriteDescription(text);
                        text.WriteLine(item.Key.Key + " = " + (item.Entry != null ? item.Entry.GetSerializedValue() : item.Text));
                    }
                    text.WriteLine();
                }
                string tmp = ConfigFilePath + ".tmp";
                File.WriteAllText(tmp, text.ToString(), new UTF8Encoding(false));
                File.Move(tmp, ConfigFilePath, true);
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet) Save();
        }
    }
}
