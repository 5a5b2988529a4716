using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace fenritor.Client.Attributes;

/// <summary>
/// Custom JSON converter for DateTime properties that handles UTC timestamps correctly.
/// </summary>
public class DateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var dateString = reader.GetString();
        // Null or "" gives DateTime.MinValue rather than an error.
        if (string.IsNullOrEmpty(dateString))
            return default;

        // Try to parse as DateTimeOffset first to handle UTC timestamps.
        if (DateTimeOffset.TryParse(dateString, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dateTimeOffset))
        {
            // With AdjustToUniversal the offset is zero, so .DateTime is the UTC time, though its
            // Kind is Unspecified.
            return dateTimeOffset.DateTime;
        }

        // Fall back to standard DateTime parsing.
        if (DateTime.TryParse(dateString, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dateTime))
        {
            return dateTime;
        }

        throw new JsonException($"Unable to parse DateTime: {dateString}");
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        // Ensure UTC timestamps are written with 'Z' suffix.
        var utcValue = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };

        // "o" on a Utc value ends in 'Z', e.g. 2024-01-02T03:04:05.0000000Z.
        var iso8601 = utcValue.ToString("o", CultureInfo.InvariantCulture);
        writer.WriteStringValue(iso8601);
    }
}
