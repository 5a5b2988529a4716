using System.Text.Json.Serialization;

namespace fenritor.Models;

/// <summary>
/// A single item as the service answers it: the item's fields and its system metadata.
/// </summary>
public class ItemResponse<T>
{
    /// <summary>The item's own fields.</summary>
    public T? Data { get; set; }

    /// <summary>The system fields the service keeps for the item.</summary>
    public ItemMetadata? Metadata { get; set; }
}

/// <summary>
/// System fields of an item, matched onto [UniSystemField] properties by their JSON names.
/// </summary>
public class ItemMetadata
{
    /// <summary>The item's fenritor_id.</summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    /// <summary>The item's sequence number.</summary>
    [JsonPropertyName("index")]
    public long Index { get; set; }

    /// <summary>When the item was created (UTC).</summary>
    [JsonPropertyName("createdAt")]
    public DateTime? CreatedAt { get; set; }

    /// <summary>When the item was last updated (UTC).</summary>
    [JsonPropertyName("updatedAt")]
    public DateTime? UpdatedAt { get; set; }

    /// <summary>The item's version, changed on every write.</summary>
    [JsonPropertyName("version")]
    public string? Version { get; set; }
}

/// <summary>
/// A page of items with its paging metadata.
/// </summary>
public class CollectionResponse<T>
{
    /// <summary>The items of the page.</summary>
    public List<T> Data { get; set; } = [];

    /// <summary>Where the page stands in the whole result.</summary>
    public CollectionMetadata Metadata { get; set; } = new();
}

/// <summary>
/// Paging metadata of a <see cref="CollectionResponse{T}"/>.
/// </summary>
public class CollectionMetadata
{
    /// <summary>Number of items matching the query.</summary>
    public int Count { get; set; }

    /// <summary>Page size asked for.</summary>
    public int Limit { get; set; }

    /// <summary>Offset of the page.</summary>
    public int Offset { get; set; }

    /// <summary>Whether items follow this page.</summary>
    public bool HasMore { get; set; }
}

/// <summary>
/// Error envelope of a failed call.
/// </summary>
public class ApiResponse<T>
{
    /// <summary>The errors the service reports.</summary>
    public List<ApiError>? Errors { get; set; }
}

/// <summary>
/// One error reported by the service.
/// </summary>
public class ApiError
{
    /// <summary>Error code, e.g. ITEM_NOT_FOUND.</summary>
    public string? Code { get; set; }

    /// <summary>Human-readable message.</summary>
    public string? Message { get; set; }

    /// <summary>HTTP status the error stands for.</summary>
    public int? StatusCode { get; set; }

    /// <summary>The field the error is about, if any.</summary>
    public string? Field { get; set; }

    /// <summary>Further details.</summary>
    public Dictionary<string, object?>? Details { get; set; }
}

/// <summary>
/// Outcome of synchronizing a collection's schema with a model.
/// </summary>
public class CollectionSyncResult
{
    /// <summary>Whether the sync ran to its end.</summary>
    public bool Success { get; set; }

    /// <summary>Why it failed, when it did.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Whether the collection was created by the sync.</summary>
    public bool CollectionCreated { get; set; }

    /// <summary>Fields added.</summary>
    public List<string> FieldsAdded { get; set; } = [];

    /// <summary>Fields updated.</summary>
    public List<string> FieldsUpdated { get; set; } = [];

    /// <summary>Fields removed.</summary>
    public List<string> FieldsRemoved { get; set; } = [];
}
