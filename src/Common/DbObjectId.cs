/*
 * Wraps a 24-hex-digit identifier as a value type that is validated and lowercased when built, and
 * carries it through JSON as a plain string via DbObjectIdJsonConverter. A default instance holds
 * no string but prints, compares and hashes as EmptyValue, so Empty, default and an id parsed from
 * EmptyValue are all equal.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorroZo;

/// <summary>
/// Identifier of a stored entity: 24 hex digits (a 4-byte timestamp and 8 random bytes).
/// </summary>
[JsonConverter(typeof(DbObjectIdJsonConverter))]
public readonly struct DbObjectId : IEquatable<DbObjectId>
{
    private const string EmptyValue = "000000000000000000000000";
    private readonly string? _value;

    public DbObjectId(string value)
    {
        if (value is null || value.Length != 24 || !value.All(Uri.IsHexDigit))
        {
            throw new FormatException($"'{value}' is not a valid DbObjectId (24 hex digits)");
        }
        // Lowercasing makes ids that differ only in hex case equal, since Equals compares the
        // strings ordinally.
        _value = value.ToLowerInvariant();
    }

    public static DbObjectId Empty => default;

    public bool IsEmpty => _value is null || _value == EmptyValue;

    public static DbObjectId NewId()
    {
        var bytes = new byte[12];
        // The seconds go first and big-endian, so lowercase ids made in different seconds sort by
        // creation time as plain text.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        RandomNumberGenerator.Fill(bytes.AsSpan(4));
        // Convert.ToHexString yields 24 uppercase digits, and the constructor lowercases them.
        return new DbObjectId(Convert.ToHexString(bytes));
    }

    public override string ToString() => _value ?? EmptyValue;

    public bool Equals(DbObjectId other) => ToString() == other.ToString();
    public override bool Equals(object? obj) => obj is DbObjectId other && Equals(other);
    public override int GetHashCode() => ToString().GetHashCode();

    public static bool operator ==(DbObjectId left, DbObjectId right) => left.Equals(right);
    public static bool operator !=(DbObjectId left, DbObjectId right) => !left.Equals(right);

    public static implicit operator string(DbObjectId id) => id.ToString();
    public static explicit operator DbObjectId(string value) => new(value);
}

public class DbObjectIdJsonConverter : JsonConverter<DbObjectId>
{
    /// <summary>
    /// A JSON null reads as Empty. Write never emits null: it writes Empty as the EmptyValue
    /// string, which reads back as an id equal to Empty.
    /// </summary>
    public override DbObjectId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.Null ? DbObjectId.Empty : new DbObjectId(reader.GetString()!);

    public override void Write(Utf8JsonWriter writer, DbObjectId value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
