using System.Globalization;
using System.Text.Json;

namespace TorroZo.Common.Kortex.Configuration;

/// <summary>How a configuration entry's value is read.</summary>
public enum ConfigurationType
{
    String,
    Number,
    Boolean,
    Json,
    SecureString,
    Custom
}

/// <summary>One key of a configuration set, its value kept as a string.</summary>
public class ConfigurationEntry
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public ConfigurationType Type { get; set; }
}

/// <summary>A named set of configuration entries for an environment and application (null for all).</summary>
public class ConfigurationSet
{
    public DbObjectId Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Scope { get; set; } = string.Empty;
    public string? Environment { get; set; }
    public string? Application { get; set; }
    public EntityStatus Status { get; set; }
    public List<ConfigurationEntry> Entries { get; set; } = new();

    public string? GetValue(string key) => Entries.FirstOrDefault(e => e.Key == key)?.Value;

    /// <summary>The value converted to T, or the default when the key is missing or does not convert.</summary>
    public T? GetValue<T>(string key, T? defaultValue)
    {
        var value = GetValue(key);
        if (value == null) return defaultValue;
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        try
        {
            if (type == typeof(string)) return (T)(object)value;
            if (type.IsEnum) return (T)Enum.Parse(type, value, true);
            if (typeof(IConvertible).IsAssignableFrom(type)) return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            return JsonSerializer.Deserialize<T>(value) ?? defaultValue;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException or JsonException)
        {
            return defaultValue;
        }
    }

    public void SetValue(string key, string value, ConfigurationType type)
    {
        var entry = Entries.FirstOrDefault(e => e.Key == key);
        if (entry == null) Entries.Add(entry = new ConfigurationEntry { Key = key });
        entry.Value = value;
        entry.Type = type;
    }
}
