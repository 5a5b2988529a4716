namespace fenritor.Client.Encryption;

/// <summary>
/// Encryption metadata for an entity property: which property, its type, and the collection and
/// field that identify the key used to encrypt it.
/// </summary>
public class PropertyEncryptionInfo
{
    public string PropertyName { get; set; } = string.Empty;

    /// <summary>
    /// Drives the plaintext conversion. byte[] and string are used raw, and every other type goes
    /// through JSON.
    /// </summary>
    public Type PropertyType { get; set; } = typeof(object);

    /// <summary>
    /// Collection name used in key derivation. v2 envelopes also bind the ciphertext to this
    /// collection through the AAD.
    /// </summary>
    public string CollectionName { get; set; } = string.Empty;

    /// <summary>
    /// Field name used in key derivation and in the v2 ciphertext AAD, so a value is cryptographically
    /// bound to its field (ciphertext from one field can not be replayed under another).
    /// Falls back to <see cref="PropertyName"/> when unset.
    /// </summary>
    public string FieldName { get; set; } = string.Empty;
}
