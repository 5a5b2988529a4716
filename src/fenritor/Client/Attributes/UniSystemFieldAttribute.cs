using System;

namespace fenritor.Client.Attributes;

/// <summary>
/// Marks a property as a system-managed field that maps to a specific Fenritor system field.
/// System fields include: id, index, createdAt, updatedAt, version.
/// </summary>
/// <remarks>
/// <para>Example usage:</para>
/// <code>
/// public class Product
/// {
///     [UniSystemField("id")]
///     public string? Id { get; set; }
///    
///     [UniSystemField("createdAt")]
///     public DateTime? CreatedAt { get; set; }
///    
///     [UniSystemField("updatedAt")]
///     public DateTime? UpdatedAt { get; set; }
///    
///     [UniSystemField("version")]
///     public long? Version { get; set; }
/// }
/// </code>
/// <para>
/// Property names are flexible - the attribute defines the mapping. Use camelCase for metadata fields (createdAt, updatedAt)
/// and lowercase for other system fields (id, index, version) to follow common conventions.
/// </para>
/// </remarks>
[AttributeUsage(AttributeTargets.Property)]
public sealed class UniSystemFieldAttribute : Attribute
{
    /// <summary>
    /// Gets the system field name in lowercase. Valid values are: id, index, createdAt, updatedAt, version.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The list keeps camelCase spellings. Matching below ignores case, so this casing only shows
    /// up in the error message.
    /// </summary>
    private static readonly string[] ValidSystemFields = { "id", "index", "createdAt", "updatedAt", "version" };

    /// <summary>
    /// Initializes a new instance of the <see cref="UniSystemFieldAttribute"/> class.
    /// </summary>
    /// <param name="name">The system field name (case-insensitive). Must be one of: id, index, createdAt, updatedAt, version.</param>
    /// <exception cref="ArgumentException">Thrown when name is null, empty, or not a valid system field name.</exception>
    public UniSystemFieldAttribute(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("System field name cannot be null or whitespace.", nameof(name));

        // Invariant culture keeps the result independent of the current culture's casing rules.
        var lowerName = name.ToLowerInvariant();
        // OrdinalIgnoreCase is required because the list holds "createdAt" while lowerName holds
        // "createdat".
        if (Array.Exists(ValidSystemFields, x => string.Equals(x, lowerName, StringComparison.OrdinalIgnoreCase)))
        {
            // Name is always lowercase, so "createdAt" is stored as "createdat"; both switches
            // below match that form.
            Name = lowerName;
        }
        else
        {
            throw new ArgumentException($"Invalid system field name: '{name}'. Valid system field names are: {string.Join(", ", ValidSystemFields)}");
        }
    }

    /// <summary>
    /// Gets the actual system field name used in the API (with fenritor_ prefix for metadata fields).
    /// </summary>
    /// <returns>The system field name to use in API calls.</returns>
    public string GetSystemFieldName()
    {
        // For example, "createdat" gives "fenritor_created_at", "id" gives "fenritor_id" and
        // "version" gives "fenritor_version".
        return Name switch
        {
            "createdat" => "fenritor_created_at",
            "updatedat" => "fenritor_updated_at",
            _ => "fenritor_" + Name
        };
    }

    /// <summary>
    /// Gets the metadata property name used in JSON responses from the server.
    /// The server uses camelCase naming for metadata fields.
    /// </summary>
    /// <returns>The metadata property name as returned by the server.</returns>
    public string GetMetadataPropertyName()
    {
        // Restores the camelCase spelling for the two timestamp fields; "id", "index" and
        // "version" pass through unchanged.
        return Name switch
        {
            "createdat" => "createdAt",
            "updatedat" => "updatedAt",
            _ => Name
        };
    }
}
