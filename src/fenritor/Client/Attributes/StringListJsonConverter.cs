using System.Text.Json;
using System.Text.Json.Serialization;

namespace fenritor.Client.Attributes;

/// <summary>
/// JSON converter for List of strings that handles comma-separated string values
/// </summary>
public class StringListJsonConverter : JsonConverter<List<string>?>
{
    public override List<string>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            // Normal array format: ["item1", "item2"]
            var list = new List<string>();
            reader.Read(); // Move to first element

            while (reader.TokenType != JsonTokenType.EndArray)
            {
                if (reader.TokenType == JsonTokenType.String)
                {
                    // Only string elements are kept. Numbers, nulls and nested values are skipped.
                    // A nested array's own end would end this loop early.
                    list.Add(reader.GetString()!);
                }
                reader.Read();
            }

            return list;
        }
        else if (reader.TokenType == JsonTokenType.String)
        {
            // Comma-separated string format: "item1,item2"
            var stringValue = reader.GetString();
 
            if (string.IsNullOrEmpty(stringValue))
                return new List<string>();

            // For example, "a, ,b" gives ["a","b"]: blank items are dropped and the rest are
            // trimmed.
            return stringValue
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .ToList();
        }

        // Return empty list for null or unexpected token types
        return new List<string>();
    }

    public override void Write(Utf8JsonWriter writer, List<string>? value, JsonSerializerOptions options)
    {
        // A null list is written as an empty array, and the comma form is never written.
        writer.WriteStartArray();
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
