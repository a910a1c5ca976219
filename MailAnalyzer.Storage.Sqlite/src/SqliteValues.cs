/*
 * Converts values between .NET types and the forms the SQLite repositories store: null becomes
 * DBNull, booleans become 0 or 1 integers, timestamps become invariant round-trip text, and enums
 * become their member names. The Db and DbEnum overloads prepare parameter values that Add
 * attaches to a command. The reader extensions reverse each mapping by column name. A timestamp or
 * enum written here is recovered only by parsing the same text form, so reads must use the
 * matching counterpart.
 */
using Microsoft.Data.Sqlite;

namespace MailAnalyzer.Storage.Sqlite;

/// <summary>
/// Deterministic database conversion helpers shared by the repositories.
/// </summary>
internal static class SqliteValues
{
    /// <summary>
    /// Null maps to DBNull.Value, which the provider binds as SQL NULL.
    /// </summary>
    public static object Db(string? value) => value is null ? DBNull.Value : value;

    public static object Db(long? value) => value.HasValue ? value.Value : DBNull.Value;

    public static object Db(double? value) => value.HasValue ? value.Value : DBNull.Value;

    /// <summary>
    /// Booleans are written as the 64-bit integers 1 and 0; GetBoolean reads any non-zero value as
    /// true.
    /// </summary>
    public static object Db(bool value) => value ? 1L : 0L;

    /// <summary>
    /// The "O" format keeps the offset and fractional seconds, so ParseDateTimeOffset restores the
    /// same instant and offset.
    /// </summary>
    public static object Db(DateTimeOffset value) =>
        value.ToString("O", System.Globalization.CultureInfo.InvariantCulture);

    public static object Db(DateTimeOffset? value) =>
        value.HasValue ? Db(value.Value) : DBNull.Value;

    /// <summary>
    /// Converting first makes the stored offset zero, so a value at +02:00 is written as the same
    /// instant with +00:00.
    /// </summary>
    public static object DbUtc(DateTimeOffset value) => Db(value.ToUniversalTime());

    public static object DbUtc(DateTimeOffset? value) =>
        value.HasValue ? DbUtc(value.Value) : DBNull.Value;

    /// <summary>
    /// Enums are stored by member name, so renaming a member makes GetEnum throw on rows written
    /// with the old name.
    /// </summary>
    public static object DbEnum<TEnum>(TEnum value)
        where TEnum : struct, Enum => value.ToString();

    public static object DbEnum<TEnum>(TEnum? value)
        where TEnum : struct, Enum => value.HasValue ? value.Value.ToString() : DBNull.Value;

    public static void Add(this SqliteCommand command, string name, object value) =>
        command.Parameters.AddWithValue(name, value);

    public static string? GetNullableString(this SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    public static long? GetNullableInt64(this SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);
    }

    public static double? GetNullableDouble(this SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetDouble(ordinal);
    }

    public static string GetRequiredString(this SqliteDataReader reader, string column) =>
        reader.GetString(reader.GetOrdinal(column));

    public static long GetRequiredInt64(this SqliteDataReader reader, string column) =>
        reader.GetInt64(reader.GetOrdinal(column));

    public static bool GetBoolean(this SqliteDataReader reader, string column) =>
        reader.GetInt64(reader.GetOrdinal(column)) != 0;

    public static DateTimeOffset GetDateTimeOffset(this SqliteDataReader reader, string column) =>
        ParseDateTimeOffset(reader.GetRequiredString(column));

    public static DateTimeOffset? GetNullableDateTimeOffset(this SqliteDataReader reader, string column)
    {
        var value = reader.GetNullableString(column);
        return value is null ? null : ParseDateTimeOffset(value);
    }

    public static TEnum GetEnum<TEnum>(this SqliteDataReader reader, string column)
        where TEnum : struct, Enum =>
        Enum.Parse<TEnum>(reader.GetRequiredString(column));

    public static TEnum? GetNullableEnum<TEnum>(this SqliteDataReader reader, string column)
        where TEnum : struct, Enum
    {
        var value = reader.GetNullableString(column);
        return value is null ? null : Enum.Parse<TEnum>(value);
    }

    /// <summary>
    /// RoundtripKind keeps the offset as written instead of shifting the value to local time.
    /// </summary>
    private static DateTimeOffset ParseDateTimeOffset(string text) =>
        DateTimeOffset.Parse(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind);
}
