namespace fenritor.Client.Migrations;

/// <summary>
/// Attribute to mark schema versions for types
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum, AllowMultiple = false, Inherited = false)]
public class SchemaVersionAttribute : Attribute
{
    /// <summary>
    /// The schema version number
    /// </summary>
    public int Version { get; }

    /// <summary>
    /// Optional description of what changed in this version
    /// </summary>
    public string? Description { get; }

    /// <summary>
    /// When this version was introduced
    /// </summary>
    public DateTime IntroducedDate { get; }

    /// <summary>
    /// Whether this version introduces breaking changes
    /// </summary>
    public bool IsBreakingChange { get; }

    /// <summary>
    /// This overload stamps IntroducedDate when the attribute is instantiated by reflection, not
    /// when the version was defined, so the value changes from run to run.
    /// </summary>
    public SchemaVersionAttribute(int version, string? description = null, bool isBreakingChange = false)
    {
        Version = version;
        Description = description;
        IntroducedDate = DateTime.UtcNow;
        IsBreakingChange = isBreakingChange;
    }

    /// <summary>
    /// Use this overload when a fixed IntroducedDate is wanted in reports.
    /// </summary>
    public SchemaVersionAttribute(int version, DateTime introducedDate, string? description = null, bool isBreakingChange = false)
    {
        Version = version;
        Description = description;
        IntroducedDate = introducedDate;
        IsBreakingChange = isBreakingChange;
    }
}
