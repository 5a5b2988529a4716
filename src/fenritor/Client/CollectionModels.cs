using System.Text.Json.Serialization;
using fenritor.Client.Attributes;

namespace fenritor.Client;

/// <summary>
/// Represents a collection (table) in the Fenritor database.
/// </summary>
public class CollectionInfo
{
    /// <summary>
    /// Gets or sets the name of the collection.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the fields in the collection.
    /// </summary>
    public List<CollectionFieldInfo> Fields { get; set; } = new List<CollectionFieldInfo>();

    /// <summary>
    /// Gets or sets the system fields (CreatedAt, UpdatedAt, Id).
    /// </summary>
    public List<SystemFieldInfo> SystemFields { get; set; } = new List<SystemFieldInfo>();

    /// <summary>
    /// Gets or sets the creation timestamp.
    /// </summary>
    public DateTime? CreatedAt { get; set; }

    /// <summary>
    /// Gets or sets the last update timestamp.
    /// </summary>
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// Represents a system field in a collection.
/// </summary>
public class SystemFieldInfo
{
    /// <summary>
    /// Gets or sets the field name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the field type (usually TEXT).
    /// </summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets whether the field is nullable.
    /// </summary>
    public bool IsNullable { get; set; }
}

/// <summary>
/// Represents a user-defined field in a collection.
/// </summary>
public class CollectionFieldInfo
{
    /// <summary>
    /// Gets or sets the field name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the field type (TEXT, INTEGER, DECIMAL, FLOAT, BOOLEAN, TIMESTAMP, REFERENCE).
    /// </summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets whether the field is required (not nullable).
    /// </summary>
    public bool IsRequired { get; set; }

    /// <summary>
    /// Gets or sets whether the field has a unique constraint.
    /// </summary>
    public bool IsUnique { get; set; }

    /// <summary>
    /// Gets or sets whether the field is a system field (CreatedAt, UpdatedAt, Id).
    /// </summary>
    public bool IsSystemField { get; set; }

    /// <summary>
    /// Gets or sets whether the field is indexed for faster queries.
    /// </summary>
    public bool IsIndexed { get; set; }

    /// <summary>
    /// Gets or sets whether the field is a foreign key reference.
    /// </summary>
    public bool IsForeignKey { get; set; }

    /// <summary>
    /// Gets or sets the referenced collection for foreign key fields.
    /// </summary>
    public string? ReferenceCollection { get; set; }

    /// <summary>
    /// Gets or sets the referenced field for foreign key fields.
    /// </summary>
    public string? ReferenceField { get; set; }

    /// <summary>
    /// Gets or sets the default value for the field.
    /// </summary>
    public object? DefaultValue { get; set; }

    /// <summary>
    /// Gets or sets the order/position of the field in the collection.
    /// </summary>
    public int Order { get; set; }
}

/// <summary>
/// Represents options for configuring a fenritor field.
/// </summary>
public class UniFieldOptions
{
    /// <summary>
    /// Gets or sets the referenced field for foreign key fields.
    /// </summary>
    public string ReferenceField { get; set; } = "Id";

    /// <summary>
    /// Gets or sets the default value for the field.
    /// </summary>
    public object? DefaultValue { get; set; }

    /// <summary>
    /// Gets or sets whether the field is required (not nullable).
    /// </summary>
    public bool IsRequired { get; set; }

    /// <summary>
    /// Gets or sets whether the field has a unique constraint.
    /// </summary>
    public bool IsUnique { get; set; }

    /// <summary>
    /// Gets or sets whether the field is indexed for faster queries.
    /// </summary>
    public bool IsIndexed { get; set; }

    /// <summary>
    /// Gets or sets whether the field is a foreign key reference.
    /// </summary>
    public bool IsForeignKey { get; set; }

    /// <summary>
    /// Gets or sets the referenced collection for foreign key fields.
    /// </summary>
    public string? ReferenceCollection { get; set; }

    /// <summary>
    /// Gets or sets whether to use cascade delete for foreign key constraints.
    /// </summary>
    public bool CascadeDelete { get; set; }
}

/// <summary>
/// Request model for creating a collection.
/// </summary>
internal class CreateCollectionRequest
{
    /// <summary>
    /// The collection name sent to the service; an empty string is the default when none is set.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Field definitions sent with the create request; defaults to an empty list, so a collection
    /// with no fields is sent rather than null.
    /// </summary>
    public List<CollectionFieldDefinition> Fields { get; set; } = new();
    /// <summary>
    /// Hint from <see cref="UniCollectionAttribute.Volatile"/>: data of this collection is ephemeral.
    /// </summary>
    public bool Volatile { get; set; }
    /// <summary>
    /// Hint from <see cref="UniCollectionAttribute.GroupField"/>: the field that groups volatile records.
    /// </summary>
    public string? GroupField { get; set; }
    /// <summary>
    /// Hint from <see cref="UniCollectionAttribute.TtlSeconds"/>: retention window of volatile records, 0 for none.
    /// </summary>
    public int TtlSeconds { get; set; }
}

/// <summary>
/// Represents a field in a collection.
/// </summary>
internal class CollectionFieldDefinition
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// New definitions default to TEXT unless a type is given.
    /// </summary>
    public string Type { get; set; } = "TEXT";
    /// <summary>
    /// Defaults to true, the reverse of the IsRequired flag on the public models, so a field is
    /// optional unless marked otherwise.
    /// </summary>
    public bool Nullable { get; set; } = true;
    public bool IsReference { get; set; }
    public string? ReferenceCollection { get; set; }
    /// <summary>
    /// Reference fields point at Id unless told otherwise, matching the UniFieldOptions default.
    /// </summary>
    public string ReferenceField { get; set; } = "Id";
    /// <summary>
    /// Held as a string here, while the public models carry the default as object, so a value must
    /// be turned into text before it is sent.
    /// </summary>
    public string? DefaultValue { get; set; }
    public bool IsUnique { get; set; }
    public bool IsIndexed { get; set; }
    public bool IsForeignKey { get; set; }
    public bool CascadeDelete { get; set; }
}

/// <summary>
/// Request model for creating a field.
/// </summary>
internal class CreateFieldRequest
{
    /// <summary>
    /// The name of the field being added.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty, not TEXT, so the caller must always supply a type.
    /// </summary>
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// Always holds an options object, so a serialized request never carries null options.
    /// </summary>
    public UniFieldOptions Options { get; set; } = new UniFieldOptions();
}

/// <summary>
/// The field shape as exchanged with the service, mirroring CollectionFieldInfo without order,
/// reference field or system flag.
/// </summary>
internal class ApiFieldInfo
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public bool IsRequired { get; set; }
    public bool IsUnique { get; set; }
    /// <summary>
    /// Kept as object because the stored default may be any JSON value.
    /// </summary>
    public object? DefaultValue { get; set; }
    public bool IsIndexed { get; set; }
    public bool IsForeignKey { get; set; }
    public string? ReferenceCollection { get; set; }
    /// <summary>
    /// Carried here but not on CollectionFieldInfo, so it is lost when mapping to that model.
    /// </summary>
    public bool CascadeDelete { get; set; }
}
