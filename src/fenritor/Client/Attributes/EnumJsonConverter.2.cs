using System.Text.Json;
using System.Text.Json.Serialization;

namespace fenritor.Client.Attributes;

/// <summary>
/// Custom JSON converter for enums that serializes them as snake_case strings.
/// This matches the server-side SnakeCaseJsonNamingPolicy behavior.
/// </summary>
/// <typeparam name="TEnum">The enum type.</typeparam>
public class EnumJsonConverter<TEnum> : JsonConverter<TEnum> where TEnum : struct, Enum
{
    /// <summary>
    /// Reads an enum value from JSON, supporting both integer and string representations.
    /// </summary>
    /// <param name="reader">The JSON reader.</param>
    /// <param name="typeToConvert">The type to convert.</param>
    /// <param name="options">The JSON serializer options.</param>
    /// <returns>The enum value, or default if the string is null or empty.</returns>
    /// <exception cref="JsonException">Thrown when the value is not a defined enum value.</exception>
    public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Support deserializing from the raw underlying numeric value.
        if (reader.TokenType == JsonTokenType.Number)
        {
            // Numbers outside Int32 fall through to GetString, which throws on a Number token.
            if (reader.TryGetInt32(out var intValue))
            {
                var numeric = (TEnum)Enum.ToObject(typeof(TEnum), intValue);
                // Checked because Enum.ToObject accepts any integer, even an undefined one.
                if (Enum.IsDefined(typeof(TEnum), numeric))
                    return numeric;

                throw new JsonException(
                    $"'{intValue}' is not a defined value of enum {typeof(TEnum).Name}.");
            }
        }

        var enumString = reader.GetString();
        if (string.IsNullOrEmpty(enumString))
            return default;

        // Matches "Active" and "active"; snake forms like "in_progress" need the PascalCase step
        // below.
        if (Enum.TryParse<TEnum>(enumString, ignoreCase: true, out var directResult))
            return directResult;

        // Example: "in_progress" becomes "InProgress".
        var pascalCase = ToPascalCase(enumString);
        if (Enum.TryParse<TEnum>(pascalCase, ignoreCase: true, out var pascalResult))
            return pascalResult;

        throw new JsonException(
            $"'{enumString}' is not a recognized value of enum {typeof(TEnum).Name}.");
    }

    /// <summary>
    /// Writes an enum value to JSON as a snake_case string.
    /// This matches the server-side SnakeCaseJsonNamingPolicy behavior.
    /// </summary>
    /// <param name="writer">The JSON writer.</param>
    /// <param name="value">The enum value to write.</param>
    /// <param name="options">The JSON serializer options.</param>
    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
    {
        // Example: InProgress becomes "in_progress"; values with digits or consecutive capitals
        // may not round-trip exactly.
        writer.WriteStringValue(ToSnakeCase(value.ToString()));
    }

    /// <summary>
    /// Converts a PascalCase string to snake_case.
    /// </summary>
    /// <param name="value">The PascalCase string to convert.</param>
    /// <returns>The snake_case string.</returns>
    private static string ToSnakeCase(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        // Only a lower-to-upper change gets an underscore, so "HTTPCode" becomes "httpcode".
        return System.Text.RegularExpressions.Regex
            .Replace(value, "([a-z])([A-Z])", "$1_$2")
            .ToLowerInvariant();
    }

    /// <summary>
    /// Converts a snake_case string to PascalCase.
    /// </summary>
    /// <param name="value">The snake_case string to convert.</param>
    /// <returns>The PascalCase string.</returns>
    private static string ToPascalCase(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        var parts = value.Split('_', StringSplitOptions.RemoveEmptyEntries);
        // Lowering the tail is fine because the TryParse calls ignore case.
        return string.Join("", parts.Select(p =>
            p.Length > 0 ? char.ToUpper(p[0]) + p[1..].ToLower() : p));
    }
}

/// <summary>
/// JSON converter factory for creating EnumJsonConverter instances for any enum type.
/// </summary>
public class EnumJsonConverterFactory : JsonConverterFactory
{
    /// <summary>
    /// Determines whether the factory can create a converter for the specified type.
    /// </summary>
    /// <param name="typeToConvert">The type to check.</param>
    /// <returns>True if the type is an enum, otherwise false.</returns>
    public override bool CanConvert(Type typeToConvert)
    {
        return typeToConvert.IsEnum;
    }

    /// <summary>
    /// Creates an EnumJsonConverter instance for the specified enum type.
    /// </summary>
    /// <param name="typeToConvert">The enum type to convert.</param>
    /// <param name="options">The JSON serializer options.</param>
    /// <returns>A JsonConverter instance for the specified enum type.</returns>
    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        var converterType = typeof(EnumJsonConverter<>).MakeGenericType(typeToConvert);
        return (JsonConverter)Activator.CreateInstance(converterType)!;
    }
}
