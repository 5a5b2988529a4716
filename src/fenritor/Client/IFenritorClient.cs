using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using fenritor.Models;
using fenritor.Client.Attributes;

namespace fenritor.Client;

/// <summary>
/// Client for interacting with a Fenritor data service.
/// </summary>
public interface IFenritorClient : IAssetClient
{
    // ============================================
    // Properties
    // ============================================

    /// <summary>
    /// Gets the service name this client connects to.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the base URL for the Fenritor service.
    /// </summary>
    string BaseUrl { get; }

    // ============================================
    // Query Methods
    // ============================================

    /// <summary>
    /// Creates a new query builder for the specified model type.
    /// </summary>
    /// <typeparam name="TModel">The model type to query (must exactly match a UniCollection name).</typeparam>
    /// <returns>A new query builder instance.</returns>
    FenritorQuery<TModel> Query<TModel>() where TModel : class;

    /// <summary>
    /// Gets a single entity by its ID.
    /// </summary>
    /// <typeparam name="TModel">The model type (must match exactly a UniCollection name).</typeparam>
    /// <param name="id">The entity's fenritor_id.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The entity, or null if not found.</returns>
    Task<TModel?> GetByIdAsync<TModel>(object id, CancellationToken cancellationToken = default) where TModel : class;

    // ============================================
    // CRUD Methods
    // ============================================

    /// <summary>
    /// Creates a new entity with server-assigned fenritor_id.
    /// </summary>
    /// <typeparam name="TModel">The model type.</typeparam>
    /// <param name="entity">The entity to create.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The created entity with fenritor_id populated.</returns>
    Task<TModel> CreateAsync<TModel>(TModel entity, CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// Creates a new entity and includes the client-provided fenritor_id if present.
    /// </summary>
    Task<TModel> CreateWithIdAsync<TModel>(TModel entity, CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// Updates an existing entity.
    /// </summary>
    /// <typeparam name="TModel">The model type.</typeparam>
    /// <param name="entity">The entity to update (must have ID set).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The updated entity.</returns>
    Task<TModel> UpdateAsync<TModel>(TModel entity, CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// Deletes an entity by ID.
    /// </summary>
    /// <typeparam name="TModel">The model type (used for collection name).</typeparam>
    /// <param name="id">The entity's fenritor_id.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if deleted successfully.</returns>
    Task<bool> DeleteAsync<TModel>(object id, CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// Deletes an entity.
    /// </summary>
    /// <typeparam name="TModel">The model type (used for collection name).</typeparam>
    /// <param name="entity">The entity to delete.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if deleted successfully.</returns>
    Task<bool> DeleteAsync<TModel>(TModel entity, CancellationToken cancellationToken = default) where TModel : class;

    // ============================================
    // Collection Management
    // ============================================

    /// <summary>
    /// Gets list of collection names in the service.
    /// </summary>
    /// <returns>List of collection names.</returns>
    Task<IReadOnlyList<string>> GetCollectionsAsync(
        int limit = 100,
        int offset = 0,
        string? sort = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a collection from a model.
    /// </summary>
    /// <typeparam name="TModel">The model type.</typeparam>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if collection already existed, false if newly created.</returns>
    Task<bool> CreateCollectionAsync<TModel>(CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// Updates collection schema based on model.
    /// </summary>
    /// <typeparam name="TModel">The model type.</typeparam>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task UpdateCollectionSchemaAsync<TModel>(CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// Deletes a collection (metadata only).
    /// </summary>
    /// <typeparam name="TModel">The model type.</typeparam>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if deleted.</returns>
    Task<bool> DeleteCollectionAsync<TModel>(CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// Truncates a collection - removes all records but preserves schema.
    /// </summary>
    Task<bool> TruncateCollectionAsync<TModel>(bool cascade = false, CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// Checks if a collection exists.
    /// </summary>
    /// <typeparam name="TModel">The model type.</typeparam>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if exists.</returns>
    Task<bool> CollectionExistsAsync<TModel>(CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// Ensures a collection exists, creating it if needed.
    /// </summary>
    /// <typeparam name="TModel">The model type.</typeparam>
    /// <returns>True if collection already existed, false if newly created.</returns>
    Task<bool> EnsureCollectionExistsAsync<TModel>(CancellationToken cancellationToken = default) where TModel : class;

    // ============================================
    // Field Management
    // ============================================

    Task<bool> AddFieldAsync<TModel>(string fieldName, string fieldType, UniFieldOptions? options = null, CancellationToken cancellationToken = default) where TModel : class;
    /// <summary>
    /// Unlike AddFieldAsync, options is required here. TModel selects the collection and the field
    /// is addressed by a plain string, so the compiler does not check it against the model.
    /// </summary>
    Task<bool> UpdateFieldAsync<TModel>(string fieldName, UniFieldOptions options, CancellationToken cancellationToken = default) where TModel : class;
    /// <summary>
    /// As with the other field calls, TModel selects the collection and fieldName is only a string,
    /// with nothing tying it to a property of TModel.
    /// </summary>
    Task<bool> DeleteFieldAsync<TModel>(string fieldName, CancellationToken cancellationToken = default) where TModel : class;
    /// <summary>
    /// The labels arrive as a read-only dictionary, so this parameter type gives the method no way
    /// to modify the caller's dictionary. TModel selects the collection.
    /// </summary>
    Task SetCollectionLabelsAsync<TModel>(IReadOnlyDictionary<string, string> labels, CancellationToken cancellationToken = default) where TModel : class;
    /// <summary>
    /// removeExtraFields defaults to false, so passing true is an explicit opt-in. Unlike the
    /// single-field calls, the outcome comes back as a CollectionSyncResult rather than a bool.
    /// </summary>
    Task<CollectionSyncResult> SyncCollectionSchemaAsync<TModel>(bool removeExtraFields = false, CancellationToken cancellationToken = default) where TModel : class;

    // ============================================
    // Metadata
    // ============================================

    Task<CollectionInfo?> GetCollectionInfoAsync<TModel>(CancellationToken cancellationToken = default) where TModel : class;

    // ============================================
    // Bulk Operations
    // ============================================

    Task<List<TModel>> BulkCreateAsync<TModel>(IReadOnlyCollection<TModel> entities, CancellationToken cancellationToken = default) where TModel : class;

    // ============================================
    // Optimistic concurrency
    // ============================================

    /// <summary>
    /// Updates an entity only if its stored versionstamp still matches the token on the
    /// entity (<c>Stamp_</c> property). Throws <see cref="VersionMismatchException"/> when the
    /// record's version key changed since it was read.
    /// </summary>
    Task<TModel?> UpdateIfUnchangedAsync<TModel>(TModel entity, CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// Deletes an entity only if its stored versionstamp still matches the token on the entity.
    /// Throws <see cref="VersionMismatchException"/> when the record changed since it was read.
    /// </summary>
    Task DeleteIfUnchangedAsync<TModel>(TModel entity, CancellationToken cancellationToken = default) where TModel : class;

    // ============================================
    // Volatile data
    // ============================================

    /// <summary>
    /// Stores an entity as volatile data in its collection's adjacent volatile store — the fast
    /// read/write path (no query parsing, no index). <paramref name="ttl"/> sets an expiry; reads
    /// still return the value until the purge sweep runs (see <see cref="GetVolatileGroupAsync"/>).
    /// </summary>
    Task PutVolatileAsync<TModel>(TModel entity, TimeSpan? ttl = null, CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// Reads the volatile records of a group — the <c>"G"</c> dimension on the entity (singular,
    /// like <c>Stamp_</c>). This is how groups enter PUT: <c>PutVolatileAsync</c> takes no group
    /// parameter, so set <c>Group_</c> on each entity before storing and the service derives the
    /// group fields server-side. Queryable with <see cref="FenritorQuery{TModel}"/> like any
    /// record. <paramref name="limit"/> caps the number of entities returned.
    /// </summary>
    Task<List<TModel>> GetVolatileGroupAsync<TModel>(string group, int limit = 1000, CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// Starts a transaction: a server-side, optimistic (versionstamp) batch of mixed create /
    /// update / delete operations that commits atomically or fails entirely with a
    /// <see cref="VersionMismatchException"/>. Each returned step mirrors the single-entity calls —
    /// <c>transaction.Create(e)</c>, <c>Update(e)</c>, <c>Delete&lt;TModel&gt;(id)</c> — with an
    /// empty transaction dropping out of the commit. Commit with <see cref="FenritorTransaction.CommitAsync"/>.
    /// </summary>
    FenritorTransaction Transaction();

    /// <summary>
    /// Creates multiple entities with client-assigned <c>fenritor_id</c>s (what the query-builder
    /// <see cref="FenritorQuery{TModel}.BulkCreateAsync"/> does), returning the created entities.
    /// </summary>
    Task<List<TModel>> BulkCreateWithIdsAsync<TModel>(IReadOnlyCollection<TModel> entities, CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// Entities arrive as an IReadOnlyCollection, so the count is known before anything is sent,
    /// and the updated entities come back as a List.
    /// </summary>
    Task<List<TModel>> BulkUpdateAsync<TModel>(IReadOnlyCollection<TModel> entities, CancellationToken cancellationToken = default) where TModel : class;
    /// <summary>
    /// Ids are typed as object. Generic variance applies only to reference types, so a
    /// List&lt;string&gt; of ids converts to IReadOnlyCollection&lt;object&gt;, but a
    /// List&lt;long&gt; or List&lt;Guid&gt; does not and fails to bind. Box value-type ids into a
    /// collection of object first. Returns a count rather than per-item results.
    /// </summary>
    Task<long> BulkDeleteAsync<TModel>(IReadOnlyCollection<object> ids, CancellationToken cancellationToken = default) where TModel : class;
    /// <summary>
    /// A List&lt;TModel&gt; also converts to IReadOnlyCollection&lt;object&gt; through covariance,
    /// but overload resolution prefers this more specific overload, so entity lists land here. A
    /// collection typed as object that holds entities binds to the id overload instead.
    /// </summary>
    Task<long> BulkDeleteAsync<TModel>(IReadOnlyCollection<TModel> entities, CancellationToken cancellationToken = default) where TModel : class;
}

/// <summary>
/// Factory interface for creating Fenritor clients.
/// </summary>
public interface IFenritorClientFactory
{
    /// <summary>
    /// Creates a client for the named service configured in appsettings.json.
    /// </summary>
    /// <param name="name">The service name as configured in appsettings.json.</param>
    /// <returns>An IFenritorClient configured for the named service.</returns>
    IFenritorClient CreateClient(string name);


    /// <summary>
    /// Creates a client for the default configured service.
    /// </summary>
    /// <returns>An IFenritorClient configured for the default service.</returns>
    IFenritorClient CreateClient();
}
