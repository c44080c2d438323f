// Stand-in for part of BepInEx 5 (its configuration files), written for this project's tests and
// example. A .cfg file holds "[Section]" lines, "Key = Value" lines and "#" comments. Values read
// from the file wait as text until a plug-in binds their key.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration;

/// <summary>
/// Keeps one plug-in's settings in a .cfg file. ConfigFile.Bind creates one ConfigEntry per
/// ConfigDefinition, clamps its value through the description's AcceptableValueBase, and loads any
/// text already read from the file for that key. Setting Value raises the entry's and the file's
/// SettingChanged events and, while SaveOnConfigSet is true, rewrites the whole file.
/// TomlTypeConverter turns each value into one line of text and back, and KeyboardShortcut is one
/// of the types it handles.
/// </summary>
public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public ConfigDefinition(string section, string key)
    {
        Section = Check(section, nameof(section), "[]\r\n");
        Key = Check(key, nameof(key), "=[]\r\n");
    }

    public string Section { get; }

    public string Key { get; }

    public bool Equals(ConfigDefinition other)
    {
        return other is not null && Section == other.Section && Key == other.Key;
    }

    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

    public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();

    public override string ToString() => Section + "." + Key;

    // Names are trimmed and must not hold characters that would break the file.
    private static string Check(string name, string what, string bad)
    {
        if (name == null)
        {
            throw new ArgumentNullException(what);
        }
        // Leading and trailing spaces are silently trimmed here, where BepInEx rejects such
        // section and key names with an ArgumentException.
        name = name.Trim();
        if (name.IndexOfAny(bad.ToCharArray()) >= 0)
        {
            throw new ArgumentException("The " + what + " '" + name + "' holds a character a config file cannot keep.", what);
        }
        return name;
    }
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        // The tags argument is dropped and there is no Tags property, unlike BepInEx, whose
        // ConfigDescription keeps the tags for plug-ins and configuration managers to read.
        Description = description ?? "";
        AcceptableValues = acceptableValues;
    }

    public static ConfigDescription Empty { get; } = new ConfigDescription("");

    public string Description { get; }

    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    /// <summary>
    /// The valueType argument is ignored here, while BepInEx keeps it as the ValueType property.
    /// </summary>
    protected AcceptableValueBase(Type valueType)
    {
    }

    public abstract object Clamp(object value);

    // One comment line for the file.
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (minValue.CompareTo(maxValue) > 0)
        {
            throw new ArgumentException("minValue must not be greater than maxValue.");
        }
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }

    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        if (value is not T typed)
        {
            return MinValue;
        }
        if (MinValue.CompareTo(typed) > 0)
        {
            return MinValue;
        }
        if (MaxValue.CompareTo(typed) < 0)
        {
            return MaxValue;
        }
        return typed;
    }

    public override string ToDescriptionString()
    {
        return "# Range: " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }
}

public sealed class SettingChangedEventArgs : EventArgs
{
    /// <summary>
    /// The changed setting is dropped, while BepInEx exposes it as ChangedSetting, so handlers of
    /// ConfigFile.SettingChanged here cannot tell which entry changed.
    /// </summary>
    public SettingChangedEventArgs(ConfigEntryBase changedSetting)
    {
    }
}

public abstract class ConfigEntryBase
{
    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = configDescription ?? ConfigDescription.Empty;
    }

    public ConfigFile ConfigFile { get; }

    public ConfigDefinition Definition { get; }

    public ConfigDescription Description { get; }

    public Type SettingType { get; }

    public object DefaultValue { get; }

    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue()
    {
        return TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
    }

    // Text that does not convert is logged and the value stays as it was.
    internal void Load(string text, bool announce)
    {
        object value;
        try
        {
            value = TomlTypeConverter.ConvertToValue(text, SettingType);
        }
        catch (Exception error)
        {
            Logging.Logger.Own.LogWarning("Config value of " + Definition + " in " + ConfigFile.ConfigFilePath
                + " could not be read (\"" + text + "\"): " + error.Message + " The current value is kept.");
            return;
        }
        Set(value, announce);
    }

    // Sets the value; with announce the change raises the events and saves, without it nothing is said.
    internal abstract void Set(object value, bool announce);

    internal abstract void RaiseSettingChanged(object sender);

    internal void WriteDescription(TextWriter writer)
    {
        if (!string.IsNullOrEmpty(Description.Description))
        {
            foreach (var line in Description.Description.Replace("\r\n", "\n").Split('\n'))
            {
                writer.WriteLine("## " + line);
            }
        }
        writer.WriteLine("# Type: " + SettingType.Name);
        writer.WriteLine("# Default: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
        if (Description.AcceptableValues != null)
        {
            writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
        }
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
        : base(configFile, definition, typeof(T), defaultValue, configDescription)
    {
        value = Clamp(defaultValue);
    }

    public event EventHandler SettingChanged;

    public T Value
    {
        get => value;
        set => Set(value, true);
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    internal override void Set(object boxed, bool announce)
    {
        var next = Clamp((T)boxed);
        if (EqualityComparer<T>.Default.Equals(value, next))
        {
            return;
        }
        value = next;
        if (announce)
        {
            ConfigFile.OnSettingChanged(this);
        }
    }

    internal override void RaiseSettingChanged(object sender)
    {
        SettingChanged?.Invoke(sender, EventArgs.Empty);
    }

    private T Clamp(T candidate)
    {
        var range = Description.AcceptableValues;
        return range == null ? candidate : (T)range.Clamp(candidate);
    }
}

public class ConfigFile
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    // Values in the file whose key no one has bound yet, kept as text and written back on save.
    private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
    private readonly BepInPlugin owner;
    private bool reloading;

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        if (configPath == null)
        {
            throw new ArgumentNullException(nameof(configPath));
        }
        ConfigFilePath = Path.GetFullPath(configPath);
        owner = ownerMetadata;
        if (File.Exists(ConfigFilePath))
        {
            Reload();
        }
        else if (saveOnInit)
        {
            Save();
        }
    }

    public string ConfigFilePath { get; }

    // When true, every change of a value (and every new binding) writes the file.
    public bool SaveOnConfigSet { get; set; } = true;

    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public event EventHandler ConfigReloaded;

    // A copy, so entries may be bound while it is walked.
    public ICollection<ConfigDefinition> Keys => entries.Keys.ToList();

    public ConfigEntryBase this[ConfigDefinition key] => entries[key];

    public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
    }

    // The same key bound twice gives the same entry; a value stored in the file wins over the default.
    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!TomlTypeConverter.CanConvert(typeof(T)))
        {
            throw new ArgumentException("Settings of type " + typeof(T) + " are not supported.");
        }
        if (entries.TryGetValue(configDefinition, out var existing))
        {
            if (existing is ConfigEntry<T> same)
            {
                return same;
            }
            throw new InvalidOperationException("Setting " + configDefinition + " is already bound as " + existing.SettingType + ".");
        }
        var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
        entries[configDefinition] = entry;
        if (orphans.TryGetValue(configDefinition, out var stored))
        {
            orphans.Remove(configDefinition);
            entry.Load(stored, false);
        }
        if (SaveOnConfigSet)
        {
            Save();
        }
        return entry;
    }

    // Reads the file again; bound entries take the stored values (raising their events), the rest wait.
    public void Reload()
    {
        var stored = Read(ConfigFilePath);
        orphans.Clear();
        reloading = true;
        try
        {
            foreach (var pair in stored)
            {
                if (entries.TryGetValue(pair.Key, out var entry))
                {
                    entry.Load(pair.Value, true);
                }
                else
                {
                    orphans[pair.Key] = pair.Value;
                }
            }
        }
        finally
        {
            reloading = false;
        }
        ConfigReloaded?.Invoke(this, EventArgs.Empty);
    }

    public void Save()
    {
        var directory = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var all = entries.Keys.Concat(orphans.Keys)
            .OrderBy(d => d.Section, StringComparer.Ordinal)
            .ThenBy(d => d.Key, StringComparer.Ordinal)
            .ToList();
        using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
        if (owner != null)
        {
            writer.WriteLine("## Settings of " + owner.Name + " " + owner.Version + " (" + owner.GUID + ")");
            writer.WriteLine();
        }
        string section = null;
        foreach (var definition in all)
        {
            if (definition.Section != section)
            {
                section = definition.Section;
                writer.WriteLine("[" + section + "]");
                writer.WriteLine();
            }
            string text;
            if (entries.TryGetValue(definition, out var entry))
            {
                entry.WriteDescription(writer);
                text = entry.GetSerializedValue();
            }
            else
            {
                text = orphans[definition];
            }
            writer.WriteLine(definition.Key + " = " + text);
            writer.WriteLine();
        }
    }

    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        entry.RaiseSettingChanged(entry);
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        if (SaveOnConfigSet && !reloading)
        {
            Save();
        }
    }

    private static Dictionary<ConfigDefinition, string> Read(string path)
    {
        var values = new Dictionary<ConfigDefinition, string>();
        if (!File.Exists(path))
        {
            return values;
        }
        var section = "";
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }
            var equals = line.IndexOf('=');
            if (equals <= 0)
            {
                continue;
            }
            try
            {
                values[new ConfigDefinition(section, line.Substring(0, equals))] = line.Substring(equals + 1).Trim();
            }
            catch (ArgumentException)
            {
                // A name the file cannot hold is skipped.
            }
        }
        return values;
    }
}

// Turns setting values into the text stored in a .cfg file and back.
public static class TomlTypeConverter
{
    public static bool CanConvert(Type type)
    {
        // Only these types convert in this stub. BepInEx also handles Unity types such as Color,
        // Vector2, Vector4 and Quaternion, which Bind here rejects with an ArgumentException.
        return type == typeof(string) || type == typeof(bool) || type.IsEnum || IsNumber(type)
            || type == typeof(Vector3) || type == typeof(KeyboardShortcut);
    }

    public static string ConvertToString(object value, Type valueType)
    {
        if (valueType == typeof(string))
        {
            return Escape((string)value ?? "");
        }
        if (valueType == typeof(bool))
        {
            return (bool)value ? "true" : "false";
        }
        if (valueType.IsEnum)
        {
            return value.ToString();
        }
        if (valueType == typeof(float))
        {
            return ((float)value).ToString("R", CultureInfo.InvariantCulture);
        }
        if (valueType == typeof(double))
        {
            return ((double)value).ToString("R", CultureInfo.InvariantCulture);
        }
        if (IsNumber(valueType))
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        if (valueType == typeof(Vector3))
        {
            var vector = (Vector3)value;
            return "{\"x\":" + Number(vector.x) + ",\"y\":" + Number(vector.y) + ",\"z\":" + Number(vector.z) + "}";
        }
        if (valueType == typeof(KeyboardShortcut))
        {
            return ((KeyboardShortcut)value).Serialize();
        }
        throw new NotSupportedException("Settings of type " + valueType + " are not supported.");
    }

    public static object ConvertToValue(string value, Type valueType)
    {
        value ??= "";
        if (valueType == typeof(string))
        {
            return Unescape(value);
        }
        if (valueType == typeof(bool))
        {
            return bool.Parse(value.Trim());
        }
        if (valueType.IsEnum)
        {
            return Enum.Parse(valueType, value.Trim(), true);
        }
        if (IsNumber(valueType))
        {
            return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
        }
        if (valueType == typeof(Vector3))
        {
            return ParseVector(value);
        }
        if (valueType == typeof(KeyboardShortcut))
        {
            return KeyboardShortcut.Deserialize(value);
        }
        throw new NotSupportedException("Settings of type " + valueType + " are not supported.");
    }

    private static bool IsNumber(Type type)
    {
        return type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
            || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(sbyte)
            || type == typeof(float) || type == typeof(double) || type == typeof(decimal);
    }

    private static string Number(float value) => value.ToString("R", CultureInfo.InvariantCulture);

    // Reads {"x":1,"y":2,"z":3}; a missing part stays 0.
    private static Vector3 ParseVector(string text)
    {
        float x = 0f, y = 0f, z = 0f;
        foreach (var part in text.Trim().TrimStart('{').TrimEnd('}').Split(','))
        {
            var colon = part.IndexOf(':');
            if (colon < 0)
            {
                throw new FormatException("Not a vector: " + text);
            }
            var name = part.Substring(0, colon).Trim().Trim('"').ToLowerInvariant();
            var number = float.Parse(part.Substring(colon + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            switch (name)
            {
                case "x": x = number; break;
                case "y": y = number; break;
                case "z": z = number; break;
                default: throw new FormatException("Not a vector: " + text);
            }
        }
        return new Vector3(x, y, z);
    }

    // Backslashes and line breaks are escaped so a string stays on one line.
    private static string Escape(string text)
    {
        return text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
    }

    private static string Unescape(string text)
    {
        var result = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c != '\\' || i + 1 == text.Length)
            {
                result.Append(c);
                continue;
            }
            var next = text[i + 1];
            switch (next)
            {
                case '\\': result.Append('\\'); i++; break;
                case 'n': result.Append('\n'); i++; break;
                case 'r': result.Append('\r'); i++; break;
                case 't': result.Append('\t'); i++; break;
                default: result.Append(c); break;
            }
        }
        return result.ToString();
    }
}

// A main key with modifier keys that must be held with it. Stored as "Alpha1 + LeftAlt".
public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
{
    private readonly KeyCode[] modifiers;

    public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        // No main key means no shortcut; modifiers are kept once each, without the main key.
        this.modifiers = mainKey == KeyCode.None || modifiers == null
            ? Array.Empty<KeyCode>()
            : modifiers.Where(m => m != KeyCode.None && m != mainKey).Distinct().ToArray();
    }

    public KeyCode MainKey { get; }

    public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

    public string Serialize()
    {
        if (MainKey == KeyCode.None)
        {
            return "None";
        }
        return string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()).ToArray());
    }

    // "" and "None" give Empty; an unknown key name throws a FormatException.
    public static KeyboardShortcut Deserialize(string str)
    {
        var names = (str ?? "").Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(n => n.Trim())
            .Where(n => n.Length > 0)
            .ToArray();
        if (names.Length == 0)
        {
            return Empty;
        }
        var keys = new KeyCode[names.Length];
        for (var i = 0; i < names.Length; i++)
        {
            // The FormatException thrown here reaches ConfigEntryBase.Load, which logs it and
            // keeps the current value. BepInEx's KeyboardShortcut.Deserialize instead logs the
            // failed read itself and returns Empty.
            if (!Enum.TryParse(names[i], true, out keys[i]))
            {
                throw new FormatException("Unknown key name '" + names[i] + "'.");
            }
        }
        return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
    }

    public bool Equals(KeyboardShortcut other)
    {
        if (MainKey != other.MainKey)
        {
            return false;
        }
        var mine = new HashSet<KeyCode>(Modifiers);
        return mine.SetEquals(other.Modifiers);
    }

    public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

    // Independent of the modifiers' order.
    public override int GetHashCode()
    {
        var hash = (int)MainKey * 397;
        foreach (var modifier in Modifiers)
        {
            hash ^= ((int)modifier + 1) * 7919;
        }
        return hash;
    }

    // Modifiers first, as a person would say it: "LeftAlt + Alpha1".
    public override string ToString()
    {
        if (MainKey == KeyCode.None)
        {
            return "Not set";
        }
        return string.Join(" + ", Modifiers.Concat(new[] { MainKey }).Select(k => k.ToString()).ToArray());
    }
}
