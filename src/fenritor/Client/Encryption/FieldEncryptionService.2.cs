using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using fenritor.Client.Attributes;

namespace fenritor.Client.Encryption;

/// <summary>
/// Provides field-level encryption and decryption capabilities matching the server implementation.
/// Uses AES-GCM authenticated encryption with deterministic per-field keys derived from a master key.
/// </summary>
/// <remarks>
/// <para>
/// <b>Wire format (v1)</b> — the stored/transmitted value is a standard Base-64 string of:
/// </para>
/// <code>
/// [1 byte version = 0x01][12 bytes nonce][N bytes ciphertext][16 bytes AEAD tag]
/// </code>
/// <para>
/// <b>Key derivation</b>: per-field key = HMAC-SHA256(masterKey, collectionName + ":" + fieldName).
/// All derived keys are 32 bytes (AES-256).
/// </para>
/// <para>
/// <b>Thread safety</b>: Methods are safe for concurrent use except <see cref="Dispose"/>.
/// Do not call <see cref="Dispose"/> concurrently with any other method.
/// </para>
/// <para>
/// <b>Interoperability</b>: The wire format is intentionally frozen. Any change to field layout,
/// nonce/tag sizes, version byte, or key-derivation inputs requires a version bump and a coordinated
/// rollout of the decryptor before the encryptor is updated.
/// </para>
/// </remarks>
public class FieldEncryptionService : IDisposable
{
    /// <summary>
    /// Written as the first envelope byte and checked on decrypt; any other value makes
    /// DecryptField throw NotSupportedException.
    /// </summary>
    private const byte FormatVersion = 1;
    /// <summary>
    /// 12 bytes is the nonce size AES-GCM is built around; the envelope offsets below all assume
    /// it.
    /// </summary>
    private const int NonceSize = 12;
    /// <summary>
    /// 16-byte tag: passed to the AesGcm constructor and used for the tag slot, so both sides must
    /// agree on it.
    /// </summary>
    private const int TagSize = 16;

    private readonly byte[] _masterKey;
    /// <summary>
    /// Keyed by "collection.field"; each entry is a 32-byte HMAC output that Dispose zeroes.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> _encryptionKeys = new();
    /// <summary>
    /// Per-type cache of encrypted-property lists, filled once per type and shared across threads.
    /// </summary>
    private readonly ConcurrentDictionary<Type, PropertyEncryptionInfo[]> _propertyCache = new();
    private readonly ConcurrentDictionary<Type, TypeEncryptionMetadata> _typeMetadataCache = new();
    private readonly ILogger<FieldEncryptionService>? _logger;
    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="FieldEncryptionService"/> class.
    /// </summary>
    /// <param name="masterKey">The master encryption key (must be 32 bytes for AES-256). The internal copy is zeroed on <see cref="Dispose"/>, but the caller retains responsibility for the original array.</param>
    /// <param name="logger">Optional logger. Decryption failures are logged and re-thrown to prevent storing incorrect ciphertext as plaintext.</param>
    /// <exception cref="ArgumentException">Thrown when master key is not exactly 32 bytes.</exception>
    public FieldEncryptionService(byte[] masterKey, ILogger<FieldEncryptionService>? logger = null)
    {
        // A null key fails here with ArgumentException rather than NullReferenceException, since
        // the length check short-circuits.
        if (masterKey == null || masterKey.Length != 32)
            throw new ArgumentException("Master key must be 32 bytes for AES-256", nameof(masterKey));

        // Defensive copy; zeroed on disposal — caller still owns the original array.
        _masterKey = new byte[masterKey.Length];
        Array.Copy(masterKey, _masterKey, masterKey.Length);
        _logger = logger;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FieldEncryptionService"/> class.
    /// </summary>
    /// <param name="masterKeyBase64">The master encryption key as a Base-64 string (must decode to 32 bytes).</param>
    /// <param name="logger">Optional logger.</param>
    /// <exception cref="ArgumentException">Thrown when master key decodes to something other than 32 bytes.</exception>
    /// <exception cref="FormatException">Thrown when the master key is not valid Base-64.</exception>
    public FieldEncryptionService(string masterKeyBase64, ILogger<FieldEncryptionService>? logger = null)
        : this(Convert.FromBase64String(masterKeyBase64), logger)
    {
    }

    /// <summary>
    /// Gets the deterministic encryption key for a specific collection and field.
    /// </summary>
    /// <param name="collectionName">The collection name.</param>
    /// <param name="fieldName">The field name.</param>
    /// <returns>A 32-byte AES-256 encryption key.</returns>
    /// <remarks>
    /// Derives a unique key using HMAC-SHA256(masterKey, collectionName + ":" + fieldName).
    /// Keys are cached per collection/field combination. Designed for queryable (deterministic)
    /// encryption — same inputs always produce the same key.
    /// </remarks>
    public byte[] GetFieldKey(string collectionName, string fieldName)
    {
        // The cache key uses '.' while the HMAC input uses ':', so the two strings differ; only
        // the HMAC input affects the derived key.
        string cacheKey = $"{collectionName}.{fieldName}";
        // GetOrAdd may run the factory more than once under contention; both runs give the same
        // bytes, so either result is fine.
        return _encryptionKeys.GetOrAdd(cacheKey, _ =>
        {
            // HMACSHA256 is not thread-safe, so a new instance is made per derivation instead of
            // sharing one.
            using var hmac = new HMACSHA256(_masterKey);
            byte[] keyData = Encoding.UTF8.GetBytes($"{collectionName}:{fieldName}");
            // HMAC-SHA256 output is 32 bytes, exactly an AES-256 key.
            return hmac.ComputeHash(keyData);
        });
    }

    /// <summary>
    /// Encrypts a field value using AES-GCM with a per-field derived key.
    /// </summary>
    /// <param name="value">The plaintext value to encrypt. Null returns empty string; empty string returns empty string (no ciphertext emitted).</param>
    /// <param name="propertyInfo">Metadata about the property being encrypted.</param>
    /// <returns>A Base-64 encoded string containing version + nonce + ciphertext + authentication tag, or empty string if <paramref name="value"/> is null or empty.</returns>
    /// <exception cref="CryptographicException">Thrown when encryption fails.</exception>
    public string EncryptField(object value, PropertyEncryptionInfo propertyInfo)
    {
        // Null and "" both map to "", so after a round trip both come back as null from
        // DecryptField.
        if (value == null)
            return string.Empty;

        if (value is string str && string.IsNullOrEmpty(str))
            return string.Empty;

        try
        {
            // The key comes from PropertyName, not FieldName, so renaming a C# property changes
            // the key even when the stored field name stays the same.
            byte[] key = GetFieldKey(propertyInfo.CollectionName, propertyInfo.PropertyName);
            byte[] plaintextBytes = ConvertValueToBytes(value, propertyInfo.PropertyType);

            byte[] nonce = new byte[NonceSize];
            // A fresh random nonce per call makes the ciphertext differ each time, even for equal
            // plaintexts under the same key.
            RandomNumberGenerator.Fill(nonce);

            // GCM is a stream mode: ciphertext length equals plaintext length, so "abc" gives 3 +
            // 29 = 32 envelope bytes.
            byte[] ciphertext = new byte[plaintextBytes.Length];
            byte[] tag = new byte[TagSize];

            using (var aesGcm = new AesGcm(key, TagSize))
            {
                aesGcm.Encrypt(nonce, plaintextBytes, ciphertext, tag);
            }

            // Envelope: [1-byte version][12-byte nonce][N-byte ciphertext][16-byte tag]
            byte[] envelope = new byte[1 + NonceSize + ciphertext.Length + TagSize];
            envelope[0] = FormatVersion;
            Buffer.BlockCopy(nonce, 0, envelope, 1, NonceSize);
            Buffer.BlockCopy(ciphertext, 0, envelope, 1 + NonceSize, ciphertext.Length);
            Buffer.BlockCopy(tag, 0, envelope, 1 + NonceSize + ciphertext.Length, TagSize);

            return Convert.ToBase64String(envelope);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to encrypt field {Collection}.{Property}",
                propertyInfo.CollectionName, propertyInfo.PropertyName);
            // The exception is rethrown after logging so the caller never gets a partial or empty
            // value.
            throw;
        }
    }

    /// <summary>
    /// Decrypts a field value using AES-GCM with a per-field derived key.
    /// </summary>
    /// <param name="encryptedValue">The Base-64 envelope from <see cref="EncryptField(object,PropertyEncryptionInfo)"/>. Null or empty returns null.</param>
    /// <param name="propertyInfo">Metadata about the property being decrypted.</param>
    /// <returns>The decrypted value, or null if input was null or empty.</returns>
    /// <exception cref="FormatException">Thrown when the envelope is structurally invalid (not Base-64 or too short).</exception>
    /// <exception cref="CryptographicException">Thrown when decryption fails due to wrong key, tampered ciphertext, or authentication failure.</exception>
    /// <exception cref="NotSupportedException">Thrown when the read format version is not supported by this client build.</exception>
    public object? DecryptField(string? encryptedValue, PropertyEncryptionInfo propertyInfo)
    {
        // An empty string is what EncryptField emits for null or "", so it maps back to null.
        if (string.IsNullOrEmpty(encryptedValue))
            return null;

        try
        {
            byte[] envelope = Convert.FromBase64String(encryptedValue);

            // Envelope minimum: 1 version + 12 nonce + 16 tag = 29 bytes.
            if (envelope.Length < 1 + NonceSize + TagSize)
                throw new FormatException("Invalid encrypted field envelope: too short.");

            // The version is checked before any key work, so an unknown format fails fast with
            // NotSupportedException.
            byte version = envelope[0];
            if (version != FormatVersion)
                throw new NotSupportedException($"Encrypted field envelope has format version {version}, but this client only supports version {FormatVersion}.");

            byte[] key = GetFieldKey(propertyInfo.CollectionName, propertyInfo.PropertyName);

            byte[] nonce = new byte[NonceSize];
            Buffer.BlockCopy(envelope, 1, nonce, 0, NonceSize);

            // Example: a 32-byte envelope leaves 32 - 1 - 12 - 16 = 3 ciphertext bytes; the length
            // check above keeps this at 0 or more.
            int ciphertextLength = envelope.Length - 1 - NonceSize - TagSize;
            byte[] ciphertext = new byte[ciphertextLength];
            Buffer.BlockCopy(envelope, 1 + NonceSize, ciphertext, 0, ciphertextLength);

            byte[] tag = new byte[TagSize];
            Buffer.BlockCopy(envelope, 1 + NonceSize + ciphertextLength, tag, 0, TagSize);

            byte[] plaintextBytes = new byte[ciphertext.Length];

            using (var aesGcm = new AesGcm(key, TagSize))
            {
                // Throws on a wrong key or altered bytes, since the tag covers the whole
                // ciphertext; no plaintext is returned then.
                aesGcm.Decrypt(nonce, ciphertext, tag, plaintextBytes);
            }

            // Runs inside the try, so a conversion failure is logged the same way as a crypto
            // failure.
            return ConvertBytesToValue(plaintextBytes, propertyInfo.PropertyType);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to decrypt field {Collection}.{Property}",
                propertyInfo.CollectionName, propertyInfo.PropertyName);
            throw;
        }
    }

    /// <summary>
    /// Encrypts all encryptable fields on an object before serialization.
    /// </summary>
    /// <param name="obj">The object with fields to encrypt.</param>
    /// <returns>A new instance with encrypted fields, or the original object if it has no encrypted fields.</returns>
    /// <exception cref="InvalidOperationException">Thrown when an instance cannot be created for the object's type.</exception>
    /// <exception cref="CryptographicException">Thrown when any field encryption fails.</exception>
    /// <remarks>
    /// Only properties marked with <see cref="UniFieldAttribute"/> where <c>IsEncrypted = true</c> are processed.
    /// All other properties are copied unchanged.
    /// </remarks>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(obj))]
    public object? EncryptObject(object? obj)
    {
        if (obj == null)
            return null;

        var type = obj.GetType();
        var metadata = GetTypeMetadata(type);

        // Types without encrypted fields are returned as the same instance, not copied.
        if (metadata.EncryptedByName.Count == 0)
            return obj;

        // Needs a public parameterless constructor; properties are copied one by one onto the new
        // instance.
        var encryptedObj = Activator.CreateInstance(type) ?? throw new InvalidOperationException($"Cannot create an instance of {type.Name}.");

        foreach (var prop in metadata.Properties)
        {
            // Read-only or write-only properties are skipped and keep their default on the copy,
            // so they are lost.
            if (!prop.CanRead || !prop.CanWrite)
                continue;

            if (metadata.EncryptedByName.TryGetValue(prop.Name, out var encInfo))
            {
                var value = prop.GetValue(obj);
                // The result is a string, so SetValue only works if the property type accepts a
                // string; otherwise it throws.
                var encryptedValue = EncryptField(value!, encInfo);
                prop.SetValue(encryptedObj, encryptedValue);
            }
            else
            {
                var value = prop.GetValue(obj);
                prop.SetValue(encryptedObj, value);
            }
        }

        return encryptedObj;
    }

    /// <summary>
    /// Decrypts all encrypted fields on an object after deserialization.
    /// </summary>
    /// <param name="obj">The object with fields to decrypt.</param>
    /// <returns>A new instance with decrypted fields, or the original object if it has no encrypted fields.</returns>
    /// <exception cref="InvalidOperationException">Thrown when an instance cannot be created for the object's type.</exception>
    /// <exception cref="CryptographicException">Thrown when any field decryption fails (tampering, wrong key, corrupted ciphertext).</exception>
    /// <exception cref="FormatException">Thrown when an encrypted field envelope is structurally invalid.</exception>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(obj))]
    public object? DecryptObject(object? obj)
    {
        if (obj == null)
            return null;

        var type = obj.GetType();
        var metadata = GetTypeMetadata(type);

        if (metadata.EncryptedByName.Count == 0)
            return obj;

        var decryptedObj = Activator.CreateInstance(type) ?? throw new InvalidOperationException($"Cannot create an instance of {type.Name}.");

        foreach (var prop in metadata.Properties)
        {
            if (!prop.CanRead || !prop.CanWrite)
                continue;

            if (metadata.EncryptedByName.TryGetValue(prop.Name, out var encInfo))
            {
                // A non-string value becomes null via 'as' and decrypts to null.
                var value = prop.GetValue(obj) as string;
                var decryptedValue = DecryptField(value, encInfo);
                prop.SetValue(decryptedObj, decryptedValue);
            }
            else
            {
                var value = prop.GetValue(obj);
                prop.SetValue(decryptedObj, value);
            }
        }

        return decryptedObj;
    }

    /// <summary>
    /// Gets type metadata for encryption, caching properties and encryption info together.
    /// </summary>
    /// <remarks>
    /// Returned instances are cached per type and **must be treated as read-only** by callers.
    /// Mutating the returned dictionary or array will shape other threads' behavior — treat as immutable.
    /// </remarks>
    private TypeEncryptionMetadata GetTypeMetadata(Type type)
    {
        return _typeMetadataCache.GetOrAdd(type, t =>
        {
            var properties = t.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // ToDictionary throws on duplicate PropertyName; public instance properties normally
            // have unique names unless one hides another with 'new'.
            var encryptedByName = GetEncryptedProperties(t)
                .ToDictionary(e => e.PropertyName);
            return new TypeEncryptionMetadata(properties, encryptedByName);
        });
    }

    /// <summary>
    /// Discovers properties marked with <see cref="UniFieldAttribute"/> that declare <c>IsEncrypted = true</c>.
    /// </summary>
    /// <remarks>
    /// Returned arrays are cached and **must be treated as immutable** by callers.
    /// Mutating the cached array contents will shape other threads' behavior.
    /// </remarks>
    public PropertyEncryptionInfo[] GetEncryptedProperties(Type type)
    {
        return _propertyCache.GetOrAdd(type, t =>
        {
            var properties = t.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var encryptedProperties = new List<PropertyEncryptionInfo>();

            // Uses the attribute Name when present, else the class name; this sets the collection
            // part of every field key.
            var collectionAttr = t.GetCustomAttributes(typeof(UniCollectionAttribute), false)
                .FirstOrDefault() as UniCollectionAttribute;
            var collectionName = collectionAttr?.Name ?? t.Name;

            foreach (var prop in properties)
            {
                var attr = prop.GetCustomAttributes(typeof(UniFieldAttribute), false)
                    .FirstOrDefault() as UniFieldAttribute;

                // Only the attribute declared directly on the property counts (inherit: false).
                if (attr != null && attr.IsEncrypted)
                {
                    encryptedProperties.Add(new PropertyEncryptionInfo
                    {
                        PropertyName = prop.Name,
                        PropertyType = prop.PropertyType,
                        CollectionName = collectionName,
                        FieldName = attr.Name ?? prop.Name
                    });
                }
            }

            return encryptedProperties.ToArray();
        });
    }

    /// <summary>
    /// Converts a value to bytes for encryption, matching the server's serialization strategy.
    /// </summary>
    /// <remarks>
    /// <b>Round-trip behavior</b>: <see cref="ConvertBytesToValue"/> deserializes based on property type.
    /// Non-string non-byte[] properties are JSON-serialized here, so the `targetType` passed to
    /// <see cref="ConvertBytesToValue"/> during decryption must deserialize to the same type.
    /// </remarks>
    private byte[] ConvertValueToBytes(object value, Type valueType)
    {
        // The byte[] is returned as-is, not copied.
        if (value is byte[] bytes)
            return bytes;

        if (value is string str)
            return Encoding.UTF8.GetBytes(str);

        // For non-string types, serialize to JSON.
        // This assumes the target property type can be correctly deserialized by ConvertBytesToValue.
        return JsonSerializer.SerializeToUtf8Bytes(value);
    }

    /// <summary>
    /// Converts bytes back to the appropriate type, matching the server's deserialization logic.
    /// </summary>
    /// <remarks>
    /// If JSON deserialization fails, falls back to UTF-8 string encoding for any target type.
    /// </remarks>
    private object? ConvertBytesToValue(byte[] bytes, Type targetType)
    {
        if (targetType == typeof(byte[]))
            return bytes;

        if (targetType == typeof(string))
            return Encoding.UTF8.GetString(bytes);

        try
        {
            // Must read back the JSON that ConvertValueToBytes wrote, as targetType.
            return JsonSerializer.Deserialize(bytes, targetType);
        }
        catch
        {
            // On JSON failure a string is returned whatever targetType is, and the later SetValue
            // may then throw.
            return Encoding.UTF8.GetString(bytes);
        }
    }

    /// <summary>
    /// Disposes the service and clears cached keys from memory.
    /// </summary>
    /// <remarks>
    /// <b>Security note</b>: The internal copy of the master key and all derived per-field keys
    /// are zeroed on dispose, but .NET may have made transient copies of these bytes during operations.
    /// </remarks>
    public void Dispose()
    {
        // Dispose only zeroes the keys; the caches stay and _disposed is not checked elsewhere.
        if (!_disposed)
        {
            // Clear sensitive data from memory.
            Array.Clear(_masterKey, 0, _masterKey.Length);
            // Cached keys are zeroed in place, so anyone still holding an array from GetFieldKey
            // sees zeros.
            foreach (var key in _encryptionKeys.Values)
            {
                Array.Clear(key, 0, key.Length);
            }
            _disposed = true;
        }
    }
}

/// <summary>
/// Cached type-level encryption metadata.
/// </summary>
internal sealed record TypeEncryptionMetadata(
    PropertyInfo[] Properties,
    Dictionary<string, PropertyEncryptionInfo> EncryptedByName);

/// <summary>
/// Information about a property that needs encryption.
/// </summary>
public class PropertyEncryptionInfo
{
    /// <summary>
    /// Gets or sets the property name.
    /// </summary>
    public string PropertyName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the property type.
    /// </summary>
    public Type PropertyType { get; set; } = typeof(object);

    /// <summary>
    /// Gets or sets the collection name.
    /// </summary>
    public string CollectionName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the field name.
    /// </summary>
    public string FieldName { get; set; } = string.Empty;
}
