using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using fenritor.Client.Attributes;
using fenritor.Client.Exceptions;
using fenritor.Client.Utilities;
using fenritor.Models;

namespace fenritor.Client;

/// <summary>
/// A multi-document transaction: the queued operations are sent together in one request when committed.
/// </summary>
/// <remarks>
/// Update, delete and check operations can carry the entity's version, read from a property marked with
/// <see cref="UniSystemFieldAttribute"/> named <c>version</c>, for the server to check against the stored one.
/// </remarks>
public sealed class FenritorTransaction
{
    private readonly Func<TransactionRequest, CancellationToken, Task<TransactionResponse>> _send;
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    /// <summary>
    /// _operations and _results are always appended together, so index i of one matches index i of
    /// the other and of the server's results.
    /// </summary>
    private readonly List<TransactionOperation> _operations = [];
    /// <summary>
    /// A null entry marks an operation with nothing to copy back into an entity, such as a delete
    /// or check.
    /// </summary>
    private readonly List<Action<TransactionOperationResult>?> _results = [];

    internal FenritorTransaction(Func<TransactionRequest, CancellationToken, Task<TransactionResponse>> send, JsonSerializerOptions jsonSerializerOptions)
    {
        _send = send;
        _jsonSerializerOptions = jsonSerializerOptions;
    }

    /// <summary>How many operations are queued - the transaction commits in one round trip regardless.</summary>
    public int Count => _operations.Count;

    /// <summary>
    /// Queues a create operation. If the entity has an id, it is sent along with the item. The entity is updated
    /// with the created item's id and version in place after the transaction commits.
    /// </summary>
    public FenritorTransaction Create<TModel>(TModel entity) where TModel : class
    {
        ArgumentNullException.ThrowIfNull(entity);

        // An id set on the entity is sent as fenritor_id; an id that is null, blank or Guid.Empty
        // counts as absent and is left out.
        JsonObject itemObject = JsonSerializer.SerializeToNode(entity, _jsonSerializerOptions)!.AsObject();
        string? id = SystemFields<TModel>.Text(entity, "id");
        if (id != null)
            itemObject["fenritor_id"] = id;

        return Add<TModel>(
            op: "create",
            id: null,
            item: JsonSerializer.SerializeToElement(itemObject),
            ifMatch: null,
            result: result => { SystemFields<TModel>.Set(entity, "id", result.Id); SystemFields<TModel>.Set(entity, "version", result.Version); });
    }

    /// <summary>
    /// Queues an update operation for the entity with its new fields. With <paramref name="ifUnchanged"/> the
    /// entity's current version is sent along, to be matched against the stored one. The entity's version is
    /// updated in place after the transaction commits.
    /// </summary>
    public FenritorTransaction Update<TModel>(TModel entity, bool ifUnchanged = false) where TModel : class
    {
        ArgumentNullException.ThrowIfNull(entity);

        return Add<TModel>(
            op: "update",
            id: IdOf(entity),
            item: JsonSerializer.SerializeToElement(entity, _jsonSerializerOptions),
            ifMatch: ifUnchanged ? VersionOf(entity) : null,
            result: result => SystemFields<TModel>.Set(entity, "version", result.Version));
    }

    /// <summary>
    /// Queues a delete operation for the entity. With <paramref name="ifUnchanged"/> the entity's current version
    /// is sent along, to be matched against the stored one.
    /// </summary>
    public FenritorTransaction Delete<TModel>(TModel entity, bool ifUnchanged = false) where TModel : class
    {
        ArgumentNullException.ThrowIfNull(entity);

        return Add<TModel>(op: "delete", id: IdOf(entity), item: null, ifMatch: ifUnchanged ? VersionOf(entity) : null, result: null);
    }

    /// <summary>
    /// Queues a delete operation by id - if a <paramref name="version"/> is given, it is sent along to be matched
    /// against the stored one.
    /// </summary>
    public FenritorTransaction Delete<TModel>(object id, string? version = null) where TModel : class =>
        Add<TModel>(op: "delete", id: Text(id) ?? throw new ArgumentException("An id is needed.", nameof(id)), item: null, ifMatch: version, result: null);

    /// <summary>
    /// Queues a check operation: the entity's id and version are sent along, to be matched against the stored
    /// item - nothing is changed by it. Occupies a slot in the results like any other operation.
    /// </summary>
    public FenritorTransaction Check<TModel>(TModel entity) where TModel : class
    {
        ArgumentNullException.ThrowIfNull(entity);

        return Add<TModel>(
            op: "check",
            id: IdOf(entity),
            item: null,
            ifMatch: VersionOf(entity),
            result: null);
    }

    /// <summary>
    /// Sends the transaction and returns its results - the same count and order as there are operations added. The
    /// entities added through <see cref="Create{TModel}"/> are updated with the created item's id and version in
    /// place, those added through <see cref="Update{TModel}"/> with their new version.
    /// </summary>
    public async Task<IReadOnlyList<TransactionOperationResult>> CommitAsync(CancellationToken cancellationToken = default)
    {
        // An empty transaction is refused before any request is sent.
        if (_operations.Count == 0)
            throw new InvalidOperationException("The transaction has no operation.");

        TransactionResponse response = await _send(new TransactionRequest { Operations = [.. _operations] }, cancellationToken)
            .ConfigureAwait(false);

        // The count is checked before any callback runs, so a mismatched answer never writes
        // partial results into entities.
        if (response.Results.Count != _operations.Count)
            throw new FenritorApiException($"The server answered a transaction of {_operations.Count} operations with {response.Results.Count} results.");

        // Callbacks run in queue order against the results at the same index, matching the order
        // the server returns them.
        for (int i = 0; i < _results.Count; i++)
            _results[i]?.Invoke(response.Results[i]);

        return response.Results;
    }

    private FenritorTransaction Add<TModel>(string op, string? id, JsonElement? item, string? ifMatch,
        Action<TransactionOperationResult>? result) where TModel : class
    {
        _operations.Add(new TransactionOperation
        {
            Op = op,
            Collection = CollectionNameHelper.GetCollectionName<TModel>(),
            Id = id,
            Item = item,
            IfMatch = ifMatch
        });
        _results.Add(result);
        return this;
    }

    private static string IdOf<TModel>(TModel entity) where TModel : class =>
        SystemFields<TModel>.Text(entity, "id") ?? throw new ArgumentException("The entity has no id.", nameof(entity));

    private static string VersionOf<TModel>(TModel entity) where TModel : class =>
        SystemFields<TModel>.Text(entity, "version")
        ?? throw new ArgumentException(
            "The entity has no version to hold the write to: it needs a property marked [UniSystemField(\"version\")], set by reading the item.",
            nameof(entity));

    /// <summary>
    /// Reads/writes the model's <c>[UniSystemField("id")]</c> and <c>[UniSystemField("version")]</c> properties as
    /// strings - cached per model type, so the reflection cost is paid once.
    /// </summary>
    internal static class SystemFields<TModel> where TModel : class
    {
        /// <summary>
        /// The id property falls back to a public property named id in any casing when none is
        /// marked; version has no such fallback.
        /// </summary>
        private static readonly PropertyInfo? Id = Find("id") ?? typeof(TModel).GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .FirstOrDefault(p => p.Name.Equals("id", StringComparison.OrdinalIgnoreCase));

        private static readonly PropertyInfo? Version = Find("version");

        private static PropertyInfo? Find(string name) =>
            typeof(TModel).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(p => p.GetCustomAttribute<UniSystemFieldAttribute>()?.Name == name);

        /// <summary>
        /// Any name other than "id" resolves to the version property.
        /// </summary>
        private static PropertyInfo? Property(string name) =>
            name == "id" ? Id : Version;

        public static string? Text(TModel entity, string name) =>
            Property(name)?.GetValue(entity) is { } value ? FenritorTransaction.Text(value) : null;

        public static void Set(TModel entity, string name, string? value)
        {
            // A null result value leaves the entity untouched, as does a read-only or missing
            // property.
            if (value == null || Property(name) is not { CanWrite: true } property)
                return;

            Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            // Only string and Guid properties, nullable or not, are written; a value that doesn't
            // parse as a Guid is dropped silently.
            if (type == typeof(string))
                property.SetValue(entity, value);
            else if (type == typeof(Guid) && Guid.TryParse(value, out Guid guid))
                property.SetValue(entity, guid);
        }
    }

    /// <summary>
    /// Guid.Empty and blank strings map to null, so an unset id or version reads as absent.
    /// </summary>
    internal static string? Text(object? value) => value switch
    {
        Guid guid => guid != Guid.Empty ? guid.ToString() : null,
        string text when !string.IsNullOrWhiteSpace(text) => text,
        _ => null
    };
}
