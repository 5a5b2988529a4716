namespace fenritor.Client.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public sealed class UniFieldAttribute : Attribute
{
    public string Name { get; }

    public UniFieldAttribute(string name)
    {
        // Because the name is validated here, this Name is the field name used for encryption keys
        // and AAD.
        Name = string.IsNullOrWhiteSpace(name)
            ? throw new ArgumentException("Field name cannot be null or whitespace.", nameof(name))
            : name;
    }

    public bool IsRequired { get; set; }

    public object? DefaultValue { get; set; }

    public bool IsIndexed { get; set; }

    public bool IsUnique { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the associated data should be encrypted.
    /// </summary>
    /// <remarks>Encryption keys are derived per field from the client master key via HKDF-SHA256
    /// and ciphertext is AEAD-bound to its field and collection (envelope format v2). v1
    /// envelopes still decrypt.</remarks>
    public bool IsEncrypted { get; set; }
}
