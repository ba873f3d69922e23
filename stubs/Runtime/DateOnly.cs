// Stands in for .NET 6's System.DateOnly (absent on net48): the members this program calls, and its JSON form "yyyy-MM-dd".
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

[JsonConverter(typeof(DateOnlyJsonConverter))]
internal readonly struct DateOnly
{
    // Midnight of the day, with no DateTimeKind.
    private readonly DateTime date;

    private DateOnly(DateTime value) => date = new DateTime(value.Date.Ticks);

    public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime);

    public static bool TryParseExact(string? s, string? format, out DateOnly result)
    {
        bool parsed = DateTime.TryParseExact(s, format, null, DateTimeStyles.None, out DateTime value);
        result = new(value);
        return parsed;
    }

    public DateTime ToDateTime(TimeOnly time) => date.AddTicks(time.Ticks);

    public string ToString(string? format) => date.ToString(format);

    public static bool operator ==(DateOnly left, DateOnly right) => left.date == right.date;
    public static bool operator !=(DateOnly left, DateOnly right) => left.date != right.date;
    public override bool Equals(object? obj) => obj is DateOnly other && other.date == date;
    public override int GetHashCode() => date.GetHashCode();
}

/// <summary>Reads and writes a <see cref="DateOnly"/> as "yyyy-MM-dd", as System.Text.Json does on .NET 6+.</summary>
internal sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        DateTime.TryParseExact(reader.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value)
            ? DateOnly.FromDateTime(value) : throw new JsonException("Expected a date as yyyy-MM-dd.");

    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToDateTime(TimeOnly.MinValue).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
}
