using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace fenritor.Client.Attributes;

/// <summary>
/// JSON converter for DateTime serialization/deserialization to ensure ISO 8601 format 
/// compatibility with response-driven services. This converter normalizes DateTime values
/// to UTC and uses ISO 8601 "o" format for cross-platform compatibility.
/// </summary>
public class DateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var dateString = reader.GetString();
        if (string.IsNullOrEmpty(dateString))
            return default(DateTime);

        // Try parsing different ISO 8601 formats
        if (DateTimeOffset.TryParse(dateString, null, 
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dto))
        {
            // dto.DateTime has Kind Unspecified even though it was adjusted to UTC, so Write later
            // treats it as UTC again.
            return dto.DateTime;
        }

        if (DateTime.TryParse(dateString, null, 
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
        {
            return dt;
        }

        throw new JsonException($"Unable to parse DateTime: {dateString}");
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        // Ensure UTC and use ISO 8601 "o" format (round-trip format)
        var utcValue = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };

        writer.WriteStringValue(utcValue.ToString("o"));
    }
}

/// <summary>
/// JSON converter for DateTimeOffset serialization/deserialization to ensure ISO 8601 format 
/// compatibility with response-driven services.
/// </summary>
public class DateTimeOffsetConverter : JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var dateString = reader.GetString();
        if (string.IsNullOrEmpty(dateString))
            return default(DateTimeOffset);

        if (DateTimeOffset.TryParse(dateString, null, 
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dto))
        {
            // AdjustToUniversal turns the result into a zero offset, so the original offset is
            // lost on read.
            return dto;
        }

        throw new JsonException($"Unable to parse DateTimeOffset: {dateString}");
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
    {
        // Preserve offset but use ISO 8601 "o" format
        writer.WriteStringValue(value.ToString("o"));
    }
}
