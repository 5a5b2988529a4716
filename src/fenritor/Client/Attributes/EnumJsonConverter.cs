using System.Text.Json;
using System.Text.Json.Serialization;

namespace fenritor.Client.Attributes;

/// <summary>
/// JSON converter for enums that can handle both numeric and string representations
/// </summary>
/// <typeparam name="TEnum">The enum type to convert</typeparam>
public class EnumJsonConverter<TEnum> : JsonConverter<TEnum>
    where TEnum : struct, Enum
{
    public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Handle numeric values
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out int numericValue))
        {
            var enumValue = (TEnum)Enum.ToObject(typeof(TEnum), numericValue);
            // IsDefined rejects combined flag values, so a flags enum cannot be read from a number
            // unless the exact value is declared.
            if (Enum.IsDefined(typeof(TEnum), enumValue))
                return enumValue;
            
            throw new JsonException($"'{numericValue}' is not a defined value of enum {typeof(TEnum).Name}.");
        }
        
        // Handle string values
        var stringValue = reader.GetString();
        if (string.IsNullOrEmpty(stringValue))
            return default(TEnum);
        
        // Try exact match first (case insensitive)
        if (Enum.TryParse<TEnum>(stringValue, true, out var result))
            return result;
        
        // Try converting snake_case to PascalCase
        var pascalCase = ToPascalCase(stringValue);
        // For example, "in_progress" becomes "InProgress".
        if (Enum.TryParse<TEnum>(pascalCase, true, out result))
            return result;
        
        throw new JsonException($"'{stringValue}' is not a recognized value of enum {typeof(TEnum).Name}.");
    }
    
    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
    {
        // Always write as snake_case string for consistency
        writer.WriteStringValue(ToSnakeCase(value.ToString()));
    }
    
    /// <summary>
    /// Converts PascalCase to snake_case
    /// </summary>
    private static string ToSnakeCase(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        
        // Convert PascalCase to snake_case
        return System.Text.RegularExpressions.Regex.Replace(
            value, 
            @"([a-z])([A-Z])", 
            "$1_$2"
        ).ToLowerInvariant();
    }
    
    /// <summary>
    /// Converts snake_case to PascalCase
    /// </summary>
    private static string ToPascalCase(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        
        // Split by underscore and convert each part to PascalCase
        var parts = value.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
        return string.Join("", parts.Select(p => 
            p.Length > 0 ? char.ToUpper(p[0]) + p.Substring(1).ToLower() : p));
    }
}

/// <summary>
/// JSON converter factory for enums that supports both numeric and string representations
/// </summary>
public class EnumJsonConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
    {
        return typeToConvert.IsEnum;
    }

    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        var converterType = typeof(EnumJsonConverter<>).MakeGenericType(typeToConvert);
        // Activator requires a public parameterless constructor on the converter, which
        // EnumJsonConverter has.
        return (JsonConverter)Activator.CreateInstance(converterType)!;
    }
}
