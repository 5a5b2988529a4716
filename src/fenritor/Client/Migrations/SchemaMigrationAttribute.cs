namespace fenritor.Client.Migrations;

/// <summary>
/// Attribute to mark a model class with migration module information
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public class SchemaMigrationAttribute : Attribute
{
    /// <summary>
    /// Version this migration applies to
    /// </summary>
    public int FromVersion { get; }

    /// <summary>
    /// Version this migration migrates to
    /// </summary>
    public int ToVersion { get; }

    /// <summary>
    /// Type of the migration class to use
    /// </summary>
    public Type MigrationType { get; }

    /// <summary>
    /// Description of what changed in this migration
    /// </summary>
    public string? Description { get; }

    /// <summary>
    /// Initializes a new instance of the SchemaMigrationAttribute
    /// </summary>
    /// <param name="fromVersion">Source version</param>
    /// <param name="toVersion">Target version</param>
    /// <param name="migrationType">Type of migration class</param>
    /// <param name="description">Optional description of the migration</param>
    public SchemaMigrationAttribute(int fromVersion, int toVersion, Type migrationType, string? description = null)
    {
        FromVersion = fromVersion;
        ToVersion = toVersion;
        MigrationType = migrationType;
        Description = description;
    }
}
