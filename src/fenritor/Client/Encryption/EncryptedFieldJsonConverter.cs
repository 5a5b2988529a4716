/*
 * Connects a FieldEncryptionService to System.Text.Json. The factory accepts class types that have
 * at least one public instance property whose own UniFieldAttribute has IsEncrypted set. For each
 * such type it builds a closed EncryptedFieldJsonConverter<T> through reflection and passes its
 * service along. On read, the converter deserializes the value and passes any non-null result to
 * DecryptObject. On write, it passes the value to EncryptObject and serializes whatever comes
 * back.
 */
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using fenritor.Client.Attributes;
using fenritor.Client;
using fenritor.Models;

namespace fenritor.Client.Encryption;

#pragma warning disable CS0618 // Type or member is obsolete

/// <summary>
/// Custom JsonConverter that encrypts/decrypts fields marked with IsEncrypted = true.
/// </summary>
[Obsolete("Fields were never encrypted through this converter. Use new UniFieldJsonConverterFactory(encryptionService) instead.", error: true)]
public class EncryptedFieldJsonConverter<T> : JsonConverter<T> where T : class
{
    /// <summary>
    /// Received from the factory that built this converter, so every converter the factory creates
    /// shares this one service instance.
    /// </summary>
    private readonly FieldEncryptionService _encryptionService;

    public EncryptedFieldJsonConverter(FieldEncryptionService encryptionService)
    {
        _encryptionService = encryptionService;
    }

    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Deserialize normally first
        var value = JsonSerializer.Deserialize<T>(ref reader, options);

        // A JSON null deserializes to null, which is returned without calling the service.
        if (value != null)
        {
            // Decrypt encrypted fields after deserialization
            return (T)_encryptionService.DecryptObject(value);
        }

        return value;
    }

    /// <summary>
    /// The object returned by EncryptObject is serialized by its runtime type, or by T if it is
    /// null, so properties of a derived type are kept rather than cut down to T's declared shape.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        // Encrypt fields before serialization
        var encryptedValue = (T)_encryptionService.EncryptObject(value);

        // Serialize normally
        JsonSerializer.Serialize(writer, encryptedValue, encryptedValue?.GetType() ?? typeof(T), options);
    }
}

/// <summary>
/// JsonConverterFactory for creating EncryptedFieldJsonConverter instances.
/// </summary>
[Obsolete("Fields were never encrypted through this converter. Use new UniFieldJsonConverterFactory(encryptionService) instead.", error: true)]
public class EncryptedFieldJsonConverterFactory : JsonConverterFactory
{
    internal const string ObsoleteMessage = "Fields were never encrypted through this converter. Use new UniFieldJsonConverterFactory(encryptionService) instead.";

    private readonly FieldEncryptionService _encryptionService;

    public EncryptedFieldJsonConverterFactory(FieldEncryptionService encryptionService)
    {
        _encryptionService = encryptionService;
    }

    /// <summary>
    /// Value types and interfaces are rejected before any reflection runs. A class qualifies once
    /// any single property is marked encrypted.
    /// </summary>
    public override bool CanConvert(Type typeToConvert)
    {
        // Only convert classes that have encrypted fields
        if (!typeToConvert.IsClass)
            return false;

        // Check if type has any encrypted fields
        var properties = typeToConvert.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var property in properties)
        {
            // Inherited attributes are ignored (inherit false), and a property with no
            // UniFieldAttribute counts as not encrypted.
            if (property.GetCustomAttribute<UniFieldAttribute>(false)?.IsEncrypted ?? false)
            {
                return true;
            }
        }

        return false;
    }

    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        var converterType = typeof(EncryptedFieldJsonConverter<>).MakeGenericType(typeToConvert);
        // Closes the open generic over the requested type, so a request for an Order class yields
        // EncryptedFieldJsonConverter<Order>, built through its constructor that takes this
        // factory's service.
        return (JsonConverter?)Activator.CreateInstance(converterType, _encryptionService);
    }
}
