using System.Text.Json;

namespace fenritor.Models;

/// <summary>
/// Operations committed together, all or none.
/// </summary>
public class TransactionRequest
{
    /// <summary>The operations, in order.</summary>
    public List<TransactionOperation> Operations { get; set; } = [];
}

/// <summary>
/// One operation of a transaction: create, update, delete or check.
/// </summary>
public class TransactionOperation
{
    /// <summary>create, update, delete or check.</summary>
    public string Op { get; set; } = string.Empty;

    /// <summary>The collection the operation targets.</summary>
    public string Collection { get; set; } = string.Empty;

    /// <summary>The item's id (none for a create).</summary>
    public string? Id { get; set; }

    /// <summary>The item's fields, for a create or update.</summary>
    public JsonElement? Item { get; set; }

    /// <summary>The version the stored item must still have.</summary>
    public string? IfMatch { get; set; }
}

/// <summary>
/// Results of a committed transaction, in operation order.
/// </summary>
public class TransactionResponse
{
    /// <summary>One result per operation.</summary>
    public List<TransactionOperationResult> Results { get; set; } = [];
}

/// <summary>
/// Result of one operation: the item's id and its version after the commit.
/// </summary>
public class TransactionOperationResult
{
    /// <summary>The item's id.</summary>
    public string? Id { get; set; }

    /// <summary>The item's version after the commit.</summary>
    public string? Version { get; set; }
}
