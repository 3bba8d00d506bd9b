using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

/// <summary>
/// A calendar date for net48, which has no DateOnly: the members the licence uses, read and
/// written in JSON as "yyyy-MM-dd".
/// </summary>
[JsonConverter(typeof(DateOnlyJsonConverter))]
public readonly struct DateOnly
{
    /// <summary>Days since 0001-01-01, which is also the default date.</summary>
    public int DayNumber { get; }

    /// <summary>
    /// Whole days from ticks, so 0001-01-02 gives 1. Out-of-range parts throw from DateTime.
    /// </summary>
    public DateOnly(int year, int month, int day) => DayNumber = (int)(new DateTime(year, month, day).Ticks / TimeSpan.TicksPerDay);

    /// <summary>
    /// The time of day and the Kind are dropped.
    /// </summary>
    public static DateOnly FromDateTime(DateTime d) => new(d.Year, d.Month, d.Day);

    public override bool Equals(object? obj) => obj is DateOnly d && d.DayNumber == DayNumber;
    public override int GetHashCode() => DayNumber;
    public static bool operator ==(DateOnly a, DateOnly b) => a.DayNumber == b.DayNumber;
    public static bool operator !=(DateOnly a, DateOnly b) => a.DayNumber != b.DayNumber;
    public static bool operator <(DateOnly a, DateOnly b) => a.DayNumber < b.DayNumber;
    public static bool operator >(DateOnly a, DateOnly b) => a.DayNumber > b.DayNumber;

    /// <summary>
    /// Formats midnight of that day. ToString() uses the invariant yyyy-MM-dd, which is the form
    /// Read accepts.
    /// </summary>
    public string ToString(string format, IFormatProvider? provider) => new DateTime(DayNumber * TimeSpan.TicksPerDay).ToString(format, provider);
    public override string ToString() => ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

internal sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null reads as empty text and fails as a format error. A non-string token makes
        // GetString throw instead.
        try { return DateOnly.FromDateTime(DateTime.ParseExact(reader.GetString() ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture)); }
        catch (FormatException e) { throw new JsonException("A date must read yyyy-MM-dd.", e); }
    }

    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
