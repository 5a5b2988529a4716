using Microsoft.Extensions.Logging;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using fenritor.Client.Attributes;

namespace fenritor.Client.Encryption;

/// <summary>
/// Field-level encryption service
/// </summary>
public class FieldEncryptionService : IDisposable
{
    private readonly ILogger<FieldEncryptionService>? _logger;
    private readonly byte[] _masterKey;
    private bool _disposed = false;

    // Envelope format versions.
    //   v1 used a static AES key derived as HMAC-SHA256(master, "collection:property") and no AAD,
    //   so a ciphertext was not bound to its field. Kept read-only so existing v1 envelopes still
    //   decrypt.
    //   v2 derives a domain-separated key per (collection, field) through HKDF-SHA256 (master key
    //   as IKM, empty salt, "fenritor field key" + collection + field as info) and binds the value
    //   to its field via an AAD holding "fenritor field value" + collection + field. Every call
    //   uses a fresh 12-byte random nonce.
    // The HKDF info and the AAD both consist of length-prefixed strings: a 4-byte big-endian length
    // of the UTF-8 bytes followed by the bytes (see Context/AssociatedData below).
    private const byte FormatVersion = 2;
    private const byte LegacyFormatVersion = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    // Cached encryption keys keyed by envelope version, collection and field so a v1 and a v2 key
    // for the same (collection, field) never collide. ConcurrentDictionary is internally
    // thread-safe, so the enumeration is safe under concurrent encryption/decryption.
    private readonly ConcurrentDictionary<(byte Version, string CollectionName, string FieldName), byte[]> _encryptionKeys = [];
    private readonly ConcurrentDictionary<Type, PropertyEncryptionInfo[]> _propertyCache = [];
    private readonly ConcurrentDictionary<Type, TypeEncryptionMetadata> _typeMetadataCache = [];

    /// <summary>
    /// Initializes a new instance of the <see cref="FieldEncryptionService"/> class.
    /// </summary>
    /// <param name="masterKey">Master key for encryption (32 bytes for AES-256)</param>
    /// <param name="logger">Logger</param>
    public FieldEncryptionService(byte[] masterKey, ILogger<FieldEncryptionService>? logger = null)
    {
        // A 32-byte key is required because both derivations feed a 256-bit AES-GCM key; null or
        // any other length is rejected before anything is copied.
        if (masterKey == null || masterKey.Length != 32)
        {
            throw new ArgumentException("Master key must be 32 bytes for AES-256", nameof(masterKey));
        }

        // The key is copied so Dispose can clear this instance's bytes without touching the
        // caller's array, and later changes to the caller's array have no effect here.
        _masterKey = new byte[masterKey.Length];
        Array.Copy(masterKey, _masterKey, masterKey.Length);
        _logger = logger;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FieldEncryptionService"/> class.
    /// </summary>
    /// <param name="masterKeyBase64">Base64 representation of the master key</param>
    /// <param name="logger">Logger</param>
    public FieldEncryptionService(string masterKeyBase64, ILogger<FieldEncryptionService>? logger = null)
        : this(Convert.FromBase64String(masterKeyBase64), logger)
    {
    }

    /// <summary>
    /// Derives (and caches) the key for a collection and field using HKDF-SHA256 keyed by the
    /// master key.
    /// </summary>
    /// <param name="collectionName">Collection name</param>
    /// <param name="fieldName">Property/field name on the entity type</param>
    /// <returns>32-byte encryption key</returns>
    public byte[] GetFieldKey(string collectionName, string fieldName)
    {
        // Key type differs per version so caching a v1 key can never collide with a v2 key for the
        // same (collection, field). GetOrAdd runs the factory outside the lock, so concurrent
        // callers may each derive an equal key and the first one cached wins; contents are the
        // same either way.
        return _encryptionKeys.GetOrAdd(
            (FormatVersion, collectionName, fieldName),
            key => HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                _masterKey,
                32,
                Array.Empty<byte>(), // empty (unsalted) HKDF salt
                Context("fenritor field key", key.CollectionName, key.FieldName)));
    }

    /// <summary>
    /// Static v1 key derivation: HMAC-SHA256(master, "collection:property"). Kept only for
    /// decrypting v1 envelopes; all new writes use the HKDF key derivation in
    /// <see cref="GetFieldKey"/>.
    /// </summary>
    /// <param name="collectionName">Collection name</param>
    /// <param name="propertyName">Property name</param>
    /// <returns>32-byte encryption key</returns>
    private byte[] GetLegacyFieldKey(string collectionName, string propertyName)
    {
        return _encryptionKeys.GetOrAdd(
            (LegacyFormatVersion, collectionName, propertyName),
            key =>
            {
                using var hmac = new HMACSHA256(_masterKey);
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(key.Item2 + ":" + key.Item3));
            });
    }

    /// <summary>
    /// Combines a purpose tag with length-prefixed collection and field names; used as the HKDF
    /// info input for key derivation and, with a different tag, as the AES-GCM AAD. Length
    /// prefixing keeps two different (collection, field) pairs from ever producing the same
    /// bytes by concatenation, e.g. ("a","b/c") vs ("a/b","c").
    /// </summary>
    private static byte[] Context(string purpose, string collectionName, string fieldName)
    {
        using var stream = new MemoryStream();
        Span<byte> prefix = stackalloc byte[4];
        foreach (var text in new[] { purpose, collectionName, fieldName })
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            BinaryPrimitives.WriteInt32BigEndian(prefix, bytes.Length);
            stream.Write(prefix);
            stream.Write(bytes);
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Binds a v2 ciphertext to the exact field it encrypts, preventing replay of one field's
    /// ciphertext under a different field name on the same collection.
    /// </summary>
    private static byte[] AssociatedData(PropertyEncryptionInfo info) =>
        Context("fenritor field value", info.CollectionName, FieldOf(info));

    /// <summary>
    /// An empty FieldName falls back to PropertyName. Encrypt and decrypt must both resolve the
    /// name this way for the key and AAD to match.
    /// </summary>
    private static string FieldOf(PropertyEncryptionInfo info) =>
        !string.IsNullOrEmpty(info.FieldName) ? info.FieldName : info.PropertyName;

    /// <summary>
    /// Encrypts a field value
    /// </summary>
    /// <param name="value">Value to encrypt</param>
    /// <param name="propertyInfo">Property information</param>
    /// <returns>Base64 encoded encrypted value</returns>
    public string EncryptField(object? value, PropertyEncryptionInfo propertyInfo)
    {
        // Null and empty strings both become an empty string. DecryptField then returns null for
        // it, so an empty string reads back as null.
        if (value == null)
            return string.Empty;

        if (value is string svalue && string.IsNullOrEmpty(svalue))
            return string.Empty;

        try
        {
            var key = GetFieldKey(propertyInfo.CollectionName, FieldOf(propertyInfo));
            var plaintext = ConvertValueToBytes(value, propertyInfo.PropertyType);
            var nonce = new byte[NonceSize];
            RandomNumberGenerator.Fill(nonce);
            // GCM adds no padding, so the ciphertext is exactly as long as the plaintext.
            var ciphertext = new byte[plaintext.Length];
            var tag = new byte[TagSize];
            using (var aes = new AesGcm(key, TagSize))
            {
                aes.Encrypt(nonce, plaintext, ciphertext, tag, AssociatedData(propertyInfo));
            }

            // v2 envelope: [version:1][nonce:12][ciphertext][tag:16], base64-encoded
            var encrypted = new byte[1 + NonceSize + ciphertext.Length + TagSize];
            // The version byte is written first because DecryptField uses it to pick the key and
            // AAD.
            encrypted[0] = FormatVersion;
            Buffer.BlockCopy(nonce, 0, encrypted, 1, NonceSize);
            Buffer.BlockCopy(ciphertext, 0, encrypted, 1 + NonceSize, ciphertext.Length);
            Buffer.BlockCopy(tag, 0, encrypted, 1 + NonceSize + ciphertext.Length, TagSize);

            return Convert.ToBase64String(encrypted);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to encrypt field {Collection}.{Property}",
                propertyInfo.CollectionName, propertyInfo.PropertyName);
            // The exception is rethrown after logging, so callers always see the failure and never
            // get a partial envelope.
            throw;
        }
    }

    /// <summary>
    /// Decrypts a field value
    /// </summary>
    /// <param name="encryptedValue">Encrypted value</param>
    /// <param name="propertyInfo">Property information</param>
    /// <returns>Decrypted value</returns>
    public object? DecryptField(string? encryptedValue, PropertyEncryptionInfo propertyInfo)
    {
        if (string.IsNullOrEmpty(encryptedValue))
            return null;

        try
        {
            var encryptedData = Convert.FromBase64String(encryptedValue);
            // The minimum envelope is 1 + 12 + 16 = 29 bytes, which is an empty ciphertext.
            // Anything shorter cannot hold a version, nonce and tag.
            if (encryptedData.Length < 1 + NonceSize + TagSize)
                throw new FormatException("Invalid encrypted field envelope: too short.");

            // v1 envelopes carry no AAD, so they are not bound to their field.
            var version = encryptedData[0];
            byte[] key;
            byte[]? associatedData;
            switch (version)
            {
                case LegacyFormatVersion:
                    // v1 keys are derived from the property name, not the field name, so a v1
                    // value keeps decrypting only while the C# property name is unchanged.
                    key = GetLegacyFieldKey(propertyInfo.CollectionName, propertyInfo.PropertyName);
                    associatedData = null;
                    break;
                case FormatVersion:
                    // v2 keys and AAD come from FieldOf, so renaming the field name, or the
                    // property when no field name is set, makes earlier v2 values fail
                    // authentication.
                    key = GetFieldKey(propertyInfo.CollectionName, FieldOf(propertyInfo));
                    associatedData = AssociatedData(propertyInfo);
                    break;
                default:
                    throw new NotSupportedException(
                        $"Encrypted field envelope has format version {version}, but this client supports versions {LegacyFormatVersion} and {FormatVersion}.");
            }

            var nonce = new byte[NonceSize];
            Buffer.BlockCopy(encryptedData, 1, nonce, 0, NonceSize);
            // For example, a 45-byte envelope yields 45 - 1 - 12 - 16 = 16 bytes of ciphertext.
            var ciphertext = new byte[encryptedData.Length - 1 - NonceSize - TagSize];
            Buffer.BlockCopy(encryptedData, 1 + NonceSize, ciphertext, 0, ciphertext.Length);
            var tag = new byte[TagSize];
            Buffer.BlockCopy(encryptedData, 1 + NonceSize + ciphertext.Length, tag, 0, TagSize);
            var plaintext = new byte[ciphertext.Length];
            using (var aes = new AesGcm(key, TagSize))
            {
                // Decrypt throws when the tag does not match. That covers a wrong key, a different
                // collection or field in the AAD, and altered bytes. The catch below logs and
                // rethrows it.
                aes.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
            }

            // Convert back to target type
            return ConvertBytesToValue(plaintext, propertyInfo.PropertyType);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to decrypt field {Collection}.{Property}",
                propertyInfo.CollectionName, propertyInfo.PropertyName);
            throw;
        }
    }

    /// <summary>
    /// Encrypts all encrypted fields in an object
    /// </summary>
    /// <param name="obj">Object to process</param>
    /// <returns>Object with encrypted fields</returns>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull("obj")]
    public object? EncryptObject(object? obj)
    {
        if (obj == null)
            return null;

        var objType = obj.GetType();
        var metadata = GetTypeMetadata(objType);

        if (metadata.EncryptedByName.Count == 0)
            return obj; // No encrypted properties

        // A public parameterless constructor is required. Properties without both a getter and a
        // setter are not copied, so they keep the new instance's defaults.
        var encryptedObj = Activator.CreateInstance(objType)
            ?? throw new InvalidOperationException($"Cannot create an instance of {objType.Name}.");

        foreach (var prop in metadata.Properties)
        {
            if (prop.CanRead && prop.CanWrite)
            {
                if (metadata.EncryptedByName.TryGetValue(prop.Name, out var propInfo))
                {
                    // Field marked for encryption
                    var currentValue = prop.GetValue(obj);
                    var encryptedValue = EncryptField(currentValue, propInfo);
                    // The property is set to a base64 string, so every encrypted property must be
                    // typed to accept a string or SetValue throws.
                    prop.SetValue(encryptedObj, encryptedValue);
                }
                else
                {
                    // Not encrypted field, copy as-is
                    var currentValue = prop.GetValue(obj);
                    prop.SetValue(encryptedObj, currentValue);
                }
            }
        }

        return encryptedObj;
    }

    /// <summary>
    /// Decrypts all encrypted fields in an object
    /// </summary>
    /// <param name="obj">Object to process</param>
    /// <returns>Object with decrypted fields</returns>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull("obj")]
    public object? DecryptObject(object? obj)
    {
        if (obj == null)
            return null;

        var objType = obj.GetType();
        var metadata = GetTypeMetadata(objType);

        if (metadata.EncryptedByName.Count == 0)
            return obj; // No encrypted properties

        var decryptedObj = Activator.CreateInstance(objType)
            ?? throw new InvalidOperationException($"Cannot create an instance of {objType.Name}.");

        foreach (var prop in metadata.Properties)
        {
            if (prop.CanRead && prop.CanWrite)
            {
                if (metadata.EncryptedByName.TryGetValue(prop.Name, out var propInfo))
                {
                    // Field marked for encryption
                    var encryptedValue = prop.GetValue(obj) as string;
                    var decryptedValue = DecryptField(encryptedValue, propInfo);
                    prop.SetValue(decryptedObj, decryptedValue);
                }
                else
                {
                    // Not encrypted field, copy as-is
                    var currentValue = prop.GetValue(obj);
                    prop.SetValue(decryptedObj, currentValue);
                }
            }
        }

        return decryptedObj;
    }

    /// <summary>
    /// Caches the encryptable shape of a type: its property set plus the encrypted properties
    /// keyed by property name, so per-object processing is a dictionary lookup instead of a
    /// linear reflection-metadata scan over every property.
    /// </summary>
    private TypeEncryptionMetadata GetTypeMetadata(Type type)
    {
        return _typeMetadataCache.GetOrAdd(type, t =>
        {
            var properties = t.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // ToDictionary throws if two encrypted properties share a name, for example when a
            // derived type hides a base property with new.
            var byName = GetEncryptedProperties(t).ToDictionary(e => e.PropertyName);
            return new TypeEncryptionMetadata(properties, byName);
        });
    }
    
    /// <summary>
    /// Gets properties marked for encryption
    /// </summary>
    /// <param name="type">Type to analyze</param>
    /// <returns>Array of property encryption information</returns>
    public PropertyEncryptionInfo[] GetEncryptedProperties(Type type)
    {
        return _propertyCache.GetOrAdd(type, t =>
        {
            var properties = t.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var encryptedProperties = new List<PropertyEncryptionInfo>();

            var collectionAttribute = t.GetCustomAttributes(typeof(UniCollectionAttribute), false)
                .FirstOrDefault() as UniCollectionAttribute;
            // Without a UniCollectionAttribute the type name is used, so renaming the class
            // changes keys and AAD for all its encrypted fields.
            var collectionName = collectionAttribute?.Name ?? t.Name;

            foreach (var prop in properties)
            {
                var uniFieldAttribute = prop.GetCustomAttributes(typeof(UniFieldAttribute), false)
                    .FirstOrDefault() as UniFieldAttribute;

                if (uniFieldAttribute?.IsEncrypted == true)
                {
                    encryptedProperties.Add(new PropertyEncryptionInfo
                    {
                        PropertyName = prop.Name,
                        PropertyType = prop.PropertyType,
                        CollectionName = collectionName,
                        FieldName = uniFieldAttribute.Name ?? prop.Name
                    });
                }
            }

            return encryptedProperties.ToArray();
        });
    }

    #region Private Methods

    /// <summary>
    /// Converts value to bytes
    /// </summary>
    private byte[] ConvertValueToBytes(object value, Type valueType)
    {
        // A byte array is used as is, without a copy.
        if (value is byte[] bytes)
            return bytes;

        if (value is string str)
            return Encoding.UTF8.GetBytes(str);

        // Serialize other types to JSON
        var json = System.Text.Json.JsonSerializer.Serialize(value);
        return Encoding.UTF8.GetBytes(json);
    }

    /// <summary>
    /// Converts bytes to value
    /// </summary>
    private object? ConvertBytesToValue(byte[] bytes, Type targetType)
    {
        if (targetType == typeof(byte[]))
            return bytes;

        if (targetType == typeof(string))
            return Encoding.UTF8.GetString(bytes);

        // Try to deserialize JSON
        try
        {
            var json = Encoding.UTF8.GetString(bytes);
            return System.Text.Json.JsonSerializer.Deserialize(json, targetType);
        }
        catch
        {
            // If failed, return as string
            return Encoding.UTF8.GetString(bytes);
        }
    }

    /// <summary>
    /// Releases resources
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            // Clear sensitive data from memory
            Array.Clear(_masterKey, 0, _masterKey.Length);

            // Cached v1 and v2 keys are cleared in place. Later calls can still get these cleared
            // arrays from the cache, because the dictionary is not emptied.
            foreach (var key in _encryptionKeys.Values)
            {
                Array.Clear(key, 0, key.Length);
            }

            // _propertyCache holds only reflection metadata (no key material), so it needs no scrubbing.

            _disposed = true;
        }
    }

    #endregion
}

/// <summary>
/// Per-type encryption metadata: the type's public instance properties (for the per-object
/// copy) and its encrypted properties keyed by property name (for constant-time lookup instead
/// of a linear scan), both resolved once and cached per type.
/// </summary>
internal sealed record TypeEncryptionMetadata(
    System.Reflection.PropertyInfo[] Properties,
    Dictionary<string, PropertyEncryptionInfo> EncryptedByName);
