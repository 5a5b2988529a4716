using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using fenritor.Client.Attributes;

namespace fenritor.Client.Encryption;

/// <summary>
/// JSON converter that handles encryption/decryption of fields during serialization.
/// </summary>
/// <typeparam name="T">The type to convert.</typeparam>
public class EncryptedFieldJsonConverter<T> : JsonConverter<T> where T : class
{
    private readonly FieldEncryptionService _encryptionService;

    public EncryptedFieldJsonConverter(FieldEncryptionService encryptionService)
    {
        _encryptionService = encryptionService;
    }

    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Inner options have the encryption converters removed, so this call does not loop back
        // into Read.
        var result = JsonSerializer.Deserialize<T>(ref reader, CreateInnerOptions(options));
        // A JSON null gives null without decrypting.
        if (result == null) return null;

        // Decrypt any encrypted fields.
        return (T?)_encryptionService.DecryptObject(result);
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        var encryptedValue = (T?)_encryptionService.EncryptObject(value);
        // Serializes by runtime type, so derived-type properties are written too.
        JsonSerializer.Serialize(writer, encryptedValue, encryptedValue?.GetType() ?? typeof(T), CreateInnerOptions(options));
    }

    /// <summary>
    /// Copies the options without the encryption converters so the inner call does not re-enter this converter.
    /// </summary>
    private static JsonSerializerOptions CreateInnerOptions(JsonSerializerOptions options)
    {
        // Copying is needed because a live options instance cannot drop converters once used; this
        // copy is made on every call.
        var innerOptions = new JsonSerializerOptions(options);
        // Removal runs from the end so indexes stay valid.
        for (int i = innerOptions.Converters.Count - 1; i >= 0; i--)
        {
            if (innerOptions.Converters[i] is EncryptedFieldJsonConverterFactory or EncryptedFieldJsonConverter<T>)
                innerOptions.Converters.RemoveAt(i);
        }
        return innerOptions;
    }
}

/// <summary>
/// JSON converter factory that creates encrypted field converters for types with encrypted fields.
/// </summary>
public class EncryptedFieldJsonConverterFactory : JsonConverterFactory
{
    private readonly FieldEncryptionService _encryptionService;

    public EncryptedFieldJsonConverterFactory(FieldEncryptionService encryptionService)
    {
        _encryptionService = encryptionService;
    }

    public override bool CanConvert(Type typeToConvert)
    {
        // Structs are excluded, matching the class constraint on the converter.
        if (!typeToConvert.IsClass)
            return false;

        // Check if type has any encrypted fields.
        var properties = typeToConvert.GetProperties();
        // Uses GetProperties with default binding: public instance and static properties.
        return properties.Any(p => p.GetCustomAttribute<UniFieldAttribute>(false)?.IsEncrypted == true);
    }

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        var converterType = typeof(EncryptedFieldJsonConverter<>).MakeGenericType(typeToConvert);
        return (JsonConverter)Activator.CreateInstance(converterType, _encryptionService)!;
    }
}
