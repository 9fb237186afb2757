/*
 * Holds one sort value, as text or as a number, converted from a LiteDB BsonValue, and writes it
 * as a JSON string, number or null.
 */
using System.Text.Json;
using LiteDB;
using Serilog;

// ReSharper disable once CheckNamespace
namespace Dacryptero.Search.Sorting;

public struct SortInfoEntry {
    public readonly string Name { get; }
    public readonly string? StringValue { get; }
    public readonly double? DoubleValue { get; }

    /// <summary>
    /// values are truncated to 16 characters
    /// </summary>
    /// <param name="truncate">truncate to 16 chars</param>
    public SortInfoEntry(string name, string value, bool truncate = true) {
        Name = name;
        // Example: a 20-character value keeps its first 16 characters, and a value of exactly 16
        // characters is unchanged either way.
        StringValue = value.Length < 16 || !truncate ? value : value[..16];
        DoubleValue = null;
    }

    public SortInfoEntry(string name, double value) {
        Name = name;
        StringValue = null;
        DoubleValue = value;
    }
    
    /// <summary>
    /// Numbers, booleans (1 or 0) and dates (Windows file time in UTC) become doubles so they sort
    /// numerically. Strings and hex-encoded binary are truncated, while ObjectId and Guid text keep
    /// their full length.
    /// </summary>
    public static SortInfoEntry FromDbValue(string name, BsonValue value) {
        return value.Type switch {
            BsonType.Int32 => new(name, value.AsInt32),
            BsonType.Int64 => new(name, value.AsInt64),
            BsonType.Double => new(name, value.AsDouble),
            BsonType.Decimal => new(name, (double) value.AsDecimal),
            BsonType.String => new(name, value.AsString),
            BsonType.Binary => new(name, Convert.ToHexString(value.AsBinary)),
            BsonType.ObjectId => new(name, value.AsObjectId.ToString(), false),
            BsonType.Guid => new(name, value.AsGuid.ToString(), false),
            BsonType.Boolean => new(name, value.AsBoolean ? 1 : 0),
            BsonType.DateTime => new(name, value.AsDateTime.ToFileTimeUtc()),
            _ => LogUnsupported(name, value)
        };
    }
    
    /// <summary>
    /// Unsupported types are logged and give the default entry, with a null Name and no value,
    /// which WriteTo emits as null.
    /// </summary>
    private static SortInfoEntry LogUnsupported(string name, BsonValue value) {
        Log.Information("Cannot create sorting for {name} as {type}: {value}", name, value.Type, value);

        return default;
    }

    public void WriteTo(Utf8JsonWriter writer) {
        // StringValue is checked first; each constructor sets only one of the two values.
        if (StringValue != null) {
            writer.WriteStringValue(StringValue);
        } else if (DoubleValue.HasValue) {
            writer.WriteNumberValue(DoubleValue.Value);
        } else {
            writer.WriteNullValue();
        }
    }
}
