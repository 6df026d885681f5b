// Stand-in for BepInEx.Configuration: a .cfg file that is really written and read, entries, acceptable values, shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// This stub takes any section or key text. BepInEx's ConfigDefinition throws an
    /// ArgumentException for characters such as '=' or a line break.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? Array.Empty<object>(); }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");
        private readonly object _ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _owner;
        private bool _reloading;
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            var definition = new ConfigDefinition(section, key);
            lock (_ioLock)
            {
                if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                if (OrphanedEntries.TryGetValue(definition, out string text))
                {
                    // Here a value that was read from the file and is picked up during Bind raises
                    // no SettingChanged. In BepInEx the same step goes through the public
                    // SetSerializedValue, which does raise ConfigFile.SettingChanged.
                    entry.SetSerializedValue(text, raiseEvents: false);
                    OrphanedEntries.Remove(definition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        // Re-reads the file; entries whose value changed raise SettingChanged. Unknown keys are kept as orphans.
        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string section = string.Empty;
                _reloading = true;
                try
                {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                        string[] split = line.Split(new[] { '=' }, 2);
                        if (split.Length != 2) continue;
                        var definition = new ConfigDefinition(section, split[0].Trim());
                        if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(split[1].Trim());
                        else OrphanedEntries[definition] = split[1].Trim();
                    }
                }
                finally { _reloading = false; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (_ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // This stub always ends lines with '\n'. BepInEx writes through WriteLine, so on
                // Windows its lines end in CRLF.
                var text = new StringBuilder();
                if (_owner != null)
                    text.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
                var all = _entries.Select(e => (e.Key, Entry: e.Value, Value: e.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(o => (o.Key, Entry: (ConfigEntryBase)null, o.Value)));
                foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.Append('[').Append(section.Key).Append("]\n");
                    foreach (var item in section)
                    {
                        text.Append('\n');
                        item.Entry?.WriteDescription(text);
                        text.Append(item.Key.Key).Append(" = ").Append(item.Value).Append('\n');
                    }
                    text.Append('\n');
                }
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            var args = new SettingChangedEventArgs(entry);
            entry.RaiseSettingChanged(sender, args);
            if (SettingChanged != null)
                foreach (EventHandler<SettingChangedEventArgs> handler in SettingChanged.GetInvocationList())
                    try { handler(sender, args); } catch (Exception e) { Log.LogError(e); }
            if (SaveOnConfigSet && !_reloading) Save();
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
        private bool _quiet;

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value) => SetSerializedValue(value, true);
        internal void SetSerializedValue(string value, bool raiseEvents)
        {
            _quiet = !raiseEvents;
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { ConfigFile.Log.LogWarning($"Config value of setting \"{Definition.Section}.{Definition.Key}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
            finally { _quiet = false; }
        }

        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) { if (!_quiet) ConfigFile.OnSettingChanged(sender, this); }
        internal abstract void RaiseSettingChanged(object sender, EventArgs args);

        public void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description)) text.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
            text.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            // For [Flags] enums this stub adds no note. BepInEx writes an extra line saying that
            // several values can be set at once, separated by commas.
            if (Description.AcceptableValues != null) text.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum) text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public event EventHandler SettingChanged;
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription) { _typedValue = ClampValue(defaultValue); }

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal override void RaiseSettingChanged(object sender, EventArgs args) => SettingChanged?.Invoke(sender, args);
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => FormattableString.Invariant($"# Acceptable value range: From {MinValue} to {MaxValue}");
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
    }

    public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            if (mainKey == KeyCode.None && modifiers.Any()) throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
            _allKeys = new[] { mainKey }.Concat(modifiers.Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => k)).ToArray();
        }

        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(x => Enum.Parse<KeyCode>(x)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (SystemException e) { ConfigFile.Log.LogError("Failed to read keybind from settings: " + e.Message); return Empty; }
        }

        public string Serialize() => _allKeys == null ? string.Empty : string.Join(" + ", _allKeys);

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();
        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
    }

    // Converts setting values to and from their text in the .cfg, as BepInEx's TomlTypeConverter does.
    public static class TomlTypeConverter
    {
        /// <summary>
        /// This stub has no converters for Unity's Color, Vector2, Vector3, Vector4 or Quaternion,
        /// which BepInEx registers, so binding a setting of one of those types throws here.
        /// </summary>
        public static bool CanConvert(Type type) => type == typeof(string) || type == typeof(KeyboardShortcut) || type.IsEnum || type.IsPrimitive || type == typeof(decimal);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return value.ToString().ToLowerInvariant();
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (valueType.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        private const string Escapable = "\0\a\b\t\n\v\f\r'\"\\", EscapeLetters = "0abtnvfr'\"\\";

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length + 2);
            foreach (char c in text)
            {
                int i = Escapable.IndexOf(c);
                if (i >= 0) sb.Append('\\').Append(EscapeLetters[i]); else sb.Append(c);
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                int j = text[i] == '\\' && i + 1 < text.Length ? EscapeLetters.IndexOf(text[i + 1]) : -1;
                if (j >= 0) { sb.Append(Escapable[j]); i++; } else sb.Append(text[i]);
            }
            return sb.ToString();
        }
    }
}
