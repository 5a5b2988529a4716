using System.Text.Json;
using System.Text.Json.Serialization;

namespace fenritor.Client.Attributes;

/// <summary>
/// Custom JSON converter for List&lt;string&gt; that handles comma-separated strings from the server.
/// This converter handles the case where the server returns comma-separated strings instead of JSON arrays.
/// </summary>
public class StringListJsonConverter : JsonConverter<List<string>>
{
    /// <summary>
    /// Reads a List&lt;string&gt; from JSON, handling both JSON arrays and comma-separated strings.
    /// </summary>
    /// <param name="reader">The JSON reader.</param>
    /// <param name="typeToConvert">The type to convert.</param>
    /// <param name="options">The JSON serializer options.</param>
    /// <returns>A List&lt;string&gt;, or empty list if the JSON is null.</returns>
    public override List<string> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            // Handle JSON arrays.
            var items = new List<string>();
            // Entries that are not strings are skipped, not rejected.
            reader.Read(); // Skip StartArray
            while (reader.TokenType != JsonTokenType.EndArray)
            {
                if (reader.TokenType == JsonTokenType.String)
                {
                    // GetString is only reached on String tokens, so it is never null here.
                    items.Add(reader.GetString()!);
                }
                reader.Read();
            }
            return items;
        }
        else if (reader.TokenType == JsonTokenType.String)
        {
            // Handle comma-separated strings from server.
            var value = reader.GetString();
            if (string.IsNullOrEmpty(value))
                return new List<string>();

            // Example: "a, b,,c " becomes ["a","b","c"]; entries that are blank after trimming are
            // dropped.
            return value.Split(',', StringSplitOptions.RemoveEmptyEntries)
                       .Select(s => s.Trim())
                       .Where(s => !string.IsNullOrEmpty(s))
                       .ToList();
        }

        // Null and any other token give an empty list rather than null.
        return new List<string>();
    }

    /// <summary>
    /// Writes a List&lt;string&gt; to JSON as a JSON array.
    /// </summary>
    /// <param name="writer">The JSON writer.</param>
    /// <param name="value">The List&lt;string&gt; to write.</param>
    /// <param name="options">The JSON serializer options.</param>
    public override void Write(Utf8JsonWriter writer, List<string> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        // A null list is written as [], not as JSON null.
        if (value != null)
        {
            foreach (var item in value)
            {
                writer.WriteStringValue(item);
            }
        }
        writer.WriteEndArray();
    }
}
