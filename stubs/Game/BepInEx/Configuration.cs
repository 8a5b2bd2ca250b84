// Stand-in for BepInEx.Configuration: settings bound in code and kept in a real .cfg file, written and read in BepInEx's format.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// No check is made on section or key here; BepInEx throws ArgumentException for a null
        /// name, for leading or trailing whitespace, and for characters such as '=', newline, tab,
        /// backslash, quotes or square brackets.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => Section.GetHashCode() * 31 + Key.GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes an empty string in this stub, while BepInEx throws
            // ArgumentNullException for it.
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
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
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be greater than minValue");
            min = minValue; max = maxValue;
        }
        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
        public override bool IsValid(object value) => min.CompareTo(value) <= 0 && max.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {min} to {max}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        readonly T[] values;
        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            values = acceptableValues;
        }
        public override object Clamp(object value) => IsValid(value) ? value : values[0];
        public override bool IsValid(object value) => value is T v && values.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", values);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription("");
        }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Logger.Source.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
        internal void WriteDescription(StringBuilder text)
        {
            if (Description.Description.Length > 0) text.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            // For an enum marked [Flags], BepInEx also writes a line saying that several values
            // can be set at once, separated by commas; this stub writes no such line.
            if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T typed;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typed = Clamp(defaultValue);
            configFile.SettingChanged += (sender, args) => { if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args); };
        }
        public T Value
        {
            get => typed;
            set
            {
                value = Clamp(value);
                if (Equals(typed, value)) return;
                typed = value;
                ConfigFile.OnSettingChanged(this, this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose setting is not bound (yet); kept when saving.
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath); owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            // BepInEx first throws ArgumentException when its TomlTypeConverter has no converter
            // for T, or when the acceptable values are of a different type than T; this stub makes
            // neither check and binds any type.
            if (entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (orphans.TryGetValue(configDefinition, out var text)) { orphans.Remove(configDefinition); entry.SetSerializedValue(text); }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(key, out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        public bool Remove(ConfigDefinition key) => entries.Remove(key);

        /// <summary>Reads the file again; bound settings take its values and raise SettingChanged where they changed.</summary>
        public void Reload()
        {
            // Unlike BepInEx, this stub raises no ConfigReloaded event after the file has been
            // read.
            orphans.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                var split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2) continue;
                var definition = new ConfigDefinition(section, split[0].Trim());
                if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(split[1].Trim());
                else orphans[definition] = split[1].Trim();
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                text.AppendLine($"## Plugin GUID: {owner.GUID}");
                text.AppendLine();
            }
            var all = entries.Select(e => (e.Key, entry: e.Value, value: e.Value.GetSerializedValue()))
                .Concat(orphans.Select(o => (o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
            foreach (var section in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key))
            {
                text.AppendLine($"[{section.Key}]");
                foreach (var (definition, entry, value) in section)
                {
                    text.AppendLine();
                    entry?.WriteDescription(text);
                    text.AppendLine($"{definition.Key} = {value}");
                }
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            if (SaveOnConfigSet) Save();
            var args = new SettingChangedEventArgs(changed);
            foreach (var callback in SettingChanged?.GetInvocationList() ?? new Delegate[0])
            {
                try { ((EventHandler<SettingChangedEventArgs>)callback)(sender, args); }
                catch (Exception e) { Logger.Source.LogError(e); }
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");
            if (valueType == typeof(bool)) return value.ToString().ToLowerInvariant();
            // Of Unity's types, only Vector2 is written as JSON here. BepInEx also converts
            // Vector3, Vector4, Quaternion and Color this way, and this stub would pass those to
            // Convert.ToString instead.
            if (valueType == typeof(Vector2)) { var v = (Vector2)value; return $"{{\"x\":{Json(v.x)},\"y\":{Json(v.y)}}}"; }
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Regex.Replace(value, @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(Vector2))
            {
                var m = Regex.Match(value, @"^\{\s*""x""\s*:\s*([^,}\s]+)\s*,\s*""y""\s*:\s*([^,}\s]+)\s*\}$");
                if (!m.Success) throw new FormatException("Invalid Vector2: " + value);
                return new Vector2(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
            }
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        // Unity's JsonUtility writes whole floats with ".0".
        static string Json(float f)
        {
            var s = f.ToString("R", CultureInfo.InvariantCulture);
            return s.IndexOfAny(new[] { '.', 'E' }) < 0 ? s + ".0" : s;
        }
    }

    public struct KeyboardShortcut
    {
        // Holding any other key (mouse buttons aside) blocks a shortcut, as in BepInEx.
        static readonly KeyCode[] blocking = Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>().Where(k => k != KeyCode.None && !k.ToString().StartsWith("Mouse")).ToArray();
        readonly KeyCode[] keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) : this(new[] { mainKey }.Concat(modifiers).ToArray()) { }
        KeyboardShortcut(KeyCode[] keys) =>
            this.keys = keys.Length == 0 || keys[0] == KeyCode.None ? new[] { KeyCode.None }
                : new[] { keys[0] }.Concat(keys.Skip(1).Distinct().Where(k => k != keys[0]).OrderBy(k => (int)k)).ToArray();

        KeyCode[] All => keys ?? new[] { KeyCode.None };
        public KeyCode MainKey => All[0];
        public IEnumerable<KeyCode> Modifiers => All.Skip(1);

        /// <summary>
        /// BepInEx also offers IsPressed and IsUp with the same rule on blocking keys; this stub
        /// has only IsDown.
        /// </summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey) && blocking.Except(All).All(k => !Input.GetKey(k));

        public string Serialize() => string.Join(" + ", All.Select(k => k.ToString()).ToArray());
        public static KeyboardShortcut Deserialize(string str)
        {
            try { return new KeyboardShortcut(str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k)).ToArray()); }
            catch (SystemException e) { Logger.Source.LogError("Failed to read keybind from settings: " + e.Message); return new KeyboardShortcut(KeyCode.None); }
        }
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();
        public override bool Equals(object obj) => obj is KeyboardShortcut other && All.SequenceEqual(other.All);
        public override int GetHashCode() => MainKey.GetHashCode();
    }
}
