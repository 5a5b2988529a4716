namespace fenritor.Client.Attributes;

/// <summary>
/// Specifies additional metadata for a field in a database collection.
/// Applied to class properties to control field behavior and constraints.
/// </summary>
/// <param name="name">The name of the field as it appears in the database.</param>
/// <exception cref="ArgumentException">Thrown when field name is null or whitespace.</exception>
[AttributeUsage(AttributeTargets.Property)]
public sealed class UniFieldAttribute(string name) : Attribute
{
    /// <summary>
    /// Gets the name of the field.
    /// This is the name that will be used when storing or retrieving the field from the database.
    /// </summary>
    public string Name { get; } = !string.IsNullOrWhiteSpace(name) ? name : throw new ArgumentException("Field name cannot be null or whitespace.", nameof(name));

    /// <summary>
    /// Gets a value indicating whether this field is required.
    /// </summary>
    public bool IsRequired { get; set; } = false;

    /// <summary>
    /// Gets or sets the default value to use when the field is not provided.
    /// </summary>
    public object? DefaultValue { get; set; }

    /// <summary>
    /// Gets a value indicating whether this field should be indexed for query performance.
    /// </summary>
    public bool IsIndexed { get; set; } = false;

    /// <summary>
    /// Gets a value indicating whether this field should have a unique constraint.
    /// </summary>
    public bool IsUnique { get; set; } = false;

    /// <summary>
    /// Gets a value indicating whether this field should be encrypted.
    /// </summary>
    public bool IsEncrypted { get; set; } = false;
}
