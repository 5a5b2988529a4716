namespace fenritor.Client.Attributes;

/// <summary>
/// Specifies the collection used by the client library.
/// Applied to a class that represents a database collection.
/// </summary>
/// <remarks>
/// The Version property allows tracking schema changes over time.
/// The Description property provides human-readable documentation.
/// Use IsDeprecated to mark collections that should no longer be used,
/// and DeprecationReason to explain the deprecation.
/// </remarks>
public sealed partial class UniCollectionAttribute
{
    /// <summary>
    /// Gets or sets the schema version of this collection.
    /// </summary>
    /// <remarks>
    /// Increment this when making breaking schema changes.
    /// Default value is 1.
    /// </remarks>
    public int Version { get; set; } = 1;

    /// <summary>
    /// Gets or sets an optional description of what this collection contains.
    /// </summary>
    /// <remarks>
    /// This should be diligent and purpose-driven to enable consumers of your API to understand the relations between different collections and their purpose.
    /// </remarks>
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this collection is deprecated.
    /// </summary>
    /// <remarks>
    /// When true, consumers should migrate away from this collection.
    /// </remarks>
    public bool IsDeprecated { get; set; } = false;

    /// <summary>
    /// Gets or sets the reason for deprecation.
    /// </summary>
    public string? DeprecationReason { get; set; }
}
