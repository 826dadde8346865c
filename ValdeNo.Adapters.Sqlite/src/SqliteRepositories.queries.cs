/*
 * Provides the argument checks and column readers used by the repository's queries. The readers
 * look up columns by name, and each required column must appear in the select list. Null,
 * out-of-range or unrecognised stored values become InvalidDataException, so corrupt rows surface
 * as data errors rather than as silent defaults.
 */
using Microsoft.Data.Sqlite;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;

namespace ValdeNo.Adapters.Sqlite;

public sealed partial class SqliteMonitoringRepository
{
    /// <summary>
    /// Requires a zero offset and a tick count that is an exact multiple of TicksPerMinute
    /// (600,000,000). An instant 30 seconds past a minute leaves a remainder of 300,000,000 and
    /// throws. An exact minute at +01:00 throws because of its offset alone.
    /// </summary>
    private static void ValidateUtcMinuteBoundary(DateTimeOffset value, string parameterName) { if ((value.Offset != TimeSpan.Zero) || (value.Ticks % TimeSpan.TicksPerMinute) != 0) throw new ArgumentException("An ordinary-monitoring range boundary must be an exact UTC minute.", parameterName); }
    /// <summary>
    /// An unknown epoch is stored as null instead of as a formatted id.
    /// </summary>
    private static string? ToEpochId(ValdeNo.Core.Time.MonotonicEpochId value) => value.IsUnknown ? null : value.Value.ToString("N");

    /// <summary>
    /// Rejects null, empty or whitespace-only keys and trims the rest, so " key " and "key" resolve
    /// to the same operation.
    /// </summary>
    private static string NormalizeOperationKey(string operationKey, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operationKey, parameterName);
        return operationKey.Trim();
    }

    private static Guid ReadGuid(SqliteDataReader reader, string column)
    {
        var text = ReadRequiredString(reader, column);
        // Only the 32-digit "N" form parses, so a hyphenated GUID fails. The FormatException is
        // wrapped as a data error that names the column.
        try { return Guid.ParseExact(text, "N"); }
        catch (FormatException exception) { throw new InvalidDataException($"Stored column '{column}' is not a compact GUID.", exception); }
    }

    private static string ReadRequiredString(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        if (reader.IsDBNull(ordinal)) throw new InvalidDataException($"Stored column '{column}' is null.");
        return reader.GetString(ordinal);
    }

    private static string? ReadNullableString(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    private static long ReadInt64(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        if (reader.IsDBNull(ordinal)) throw new InvalidDataException($"Stored column '{column}' is null.");
        return reader.GetInt64(ordinal);
    }

    /// <summary>
    /// The value is read as a 64-bit integer and range-checked first, so the unchecked cast cannot
    /// truncate. A stored 3,000,000,000 throws instead of wrapping to a negative number.
    /// </summary>
    private static int ReadInt32(SqliteDataReader reader, string column)
    {
        var value = ReadInt64(reader, column);
        if (value is < int.MinValue or > int.MaxValue) throw new InvalidDataException($"Stored column '{column}' does not fit in Int32.");
        return unchecked((int)value);
    }

    /// <summary>
    /// A null column stays null; only non-null values are range-checked.
    /// </summary>
    private static int? ReadNullableInt32(SqliteDataReader reader, string column)
    {
        var value = ReadNullableInt64(reader, column);
        if (value is null) return null;
        if (value.Value is < int.MinValue or > int.MaxValue) throw new InvalidDataException($"Stored column '{column}' does not fit in Int32.");
        return unchecked((int)value.Value);
    }

    private static long? ReadNullableInt64(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);
    }

    /// <summary>
    /// Only 0 and 1 are accepted; a stored 2 or -1 throws.
    /// </summary>
    private static bool ReadBoolean(SqliteDataReader reader, string column) => ReadInt64(reader, column) switch
    {
        0 => false,
        1 => true,
        _ => throw new InvalidDataException($"Stored column '{column}' is not a boolean integer.")
    };

    private static LevelSampleHealth ReadLevelSampleHealth(SqliteDataReader reader, string column)
    {
        var value = (LevelSampleHealth)ReadInt32(reader, column);
        // Any bit above the low ten (mask 0x3FF) is rejected: 0x400 throws, while 0x3FF passes.
        if (((int)value & ~0x3FF) != 0) throw new InvalidDataException($"Stored column '{column}' has unsupported health flags.");
        return value;
    }

    private static TEnum ReadEnum<TEnum>(SqliteDataReader reader, string column) where TEnum : struct, Enum
        => ParseEnum<TEnum>(ReadInt32(reader, column), column);

    private static TEnum? ReadNullableEnum<TEnum>(SqliteDataReader reader, string column) where TEnum : struct, Enum
        => ReadNullableInt32(reader, column) is { } value ? ParseEnum<TEnum>(value, column) : null;

    /// <summary>
    /// Enum.ToObject accepts any integer, so Enum.IsDefined is what rejects values with no declared
    /// member. A combination of flags that is not itself declared also fails.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(int numericValue, string column) where TEnum : struct, Enum
    {
        var value = (TEnum)Enum.ToObject(typeof(TEnum), numericValue);
        if (!Enum.IsDefined(value)) throw new InvalidDataException($"Stored column '{column}' has an unsupported enum value.");
        return value;
    }

}
