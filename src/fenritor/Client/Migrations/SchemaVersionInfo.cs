using System.Reflection;

namespace fenritor.Client.Migrations;

/// <summary>
/// Comprehensive schema version information for a type
/// </summary>
public class SchemaVersionInfo
{
    /// <summary>
    /// The type this schema version applies to
    /// </summary>
    public Type ModelType { get; set; } = typeof(object);

    /// <summary>
    /// Current schema version
    /// </summary>
    public int CurrentVersion { get; set; } = 1;

    /// <summary>
    /// Whether this version introduces breaking changes
    /// </summary>
    public bool IsBreakingChange { get; set; }

    /// <summary>
    /// Description of what changed in this version
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// When this version was introduced
    /// </summary>
    public DateTime IntroducedDate { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Available migrations for this type
    /// </summary>
    public List<ISchemaMigration> AvailableMigrations { get; set; } = new();

    /// <summary>
    /// Whether this type has migrations available
    /// </summary>
    public bool HasMigrations => AvailableMigrations.Count > 0;

    /// <summary>
    /// Gets the collection name from the UniCollectionAttribute
    /// </summary>
    public string? CollectionName => 
        ModelType.GetCustomAttribute<fenritor.Client.Attributes.UniCollectionAttribute>()?.Name;
}
