/*
 * Converts DateTimeOffset values to and from JSON strings: reading treats offset-less text as UTC
 * and normalizes every result to a zero offset, while writing emits round-trip "o" text with the
 * value's own offset.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace fenritor.Client.Attributes;

/// <summary>
/// Custom JSON converter for DateTimeOffset properties that handles timestamps correctly.
/// </summary>
public class DateTimeOffsetConverter : JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var dateString = reader.GetString();
        // A JSON null or empty string yields default(DateTimeOffset) instead of an error.
        if (string.IsNullOrEmpty(dateString))
            return default;

        // AdjustToUniversal shifts offsets, so "10:00+02:00" reads back as 08:00+00:00.
        if (DateTimeOffset.TryParse(dateString, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dateTimeOffset))
        {
            return dateTimeOffset;
        }

        throw new JsonException($"Unable to parse DateTimeOffset: {dateString}");
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString("o", CultureInfo.InvariantCulture));
    }
}
