/*
 * Wraps one HttpClient to call a versioned REST API. It reads, creates, updates and deletes items
 * in named collections, singly or in bulk, and creates and synchronizes collection schemas from
 * attributes on model classes. It also lists, uploads in parts and downloads assets through signed
 * URLs. Every API path is built as /api/{ApiVersion}/..., the collection name comes from the model
 * type, and single-item paths pass their id through EnsureValidId first. Item reads copy system
 * fields from each response envelope's metadata onto the model through MapSystemFieldsToModel.
 * Failed collection calls become FenritorApiException through BuildApiExceptionAsync, while asset
 * calls use EnsureSuccessStatusCode or return null, and signed-URL traffic goes through a separate
 * transfer client with retries in SendTransferAsync.
 */
using System.Linq.Expressions;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using fenritor.Models;
using fenritor.Client.Attributes;
using fenritor.Client.Exceptions;
using fenritor.Client.Utilities;

namespace fenritor.Client;

/// <summary>
/// HTTP client for communicating with the Fenritor API.
/// </summary>
public class FenritorClient : IFenritorClient, IDisposable, IAssetClient, IFenritorQueryExecutor
{
    /// <summary>
    /// Carries every API request. All request URLs here start with /api/, so the host comes from
    /// its BaseAddress, and Dispose always disposes it.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly FenritorClientOptions _options;
    /// <summary>
    /// Built once from the options and used for every request body and every response read, so a
    /// naming policy or converter set there applies to all calls alike.
    /// </summary>
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    /// <summary>
    /// Only part uploads and downloads to signed URLs go through this client, each through
    /// SendTransferAsync and its retry loop.
    /// </summary>
    private readonly HttpClient _transferHttpClient;
    /// <summary>
    /// True only when a separate transfer client was both passed in and handed over, so the
    /// fallback to the API client is never disposed a second time by Dispose.
    /// </summary>
    private readonly bool _ownsTransferHttpClient;
    /// <summary>
    /// DownloadAsync keys it by asset, transform and original flag. A Get that returns null leads
    /// to a new download request whose order is then put back.
    /// </summary>
    private readonly DownloadUrlCache _downloadUrls;

    /// <summary>
    /// Gets the HTTP client used to communicate with the API.
    /// </summary>
    internal HttpClient HttpClient => _httpClient;
    
    /// <summary>
    /// Gets the options for this client.
    /// </summary>
    internal FenritorClientOptions Options => _options;

    /// <summary>
    /// Initializes a new instance of the FenritorClient.
    /// </summary>
    /// <param name="httpClient">The HttpClient to use for requests.</param>
    /// <param name="options">Optional configuration options.</param>
    /// <param name="name">The name of this client instance.</param>
    /// <param name="transferHttpClient">The HttpClient for signed storage URLs; the API client when none is given.</param>
    /// <param name="ownsTransferHttpClient">Whether disposing this client disposes the transfer client.</param>
    /// <param name="downloadUrls">The download transfer orders shared by clients of this name.</param>
    public FenritorClient(HttpClient httpClient, FenritorClientOptions options, string? name,
        HttpClient? transferHttpClient = null, bool ownsTransferHttpClient = false, DownloadUrlCache? downloadUrls = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _jsonSerializerOptions = options.GetJsonSerializerOptions();
        Name = name;
        _transferHttpClient = transferHttpClient ?? httpClient;
        _ownsTransferHttpClient = ownsTransferHttpClient && transferHttpClient != null;
        // Without a shared cache, each instance starts its own, timed against the system clock.
        _downloadUrls = downloadUrls ?? new DownloadUrlCache(TimeProvider.System);
    }

    /// <inheritdoc/>
    public string? Name { get; }

    /// <inheritdoc/>
    public string BaseUrl => _httpClient.BaseAddress?.ToString() ?? "";

    /// <inheritdoc/>
    public FenritorQuery<TModel> Query<TModel>() where TModel : class
    {
        // The query is given this client, which implements IFenritorQueryExecutor through
        // QueryPageAsync and QueryCountAsync further down.
        return new FenritorQuery<TModel>(this);
    }

    /// <inheritdoc/>
    public async Task<TModel?> GetByIdAsync<TModel>(object id) where TModel : class
    {
        return await GetByIdAsync<TModel>(id, CancellationToken.None);
    }

    /// <inheritdoc/>
    public async Task<TModel?> GetByIdAsync<TModel>(object id, CancellationToken cancellationToken) where TModel : class
    {
        // The id is checked before any request. Null, empty or whitespace text such as " " throws
        // ArgumentException, while an id of 0 passes as "0".
        var idString = EnsureValidId(id, "get item by id");
        var collectionName = GetCollectionName<TModel>();

        var response = await _httpClient.GetAsync(
            $"/api/{_options.ApiVersion}/collections/{collectionName}/{idString}",
            cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            var apiResponse = await response.Content.ReadFromJsonAsync<ItemResponse<TModel>>(_jsonSerializerOptions, cancellationToken);
            // A success whose envelope has no Data returns null just like a 404, so the result
            // alone does not tell the two apart.
            if (apiResponse?.Data is not null)
            {
                return MapSystemFieldsToModel(apiResponse.Data, apiResponse.Metadata);
            }
            return null;
        }
        
        // Only 404 maps to null; every other failure status is turned into a FenritorApiException.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        // For other error status codes, throw an exception
        // First, try to parse as API response to get detailed error information
        throw await BuildApiExceptionAsync(response, null, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<TModel> CreateAsync<TModel>(TModel entity) where TModel : class
    {
        return await CreateAsync(entity, CancellationToken.None);
    }

    /// <inheritdoc/>
    public Task<TModel> CreateAsync<TModel>(TModel entity, CancellationToken cancellationToken) where TModel : class
        => CreateAsync(entity, withId: false, cancellationToken);

    /// <inheritdoc/>
    public Task<TModel> CreateWithIdAsync<TModel>(TModel entity, CancellationToken cancellationToken = default) where TModel : class
        => CreateAsync(entity, withId: true, cancellationToken);

    /// <summary>
    /// Shared by CreateAsync and CreateWithIdAsync. With withId the entity is sent as a JSON object
    /// with its key added by WithId; otherwise it is serialized as it stands. A null entity throws
    /// before any request. A success with a length of 0, no known length or status 204 returns the
    /// same entity instance without reading the body.
    /// </summary>
    private async Task<TModel> CreateAsync<TModel>(TModel entity, bool withId, CancellationToken cancellationToken) where TModel : class
    {
        if (entity == null)
            throw new ArgumentNullException(nameof(entity));

        var collectionName = GetCollectionName<TModel>();

        var response = await _httpClient.PostAsJsonAsync(
            $"/api/{_options.ApiVersion}/collections/{collectionName}",
            withId ? WithId(entity) : (object)entity,
            _jsonSerializerOptions,
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            // On failure the entity is serialized a second time, only to go into the exception's
            // context. The HTTP error is what gets thrown.
            var requestContent = await GetRequestContentAsStringAsync(entity, _jsonSerializerOptions);
            throw await BuildApiExceptionAsync(response, requestContent, cancellationToken);
        }

        // Try to parse the response
        // First, check if there's actually content to parse
        if (response.Content.Headers.ContentLength == 0 || 
            (response.Content.Headers.ContentLength == null || response.StatusCode == HttpStatusCode.NoContent))
        {
            // No content returned, return the original entity
            return entity;
        }

        // Read the response content once
        var responseBodyBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);

        // There are three outcomes. An envelope with Data is mapped with its metadata, an envelope
        // with only Metadata gives back the sent entity, and a body with neither is parsed again
        // as the bare model. A JsonException from the envelope parse falls to the catch, where a
        // second failure also returns the sent entity.
        try
        {
            // Try to deserialize as ItemResponse<TModel> first
            var apiResponse = JsonSerializer.Deserialize<ItemResponse<TModel>>(responseBodyBytes, _jsonSerializerOptions);
            if (apiResponse?.Data is not null)
            {
                return MapSystemFieldsToModel(apiResponse.Data, apiResponse.Metadata);
            }
            // A body with neither Data nor Metadata is the bare model; an envelope without Data
            // falls back to the original entity
            return apiResponse?.Metadata is null
                ? JsonSerializer.Deserialize<TModel>(responseBodyBytes, _jsonSerializerOptions) ?? entity
                : entity;
        }
        catch (JsonException)
        {
            // If that fails, try to deserialize as TModel directly
            try
            {
                return JsonSerializer.Deserialize<TModel>(responseBodyBytes, _jsonSerializerOptions)!;
            }
            catch
            {
                // If all else fails, return the original entity
                return entity;
            }
        }
    }

    /// <inheritdoc/>
    public async Task<TModel> UpdateAsync<TModel>(TModel entity) where TModel : class
    {
        return await UpdateAsync(entity, CancellationToken.None);
    }

    /// <inheritdoc/>
    public async Task<TModel> UpdateAsync<TModel>(TModel entity, CancellationToken cancellationToken) where TModel : class
    {
        if (entity == null)
            throw new ArgumentNullException(nameof(entity));

        var collectionName = GetCollectionName<TModel>();
        // The key comes from the entity itself and passes the same blank check as a get, so an
        // entity without a key throws ArgumentException before the PUT is sent.
        var idString = EnsureValidId(GetPrimaryKeyValue(entity), "update item");

        // The whole entity goes as the body; the id appears only in the path.
        var response = await _httpClient.PutAsJsonAsync(
            $"/api/{_options.ApiVersion}/collections/{collectionName}/{idString}",
            entity,
            _jsonSerializerOptions,
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var requestContent = await GetRequestContentAsStringAsync(entity, _jsonSerializerOptions);
            throw await BuildApiExceptionAsync(response, requestContent, cancellationToken);
        }

        // Try to parse the response
        // First, check if there's actually content to parse
        if (response.Content.Headers.ContentLength == 0 || 
            (response.Content.Headers.ContentLength == null || response.StatusCode == HttpStatusCode.NoContent))
        {
            // No content returned, return the original entity
            return entity;
        }

        // Read the response content once
        var responseBodyBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);

        // Parsing mirrors CreateAsync: Data is mapped with its metadata, a Metadata-only envelope
        // returns the sent entity, and any other body is tried as the bare model.
        try
        {
            // Try to deserialize as ItemResponse<TModel> first
            var apiResponse = JsonSerializer.Deserialize<ItemResponse<TModel>>(responseBodyBytes, _jsonSerializerOptions);
            if (apiResponse?.Data is not null)
            {
                return MapSystemFieldsToModel(apiResponse.Data, apiResponse.Metadata);
            }
            // A body with neither Data nor Metadata is the bare model; an envelope without Data
            // falls back to the original entity
            return apiResponse?.Metadata is null
                ? JsonSerializer.Deserialize<TModel>(responseBodyBytes, _jsonSerializerOptions) ?? entity
                : entity;
        }
        catch (JsonException)
        {
            // If that fails, try to deserialize as TModel directly
            try
            {
                return JsonSerializer.Deserialize<TModel>(responseBodyBytes, _jsonSerializerOptions)!;
            }
            catch
            {
                // If all else fails, return the original entity
                return entity;
            }
        }
    }

    /// <inheritdoc/>
    public async Task<bool> DeleteAsync<TModel>(object id) where TModel : class
    {
        return await DeleteAsync<TModel>(id, CancellationToken.None);
    }

    /// <inheritdoc/>
    public async Task<bool> DeleteAsync<TModel>(object id, CancellationToken cancellationToken) where TModel : class
    {
        var idString = EnsureValidId(id, "delete item");
        var collectionName = GetCollectionName<TModel>();

        var response = await _httpClient.DeleteAsync(
            $"/api/{_options.ApiVersion}/collections/{collectionName}/{idString}",
            cancellationToken);
        
        // Any failure status, 404 included, gives false instead of an exception, and no
        // FenritorApiException is built on this path.
        return response.IsSuccessStatusCode;
    }

    /// <inheritdoc/>
    public async Task<bool> DeleteAsync<TModel>(TModel entity) where TModel : class
    {
        return await DeleteAsync(entity, CancellationToken.None);
    }

    /// <inheritdoc/>
    public async Task<bool> DeleteAsync<TModel>(TModel entity, CancellationToken cancellationToken) where TModel : class
    {
        if (entity == null)
            throw new ArgumentNullException(nameof(entity));

        // The key goes through the id overload, so EnsureValidId rejects a blank key there before
        // any request.
        var primaryKey = GetPrimaryKeyValue(entity);
        return await DeleteAsync<TModel>(primaryKey, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<List<TModel>> BulkCreateAsync<TModel>(List<TModel> entities) where TModel : class
    {
        return await BulkCreateAsync(entities, CancellationToken.None);
    }

    /// <inheritdoc/>
    public Task<List<TModel>> BulkCreateAsync<TModel>(List<TModel> entities, CancellationToken cancellationToken) where TModel : class
        => BulkCreateAsync(entities, withIds: false, cancellationToken);

    /// <inheritdoc/>
    public Task<List<TModel>> BulkCreateAsync<TModel>(IReadOnlyCollection<TModel> entities, CancellationToken cancellationToken = default) where TModel : class
        => BulkCreateAsync(entities?.ToList()!, withIds: false, cancellationToken);

    /// <inheritdoc/>
    public Task<List<TModel>> BulkCreateWithIdsAsync<TModel>(IReadOnlyCollection<TModel> entities, CancellationToken cancellationToken = default) where TModel : class
        => BulkCreateAsync(entities?.ToList()!, withIds: true, cancellationToken);

    /// <summary>
    /// Null or empty input returns a new empty list without a request. With withIds each entity
    /// becomes a JsonObject through WithId, so every array element carries its key in the system id
    /// column.
    /// </summary>
    private async Task<List<TModel>> BulkCreateAsync<TModel>(List<TModel> entities, bool withIds, CancellationToken cancellationToken) where TModel : class
    {
        if (entities == null || entities.Count == 0)
        {
            return new List<TModel>();
        }

        var collectionName = GetCollectionName<TModel>();

        var response = await _httpClient.PostAsJsonAsync(
            $"/api/{_options.ApiVersion}/collections/{collectionName}/bulk",
            withIds ? entities.Select(WithId).ToList() : (object)entities,
            _jsonSerializerOptions,
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var requestContent = await GetRequestContentAsStringAsync(entities, _jsonSerializerOptions);
            throw await BuildApiExceptionAsync(response, requestContent, cancellationToken);
        }

        // Check if there's content to parse
        if (response.Content.Headers.ContentLength == 0 || 
            (response.Content.Headers.ContentLength == null || response.StatusCode == HttpStatusCode.NoContent))
        {
            // No content returned, return the original entities
            return entities;
        }

        // The bulk response is read as a plain list of models, not as item envelopes, so no system
        // fields are copied from metadata here. When the body is not such a list, the sent
        // entities come back.
        try
        {
            var apiResponse = await response.Content.ReadFromJsonAsync<List<TModel>>(_jsonSerializerOptions, cancellationToken);
            return apiResponse!;
        }
        catch (JsonException)
        {
            // If deserialization fails, return the original entities
            return entities;
        }
    }

    /// <inheritdoc/>
    public async Task<List<TModel>> BulkUpdateAsync<TModel>(List<TModel> entities) where TModel : class
    {
        return await BulkUpdateAsync(entities, CancellationToken.None);
    }

    /// <inheritdoc/>
    public Task<List<TModel>> BulkUpdateAsync<TModel>(IReadOnlyCollection<TModel> entities, CancellationToken cancellationToken = default) where TModel : class
        => BulkUpdateAsync(entities?.ToList()!, cancellationToken);

    /// <inheritdoc/>
    public async Task<List<TModel>> BulkUpdateAsync<TModel>(List<TModel> entities, CancellationToken cancellationToken) where TModel : class
    {
        if (entities == null || entities.Count == 0)
        {
            return new List<TModel>();
        }

        var collectionName = GetCollectionName<TModel>();
        // Keys are read in list order, so ids[i] pairs with models[i] in the body.
        var ids = entities.Select(e => GetPrimaryKeyValue(e)).ToList();

        // The body is one object holding both arrays. On failure this same object is serialized
        // into the exception's context.
        var request = new
        {
            ids = ids,
            models = entities
        };

        var response = await _httpClient.PutAsJsonAsync(
            $"/api/{_options.ApiVersion}/collections/{collectionName}/bulk",
            request,
            _jsonSerializerOptions,
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var requestContent = await GetRequestContentAsStringAsync(request, _jsonSerializerOptions);
            throw await BuildApiExceptionAsync(response, requestContent, cancellationToken);
        }

        // Check if there's content to parse
        if (response.Content.Headers.ContentLength == 0 || 
            (response.Content.Headers.ContentLength == null || response.StatusCode == HttpStatusCode.NoContent))
        {
            // No content returned, return the original entities
            return entities;
        }

        // As in the bulk create, the answer is read as a plain list without envelopes, and an
        // unreadable body returns the sent list.
        try
        {
            var apiResponse = await response.Content.ReadFromJsonAsync<List<TModel>>(_jsonSerializerOptions, cancellationToken);
            return apiResponse!;
        }
        catch (JsonException)
        {
            // If deserialization fails, return the original entities
            return entities;
        }
    }

    /// <inheritdoc/>
    public async Task<int> BulkDeleteAsync<TModel>(List<object> ids) where TModel : class
    {
        return await BulkDeleteAsync<TModel>(ids, CancellationToken.None);
    }

    /// <inheritdoc/>
    public async Task<int> BulkDeleteAsync<TModel>(List<object> ids, CancellationToken cancellationToken) where TModel : class
    {
        // A null or empty list returns 0 without a request.
        if (ids == null || ids.Count == 0)
        {
            return 0;
        }

        var collectionName = GetCollectionName<TModel>();

        var response = await _httpClient.PostAsJsonAsync(
            $"/api/{_options.ApiVersion}/collections/{collectionName}/bulk/delete",
            ids,
            _jsonSerializerOptions,
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var requestContent = await GetRequestContentAsStringAsync(ids, _jsonSerializerOptions);
            throw await BuildApiExceptionAsync(response, requestContent, cancellationToken);
        }

        // The body is read as one JSON number and returned as the count.
        return await response.Content.ReadFromJsonAsync<int>(_jsonSerializerOptions, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<long> BulkDeleteAsync<TModel>(IReadOnlyCollection<object> ids, CancellationToken cancellationToken = default) where TModel : class
        => await BulkDeleteAsync<TModel>(ids?.ToList()!, cancellationToken);

    /// <inheritdoc/>
    public async Task<long> BulkDeleteAsync<TModel>(IReadOnlyCollection<TModel> entities, CancellationToken cancellationToken = default) where TModel : class
        => await BulkDeleteAsync(entities?.ToList()!, cancellationToken);

    /// <inheritdoc/>
    public async Task<int> BulkDeleteAsync<TModel>(List<TModel> entities) where TModel : class
    {
        return await BulkDeleteAsync(entities, CancellationToken.None);
    }

    /// <inheritdoc/>
    public async Task<int> BulkDeleteAsync<TModel>(List<TModel> entities, CancellationToken cancellationToken) where TModel : class
    {
        if (entities == null || entities.Count == 0)
        {
            return 0;
        }

        // Keys are taken from the entities, and the id-list overload sends the request and reads
        // the count.
        var ids = entities.Select(e => GetPrimaryKeyValue(e)).ToList();
        return await BulkDeleteAsync<TModel>(ids, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<bool> CreateCollectionAsync<TModel>(CancellationToken cancellationToken = default) where TModel : class
    {
        var collectionName = GetCollectionName<TModel>();
        var type = typeof(TModel);
        
        // Get collection attribute
        var collectionAttribute = type.GetCustomAttributes(typeof(UniCollectionAttribute), false).FirstOrDefault() as UniCollectionAttribute;
        
        // Get all field definitions from the model
        var modelFields = GetModelFieldDefinitions<TModel>();
        var fields = new List<CollectionFieldDefinition>();
        foreach (var modelField in modelFields)
        {
            fields.Add(ConvertToCollectionFieldDefinition(modelField));
        }

        // Without a UniCollection attribute the collection is not volatile, has no group field and
        // has a TtlSeconds of 0.
        var request = new CreateCollectionRequest
        {
            Name = collectionName,
            Fields = fields,
            Volatile = collectionAttribute?.Volatile ?? false,
            GroupField = collectionAttribute?.GroupField,
            TtlSeconds = collectionAttribute?.TtlSeconds ?? 0
        };

        var response = await _httpClient.PostAsJsonAsync(
            $"/api/{_options.ApiVersion}/collections",
            request,
            _jsonSerializerOptions,
            cancellationToken);

        // A failure returns false, and the status and body are dropped.
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Maps one model field to the shape sent on creation. Nullable is the inverse of IsRequired, a
    /// missing ReferenceField becomes "Id", and DefaultValue is sent as its ToString text, so a
    /// default of 5 goes as "5" and null stays null. IsReference and IsForeignKey both come from
    /// the same flag.
    /// </summary>
    private static CollectionFieldDefinition ConvertToCollectionFieldDefinition(ModelFieldDefinition modelField)
    {
        return new CollectionFieldDefinition
        {
            Name = modelField.Name,
            Type = modelField.Type,
            IsReference = modelField.Options.IsForeignKey,
            ReferenceCollection = modelField.Options.ReferenceCollection,
            ReferenceField = modelField.Options.ReferenceField ?? "Id",
            Nullable = !modelField.Options.IsRequired,
            DefaultValue = modelField.Options.DefaultValue?.ToString(),
            IsUnique = modelField.Options.IsUnique,
            IsIndexed = modelField.Options.IsIndexed,
            IsForeignKey = modelField.Options.IsForeignKey
        };
    }

    /// <inheritdoc/>
    public async Task<bool> DeleteCollectionAsync<TModel>(CancellationToken cancellationToken = default) where TModel : class
    {
        var collectionName = GetCollectionName<TModel>();

        var response = await _httpClient.DeleteAsync(
            $"/api/{_options.ApiVersion}/collections/{collectionName}",
            cancellationToken);

        return response.IsSuccessStatusCode;
    }

    /// <inheritdoc/>
    public async Task<bool> TruncateCollectionAsync<TModel>(bool cascade = false, CancellationToken cancellationToken = default) where TModel : class
    {
        var collectionName = GetCollectionName<TModel>();

        // cascade is always written into the query as lower-case true or false.
        var response = await _httpClient.PostAsync(
            $"/api/{_options.ApiVersion}/collections/{collectionName}/truncate?cascade={(cascade ? "true" : "false")}",
            null,
            cancellationToken);

        return response.IsSuccessStatusCode;
    }

    /// <inheritdoc/>
    public async Task<bool> CollectionExistsAsync<TModel>(CancellationToken cancellationToken = default) where TModel : class
    {
        var collectionName = GetCollectionName<TModel>();

        var response = await _httpClient.GetAsync(
            $"/api/{_options.ApiVersion}/collections/{collectionName}/exists",
            cancellationToken);

        // Read the response content once, tolerant of both boolean and integer formats (0/1)
        var responseBodyBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        
        // Try to deserialize as boolean first (the API returns a bare boolean)
        try
        {
            // The body is parsed before the status is checked, so an error answer whose body is a
            // bare false or 0 reads as not existing instead of throwing.
            return JsonSerializer.Deserialize<bool>(responseBodyBytes, _jsonSerializerOptions);
        }
        catch (JsonException)
        {
            // If boolean deserialization fails, try integer format (0/1) as fallback
            try
            {
                // Example: a body of 1 or 2 gives true, and 0 gives false.
                var intResult = JsonSerializer.Deserialize<int>(responseBodyBytes, _jsonSerializerOptions);
                // Convert integer to boolean: 0 = false, non-zero = true
                return intResult != 0;
            }
            catch (JsonException innerEx)
            {
                // If both deserialization attempts fail, check HTTP status and throw appropriate exception
                if (!response.IsSuccessStatusCode)
                {
                    // Only a failed status reaches this call, which throws HttpRequestException
                    // for it. A success with an unreadable body falls to the JsonException below.
                    response.EnsureSuccessStatusCode();
                }

                var responseBody = Encoding.UTF8.GetString(responseBodyBytes);
                throw new JsonException($"Failed to deserialize collection exists response. Expected boolean or integer (0/1), but got: {responseBody}", innerEx);
            }
        }
    }

    /// <inheritdoc/>
    public async Task<bool> EnsureCollectionExistsAsync<TModel>(CancellationToken cancellationToken = default) where TModel : class
    {
        var exists = await CollectionExistsAsync<TModel>(cancellationToken);
        if (!exists)
        {
            return await CreateCollectionAsync<TModel>(cancellationToken);
        }
        // False means the collection already existed. True means it was created just now. A failed
        // creation also returns false.
        return false;
    }

    /// <inheritdoc/>
    public async Task<bool> AddFieldAsync<TModel>(string fieldName, string fieldType, UniFieldOptions? options = null, CancellationToken cancellationToken = default) where TModel : class
    {
        if (string.IsNullOrWhiteSpace(fieldName))
            throw new ArgumentException("Field name cannot be null or whitespace.", nameof(fieldName));
        if (string.IsNullOrWhiteSpace(fieldType))
            throw new ArgumentException("Field type cannot be null or whitespace.", nameof(fieldType));

        var collectionName = GetCollectionName<TModel>();

        var request = new CreateFieldRequest
        {
            Name = fieldName,
            Type = fieldType,
            Options = options ?? new UniFieldOptions()
        };

        // Returns only whether the status was a success. SyncCollectionSchemaAsync counts a field
        // as added on that alone.
        var response = await _httpClient.PostAsJsonAsync(
            $"/api/{_options.ApiVersion}/collections/{collectionName}/fields",
            request,
            _jsonSerializerOptions,
            cancellationToken);

        return response.IsSuccessStatusCode;
    }

    /// <inheritdoc/>
    public async Task<bool> UpdateFieldAsync<TModel>(string fieldName, UniFieldOptions options, CancellationToken cancellationToken = default) where TModel : class
    {
        if (string.IsNullOrWhiteSpace(fieldName))
            throw new ArgumentException("Field name cannot be null or whitespace.", nameof(fieldName));
        if (options == null) throw new ArgumentNullException(nameof(options));

        var collectionName = GetCollectionName<TModel>();

        // Only the options go in the body. The field name travels in the path unescaped, so it
        // must already be valid as a path segment.
        var request = new
        {
            Options = options
        };

        var response = await _httpClient.PutAsJsonAsync(
            $"/api/{_options.ApiVersion}/collections/{collectionName}/fields/{fieldName}",
            request,
            _jsonSerializerOptions,
            cancellationToken);

        return response.IsSuccessStatusCode;
    }

    /// <inheritdoc/>
    public async Task<bool> DeleteFieldAsync<TModel>(string fieldName, CancellationToken cancellationToken = default) where TModel : class
    {
        if (string.IsNullOrWhiteSpace(fieldName))
            throw new ArgumentException("Field name cannot be null or whitespace.", nameof(fieldName));

        var collectionName = GetCollectionName<TModel>();

        var response = await _httpClient.DeleteAsync(
            $"/api/{_options.ApiVersion}/collections/{collectionName}/fields/{fieldName}",
            cancellationToken);

        // Like the other field calls, a failure status becomes false rather than an exception.
        return response.IsSuccessStatusCode;
    }

    /// <inheritdoc/>
    public async Task<CollectionSyncResult> SyncCollectionSchemaAsync<TModel>(bool removeExtraFields = false, CancellationToken cancellationToken = default) where TModel : class
    {
        // Collects outcomes instead of throwing. Any exception, including cancellation and the
        // schema checks in GetModelFieldDefinitions, ends as Success false with its message, and
        // the lists keep whatever changes succeeded before it.
        var result = new CollectionSyncResult();
        var collectionName = GetCollectionName<TModel>();

        try
        {
            // Check if collection exists, create if necessary
            result.CollectionCreated = await EnsureCollectionExistsAsync<TModel>(cancellationToken);

            // Get current field definitions from the collection
            var fieldsResponse = await _httpClient.GetAsync(
                $"/api/{_options.ApiVersion}/collections/{collectionName}/fields",
                cancellationToken);

            var currentFields = new List<ApiFieldInfo>();
            // A failed fields request leaves the list empty. Every model field is then offered to
            // AddFieldAsync, and no collection field counts as extra.
            if (fieldsResponse.IsSuccessStatusCode)
            {
                var fields = await fieldsResponse.Content.ReadFromJsonAsync<List<ApiFieldInfo>>(_jsonSerializerOptions, cancellationToken);
                currentFields = fields ?? new List<ApiFieldInfo>();
            }

            // Get desired field definitions from the model
            var modelFields = GetModelFieldDefinitions<TModel>();

            // Add missing fields
            foreach (var modelField in modelFields)
            {
                // Fields are matched by exact, case-sensitive name.
                var existingField = currentFields.FirstOrDefault(f => f.Name == modelField.Name);
                if (existingField == null)
                {
                    // Field doesn't exist, add it
                    var success = await AddFieldAsync<TModel>(modelField.Name, modelField.Type, modelField.Options, cancellationToken);
                    // A failed add is not recorded anywhere; it is only left out of FieldsAdded.
                    if (success)
                    {
                        result.FieldsAdded.Add(modelField.Name);
                    }
                }
                else
                {
                    // Check if field needs to be updated (type or options changed)
                    if (FieldNeedsUpdate(existingField, modelField))
                    {
                        // Only the model's options are sent for the field. FieldNeedsUpdate
                        // decides what counts as a change.
                        var success = await UpdateFieldAsync<TModel>(modelField.Name, modelField.Options, cancellationToken);
                        if (success)
                        {
                            result.FieldsUpdated.Add(modelField.Name);
                        }
                    }
                }
            }

            // Remove extra fields if requested
            if (removeExtraFields)
            {
                foreach (var currentField in currentFields)
                {
                    // A field is extra when no model field carries its name. Each extra field is
                    // deleted with its own request, and only successes are listed.
                    if (!modelFields.Any(f => f.Name == currentField.Name))
                    {
                        var success = await DeleteFieldAsync<TModel>(currentField.Name, cancellationToken);
                        if (success)
                        {
                            result.FieldsRemoved.Add(currentField.Name);
                        }
                    }
                }
            }

            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    /// <inheritdoc/>
    public async Task<CollectionInfo?> GetCollectionInfoAsync<TModel>() where TModel : class
    {
        return await GetCollectionInfoAsync<TModel>(CancellationToken.None);
    }

    /// <inheritdoc/>
    public async Task<CollectionInfo?> GetCollectionInfoAsync<TModel>(CancellationToken cancellationToken) where TModel : class
    {
        var collectionName = GetCollectionName<TModel>();

        var response = await _httpClient.GetAsync(
            $"/api/{_options.ApiVersion}/collections/{collectionName}/info",
            cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<CollectionInfo>(_jsonSerializerOptions, cancellationToken);
        }

        // Any failure status, not only 404, returns null.
        return null;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<string>> GetCollectionsAsync(int limit = 100, int offset = 0, string? sort = null, CancellationToken cancellationToken = default)
    {
        // Only the sort text is escaped; limit and offset are integers written as they are. A null
        // or empty sort adds no parameter.
        var sortQuery = string.IsNullOrEmpty(sort) ? string.Empty : $"&sort={Uri.EscapeDataString(sort)}";
        var response = await _httpClient.GetAsync(
            $"/api/{_options.ApiVersion}/collections?limit={limit}&offset={offset}{sortQuery}",
            cancellationToken);

        if (!response.IsSuccessStatusCode)
            throw await BuildApiExceptionAsync(response, null, cancellationToken);

        // A JSON null body gives an empty list.
        return await response.Content.ReadFromJsonAsync<List<string>>(_jsonSerializerOptions, cancellationToken) ?? [];
    }

    /// <inheritdoc/>
    public async Task SetCollectionLabelsAsync<TModel>(IReadOnlyDictionary<string, string> labels, CancellationToken cancellationToken = default) where TModel : class
    {
        ArgumentNullException.ThrowIfNull(labels);

        // The labels go as one JSON object of string pairs.
        var response = await _httpClient.PutAsJsonAsync(
            $"/api/{_options.ApiVersion}/collections/{GetCollectionName<TModel>()}/labels",
            labels,
            _jsonSerializerOptions,
            cancellationToken);

        if (!response.IsSuccessStatusCode)
            throw await BuildApiExceptionAsync(response, null, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task UpdateCollectionSchemaAsync<TModel>(CancellationToken cancellationToken = default) where TModel : class
    {
        // removeExtraFields stays at its default of false, so fields the model lacks remain in the
        // collection.
        var result = await SyncCollectionSchemaAsync<TModel>(cancellationToken: cancellationToken);
        // A failed sync throws with its message, or with a generic one when the message is null.
        if (!result.Success)
            throw new FenritorApiException(result.ErrorMessage ?? $"The schema of '{GetCollectionName<TModel>()}' could not be updated.");

        // The model's [UniCollection(Labels = ...)] are set after the fields.
        if (CollectionNameHelper.GetCollectionLabels<TModel>() is { } labels)
            await SetCollectionLabelsAsync<TModel>(labels, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<CollectionResponse<TModel>> QueryPageAsync<TModel>(string collection, string query, CancellationToken cancellationToken) where TModel : class
    {
        // The query text is appended to the collection path as given, so it carries its own
        // leading "?" or sub-path, as GetVolatileGroupAsync does with "/volatile?group=...". A
        // failure status throws HttpRequestException, not FenritorApiException.
        using var response = await _httpClient.GetAsync($"/api/{_options.ApiVersion}/collections/{collection}{query}", cancellationToken);
        response.EnsureSuccessStatusCode();

        // Each item comes in its envelope, so system fields held in its metadata are copied back
        // onto the model. Items whose data is null are skipped.
        var page = await response.Content.ReadFromJsonAsync<CollectionResponse<ItemResponse<TModel>>>(_jsonSerializerOptions, cancellationToken);
        return new CollectionResponse<TModel>
        {
            Data = page?.Data.Where(item => item?.Data != null).Select(item => MapSystemFieldsToModel(item.Data!, item.Metadata)).ToList() ?? [],
            Metadata = page?.Metadata ?? new CollectionMetadata()
        };
    }

    /// <inheritdoc/>
    public async Task<long> QueryCountAsync(string collection, string query, CancellationToken cancellationToken)
    {
        // Uses the same appending rule as QueryPageAsync, after a /count segment.
        using var response = await _httpClient.GetAsync($"/api/{_options.ApiVersion}/collections/{collection}/count{query}", cancellationToken);

        // A failed status throws, as for a page, so neither CountAsync nor AnyAsync reports it as
        // no items.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<long>(_jsonSerializerOptions, cancellationToken);
    }

    /// <inheritdoc/>
    public FenritorTransaction Transaction() => new(SendTransactionAsync, _jsonSerializerOptions);

    /// <summary>
    /// Handed to each FenritorTransaction as its sender. A 409 Conflict becomes
    /// VersionMismatchException carrying the message built from the body; any other failure throws
    /// the built FenritorApiException itself.
    /// </summary>
    private async Task<TransactionResponse> SendTransactionAsync(TransactionRequest request, CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync($"/api/{_options.ApiVersion}/transactions", request, _jsonSerializerOptions, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var exception = await BuildApiExceptionAsync(response, null, cancellationToken);
            throw response.StatusCode == HttpStatusCode.Conflict ? new VersionMismatchException(exception.Message) : exception;
        }

        return (await response.Content.ReadFromJsonAsync<TransactionResponse>(_jsonSerializerOptions, cancellationToken))!;
    }

    /// <inheritdoc/>
    public async Task<TModel?> UpdateIfUnchangedAsync<TModel>(TModel entity, CancellationToken cancellationToken = default) where TModel : class
    {
        // Returns the same instance that was passed in, once the commit completes without
        // throwing.
        await Transaction().Update(entity, ifUnchanged: true).CommitAsync(cancellationToken);
        return entity;
    }

    /// <inheritdoc/>
    public Task DeleteIfUnchangedAsync<TModel>(TModel entity, CancellationToken cancellationToken = default) where TModel : class
        => Transaction().Delete(entity, ifUnchanged: true).CommitAsync(cancellationToken);

    /// <inheritdoc/>
    public async Task PutVolatileAsync<TModel>(TModel entity, TimeSpan? ttl = null, CancellationToken cancellationToken = default) where TModel : class
    {
        ArgumentNullException.ThrowIfNull(entity);

        // Seconds are rounded up: 1.2 s sends ?ttl=2 and 0.001 s sends ?ttl=1, while a null ttl
        // adds no parameter.
        var ttlQuery = ttl is { } expiry ? $"?ttl={(long)Math.Ceiling(expiry.TotalSeconds)}" : string.Empty;
        var response = await _httpClient.PutAsJsonAsync(
            $"/api/{_options.ApiVersion}/collections/{GetCollectionName<TModel>()}/volatile{ttlQuery}",
            entity,
            _jsonSerializerOptions,
            cancellationToken);

        // The serialized entity is passed along for the exception's context, which keeps it only
        // when IncludeRequestContentInErrors is set.
        if (!response.IsSuccessStatusCode)
            throw await BuildApiExceptionAsync(response, await GetRequestContentAsStringAsync(entity, _jsonSerializerOptions), cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<List<TModel>> GetVolatileGroupAsync<TModel>(string group, int limit = 1000, CancellationToken cancellationToken = default) where TModel : class
    {
        ArgumentNullException.ThrowIfNull(group);

        // Goes through QueryPageAsync, so items are unwrapped from their envelopes with system
        // fields mapped, and entries without data are dropped. The group text is escaped into the
        // query.
        var page = await QueryPageAsync<TModel>(GetCollectionName<TModel>(), $"/volatile?group={Uri.EscapeDataString(group)}&limit={limit}", cancellationToken);
        return page.Data;
    }

    #region Private Methods

    private static string GetCollectionName<TModel>() where TModel : class
    {
        return CollectionNameHelper.GetCollectionName<TModel>();
    }

    private static object GetPrimaryKeyValue<TModel>(TModel entity) where TModel : class
    {
        return PrimaryKeyHelper.GetPrimaryKeyValue(entity);
    }

    /// <summary>
    /// The entity as the service receives it, with its id (when set) as fenritor_id.
    /// </summary>
    private JsonObject WithId<TModel>(TModel entity) where TModel : class
    {
        // Serializing to a node lets the key be added beside the model's own properties. Any key
        // property the model already serializes stays in the object too.
        var item = JsonSerializer.SerializeToNode(entity, _jsonSerializerOptions)!.AsObject();
        // The key is added only when FenritorTransaction.Text returns text for it; otherwise the
        // object is the plain serialized model.
        if (FenritorTransaction.Text(GetPrimaryKeyValue(entity)) is { } id)
            item[SystemColumns.Id] = id;
        return item;
    }

    /// <summary>
    /// Used by every single-item URL, so a blank id is never sent. Only the text form is checked:
    /// an object whose ToString is whitespace is refused, and any other text passes.
    /// </summary>
    private static string EnsureValidId(object? id, string operation)
    {
        var idString = id?.ToString();
        if (string.IsNullOrWhiteSpace(idString))
        {
            throw new ArgumentException(
                $"Cannot {operation}: id is null or empty. Refusing to send a request that would collapse to the whole-collection URL instead of a single item.",
                nameof(id));
        }

        return idString;
    }

    /// <summary>
    /// A serialization failure returns a fixed placeholder instead of throwing, so building the
    /// error context never hides the HTTP failure.
    /// </summary>
    private static async Task<string> GetRequestContentAsStringAsync<T>(T entity, JsonSerializerOptions options)
    {
        try
        {
            return JsonSerializer.Serialize(entity, options);
        }
        catch
        {
            // If serialization fails, return a placeholder
            return "<serialization failed>";
        }
    }

    private async Task<FenritorApiException> BuildApiExceptionAsync(
        HttpResponseMessage response,
        string? requestContent,
        CancellationToken cancellationToken)
    {
        // The body is read as text first, so it can be kept in Context even when it is not JSON.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        var statusCode = (int)response.StatusCode;

        ApiError? parsedError = null;
        try
        {
            var apiResponse = JsonSerializer.Deserialize<ApiResponse<object>>(responseBody, _jsonSerializerOptions);
            // Only the first listed error shapes the exception. Any further errors stay visible in
            // the raw responseContent.
            parsedError = apiResponse?.Errors?.FirstOrDefault();
        }
        catch (JsonException)
        {
            // Non-JSON bodies (empty, plain text, HTML gateway errors) are expected —
            // build a minimal exception below.
        }

        // When no error parses, the message reads like "Request failed with status code 502
        // (BadGateway).", StatusCode is the HTTP status, and ErrorCode is INTERNAL_SERVER_ERROR
        // whatever the status.
        var exception = new FenritorApiException(
            parsedError?.Message ?? $"Request failed with status code {statusCode} ({response.StatusCode}).")
        {
            StatusCode = parsedError?.StatusCode ?? statusCode,
            ErrorCode = parsedError?.Code ?? "INTERNAL_SERVER_ERROR",
            Path = parsedError?.Field != null ? [parsedError.Field] : null,
            Context = new Dictionary<string, object?>
            {
                ["responseContent"] = responseBody
            }
        };

        if (requestContent != null && _options.IncludeRequestContentInErrors)
        {
            exception.Context["requestContent"] = requestContent;
        }

        if (parsedError?.Details != null)
        {
            // Details are copied after the fixed keys, so a detail named responseContent or
            // requestContent replaces them.
            foreach (var (key, value) in parsedError.Details)
            {
                exception.Context[key] = value;
            }
        }

        return exception;
    }

    /// <summary>
    /// Copies values from the item metadata onto properties marked with UniSystemFieldAttribute.
    /// Each is matched by the metadata property's JSON name, compared exactly, or its CLR name,
    /// compared ignoring case. The same model instance is changed and returned, and with null
    /// metadata it comes back untouched.
    /// </summary>
    internal static TModel MapSystemFieldsToModel<TModel>(TModel model, ItemMetadata? metadata)
        where TModel : class
    {
        if (model == null || metadata == null)
            return model;

        var type = typeof(TModel);
        var properties = type.GetProperties();

        foreach (var property in properties)
        {
            // Only an attribute declared on the property itself counts; inherited attribute lookup
            // is off.
            var systemFieldAttr = property.GetCustomAttribute<UniSystemFieldAttribute>(false);
            if (systemFieldAttr != null)
            {
                try
                {
                    var metadataPropertyName = systemFieldAttr.GetMetadataPropertyName();
                    var metadataProperty = typeof(ItemMetadata).GetProperties().FirstOrDefault(p =>
                        p.GetCustomAttribute<System.Text.Json.Serialization.JsonPropertyNameAttribute>()?.Name == metadataPropertyName ||
                        p.Name.Equals(metadataPropertyName, StringComparison.OrdinalIgnoreCase));

                    if (metadataProperty != null)
                    {
                        var value = metadataProperty.GetValue(metadata);
                        
                        // Allow null values for nullable properties (like DateTime?)
                        if (value != null || property.PropertyType.IsValueType == false)
                        {
                            // Direct type match
                            if (property.PropertyType == typeof(long) && value is long)
                            {
                                property.SetValue(model, value);
                            }
                            else if (property.PropertyType == typeof(string) && value is string)
                            {
                                property.SetValue(model, value);
                            }
                            else if (property.PropertyType == typeof(DateTime) && value is DateTime)
                            {
                                property.SetValue(model, value);
                            }
                            else if (property.PropertyType == typeof(DateTime?) && value is DateTime)
                            {
                                // Handle nullable DateTime
                                property.SetValue(model, (DateTime?)value);
                            }
                            else if (property.PropertyType == typeof(DateTime?) && value == null)
                            {
                                property.SetValue(model, (DateTime?)null);
                            }
                            else if (property.PropertyType == typeof(DateTimeOffset) && value is DateTime dt)
                            {
                                // Convert DateTime to DateTimeOffset (assume UTC)
                                var utcDateTime = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                                // SpecifyKind only relabels the kind. The clock value is kept and
                                // read as UTC, never shifted from local time.
                                property.SetValue(model, (DateTimeOffset?)new DateTimeOffset(utcDateTime));
                            }
                            else if (property.PropertyType == typeof(DateTimeOffset?) && value is DateTime dtNullable)
                            {
                                // Convert DateTime to Nullable<DateTimeOffset> (assume UTC)
                                var utcDateTime = DateTime.SpecifyKind(dtNullable, DateTimeKind.Utc);
                                property.SetValue(model, (DateTimeOffset?)new DateTimeOffset(utcDateTime));
                            }
                            else if (property.PropertyType == typeof(DateTimeOffset?) && value == null)
                            {
                                property.SetValue(model, (DateTimeOffset?)null);
                            }
                            // For other types, try to convert if compatible
                            else if (value != null)
                            {
                                // Try to convert the value
                                var convertedValue = Convert.ChangeType(value, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
                                // Convert.ChangeType handles other convertible pairs, with
                                // nullable targets converted to their underlying type. A long 5
                                // fills an int property as 5, while a long above int.MaxValue
                                // throws OverflowException, which the catch below swallows,
                                // leaving the property unchanged.
                                property.SetValue(model, convertedValue);
                            }
                        }
                    }
                }
                catch
                {
                    // Skip if mapping fails
                }
            }
        }

        return model;
    }

    /// <summary>
    /// A field needs an update when its type or its required, unique or indexed flag differs, or
    /// when the defaults differ as text. So 5 and "5" match, and two nulls match.
    /// </summary>
    private static bool FieldNeedsUpdate(ApiFieldInfo existingField, ModelFieldDefinition desiredField)
    {
        // Check if field type or options have changed
        return existingField.Type != desiredField.Type ||
               existingField.IsRequired != desiredField.Options.IsRequired ||
               existingField.IsUnique != desiredField.Options.IsUnique ||
               existingField.IsIndexed != desiredField.Options.IsIndexed ||
               (existingField.DefaultValue?.ToString() != desiredField.Options.DefaultValue?.ToString());
    }

    /// <summary>
    /// The desired shape of one field as read from model attributes. Sync compares it with the
    /// collection's fields, and collection creation converts it.
    /// </summary>
    internal class ModelFieldDefinition
    {
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public UniFieldOptions Options { get; set; } = new UniFieldOptions();
    }

    /// <summary>
    /// Builds the desired fields from the model's public properties, in the order reflection
    /// returns them. Properties with neither UniField nor UniReference are left out.
    /// </summary>
    internal static List<FenritorClient.ModelFieldDefinition> GetModelFieldDefinitions<TModel>() where TModel : class
    {
        var fields = new List<FenritorClient.ModelFieldDefinition>();
        var type = typeof(TModel);
        var properties = type.GetProperties();

        // First, validate that properties don't have both UniField and UniReference attributes
        foreach (var property in properties)
        {
            var fieldAttr = property.GetCustomAttributes(typeof(UniFieldAttribute), false).FirstOrDefault() as UniFieldAttribute;
            var referenceAttr = property.GetCustomAttributes(typeof(UniReferenceAttribute), false).FirstOrDefault() as UniReferenceAttribute;

            // The conflict check runs over all properties first, so a property with both
            // attributes throws before any other property's name or JSON type is validated.
            if (fieldAttr != null && referenceAttr != null)
            {
                throw new InvalidOperationException(
                    $"Property '{property.Name}' in type '{typeof(TModel).Name}' cannot have both " +
                    $"[UniField] and [UniReference] attributes. Use only one.");
            }
        }

        foreach (var property in properties)
        {
            var fieldAttr = property.GetCustomAttributes(typeof(UniFieldAttribute), false).FirstOrDefault() as UniFieldAttribute;
            var referenceAttr = property.GetCustomAttributes(typeof(UniReferenceAttribute), false).FirstOrDefault() as UniReferenceAttribute;

            // A reference property does not become a field under its own name. It adds one foreign
            // key field named by the attribute, typed UUID and not required, that points at the
            // attribute's collection and key.
            if (referenceAttr != null)
            {
                // This is a reference property - generate foreign key field
                var fkFieldName = referenceAttr.GetForeignKeyFieldName();
                var fkFieldType = "UUID"; // Foreign keys are typically UUIDs

                fields.Add(new FenritorClient.ModelFieldDefinition
                {
                    Name = fkFieldName,
                    Type = fkFieldType,
                    Options = new UniFieldOptions
                    {
                        IsRequired = false, // Foreign keys are typically nullable
                        IsForeignKey = true,
                        ReferenceCollection = referenceAttr.CollectionName,
                        ReferenceField = referenceAttr.ReferenceKey
                    }
                });
            }
            else if (fieldAttr != null)
            {
                // Validate field name
                if (string.IsNullOrWhiteSpace(fieldAttr.Name))
                {
                    throw new InvalidOperationException(
                        $"Property '{property.Name}' in type '{typeof(TModel).Name}' has a UniField attribute with null or whitespace field name. " +
                        $"All field names must be non-empty strings.");
                }

                // Regular field
                var mappedType = MapPropertyTypeToApiType(property.PropertyType);

                // Validate JSON field types
                ValidatePropertyTypeForJsonField(property, mappedType, typeof(TModel).Name);

                // Only these four options are copied from the attribute; the rest keep their
                // UniFieldOptions defaults.
                fields.Add(new FenritorClient.ModelFieldDefinition
                {
                    Name = fieldAttr.Name,
                    Type = mappedType,
                    Options = new UniFieldOptions
                    {
                        IsRequired = fieldAttr.IsRequired,
                        IsUnique = fieldAttr.IsUnique,
                        DefaultValue = fieldAttr.DefaultValue,
                        IsIndexed = fieldAttr.IsIndexed
                    }
                });
            }
        }

        return fields;
    }

    private static string MapPropertyTypeToApiType(Type propertyType)
    {
        return fenritor.Models.Utilities.TypeMapper.MapPropertyTypeToApiType(propertyType);
    }

    /// <summary>
    /// Rejects property types whose JSON values the messages below name as unreadable. The check
    /// runs only when the mapped type is exactly "JSON".
    /// </summary>
    private static void ValidatePropertyTypeForJsonField(PropertyInfo property, string fieldType, string modelName)
    {
        // Only validate JSON fields
        if (fieldType != "JSON")
        {
            return;
        }

        var propertyType = property.PropertyType;
        // Nullable<T> is unwrapped first, so a nullable struct is checked as its underlying type.
        var underlyingType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

        // Check for Dictionary with non-string keys
        if (underlyingType.IsGenericType)
        {
            var genericType = underlyingType.GetGenericTypeDefinition();
            
            // Check for Dictionary<TKey, TValue> where TKey is not string
            if (genericType == typeof(Dictionary<,>))
            {
                // Only the Dictionary<,> definition itself is checked. Dictionary<int, string>
                // throws, while other dictionary types pass this test.
                var keyType = underlyingType.GetGenericArguments()[0];
                if (keyType != typeof(string))
                {
                    throw new InvalidOperationException(
                        $"Property '{property.Name}' in type '{modelName}' has type " +
                        $"Dictionary<{keyType.Name}, {underlyingType.GetGenericArguments()[1].Name}> " +
                        $"which is not supported for JSON fields. " +
                        $"Dictionary keys must be strings. Use Dictionary<string, TValue> instead.");
                }
            }

            // Check for interface types that can't be instantiated
            // IList<T>, ICollection<T>, IEnumerable<T> are interfaces
            if (genericType == typeof(IList<>) || 
                genericType == typeof(ICollection<>) || 
                genericType == typeof(IEnumerable<>))
            {
                // Only IList<>, ICollection<> and IEnumerable<> are rejected here; other generic
                // interfaces are not listed and pass.
                throw new InvalidOperationException(
                    $"Property '{property.Name}' in type '{modelName}' has interface type {underlyingType.Name} " +
                    $"which is not supported for JSON fields. " +
                    $"Use a concrete type like List<T> instead. If you need an interface, initialize it with a concrete implementation.");
            }
        }

        // Check for abstract classes
        if (underlyingType.IsAbstract && underlyingType.IsClass && !underlyingType.IsSealed)
        {
            // Interfaces are not classes, so this test applies only to abstract classes that are
            // not sealed.
            throw new InvalidOperationException(
                $"Property '{property.Name}' in type '{modelName}' has abstract type {underlyingType.Name} " +
                $"which cannot be instantiated during JSON deserialization. " +
                $"Use a concrete type instead.");
        }
    }

    /// <inheritdoc/>
    public async Task<IEnumerable<AssetMetadata>> GetAssetsAsync(
        int limit = 100,
        int offset = 0,
        string? fields = null,
        string? sort = null,
        FileType? fileType = null,
        string? name = null,
        long? minSize = null,
        long? maxSize = null,
        bool includeDeleted = false,
        CancellationToken cancellationToken = default)
    {
        // Every listing sends limit, offset and includeDeleted, with includeDeleted lower-cased to
        // true or false.
        var queryParams = new Dictionary<string, string>
        {
            { "limit", limit.ToString() },
            { "offset", offset.ToString() },
            { "includeDeleted", includeDeleted.ToString().ToLower() }
        };

        if (!string.IsNullOrEmpty(fields))
            queryParams["fields"] = fields;
        if (!string.IsNullOrEmpty(sort))
            queryParams["sort"] = sort;
        if (fileType.HasValue)
            queryParams["fileType"] = fileType.Value.ToString();
        if (!string.IsNullOrEmpty(name))
            queryParams["name"] = name;
        if (minSize.HasValue)
            queryParams["minSize"] = minSize.Value.ToString();
        if (maxSize.HasValue)
            queryParams["maxSize"] = maxSize.Value.ToString();

        // Keys and values are form-encoded by HttpUtility.UrlEncode, so a name of "my file" is
        // sent as my+file.
        var queryString = string.Join("&", queryParams.Select(kvp => $"{System.Web.HttpUtility.UrlEncode(kvp.Key)}={System.Web.HttpUtility.UrlEncode(kvp.Value)}"));
        var url = $"/api/{_options.ApiVersion}/assets?{queryString}";

        var response = await _httpClient.GetAsync(url, cancellationToken);
        // Unlike the collection calls, asset listing throws HttpRequestException on any failure
        // status instead of building a FenritorApiException.
        response.EnsureSuccessStatusCode();

        // A JSON null body gives an empty list.
        return await response.Content.ReadFromJsonAsync<List<AssetMetadata>>(_jsonSerializerOptions, cancellationToken) ?? new List<AssetMetadata>();
    }

    /// <inheritdoc/>
    public async Task<AssetMetadata?> GetAssetMetadataAsync(Guid uid, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.GetAsync($"/api/{_options.ApiVersion}/assets/{uid}/metadata", cancellationToken);
        // Any failure status, not only 404, returns null.
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<AssetMetadata>(_jsonSerializerOptions, cancellationToken)
            : null;
    }

    /// <inheritdoc/>
    public async Task<byte[]?> GetAssetContentAsync(Guid uid, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.GetAsync($"/api/{_options.ApiVersion}/assets/{uid}", cancellationToken);
        // As with metadata, any failure status returns null rather than throwing.
        return response.IsSuccessStatusCode
            ? await response.Content.ReadAsByteArrayAsync(cancellationToken)
            : null;
    }

    /// <inheritdoc/>
    public async Task<byte[]?> GetAssetContentAsync(Guid uid, AssetTransform transform, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transform);

        var queryString = transform.ToQueryString();
        // An empty transform query adds no "?", giving the same URL as the plain content call.
        var response = await _httpClient.GetAsync(
            $"/api/{_options.ApiVersion}/assets/{uid}{(queryString.Length > 0 ? "?" + queryString : string.Empty)}",
            cancellationToken);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadAsByteArrayAsync(cancellationToken)
            : null;
    }

    /// <inheritdoc/>
    public async Task<AssetMetadata> CreateAssetAsync(string assetName, AssetMetadata? metadata = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(assetName))
            throw new ArgumentException("Asset name cannot be null or whitespace.", nameof(assetName));

        var request = new AssetCreateRequest
        {
            Name = assetName,
            Metadata = metadata
        };

        var response = await _httpClient.PostAsJsonAsync(
            $"/api/{_options.ApiVersion}/assets",
            request,
            _jsonSerializerOptions,
            cancellationToken);

        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<AssetMetadata>(_jsonSerializerOptions, cancellationToken))!;
    }

    /// <inheritdoc/>
    public async Task<AssetMetadata> UploadAssetContentAsync(Guid uid, byte[] content, CancellationToken cancellationToken = default)
    {
        if (content == null || content.Length == 0)
            throw new ArgumentException("Content cannot be null or empty.", nameof(content));

        // The bytes go inside a JSON object. System.Text.Json writes a byte array as Base64, so
        // 300 bytes become 400 characters of body.
        var request = new { Content = content };

        var response = await _httpClient.PutAsJsonAsync(
            $"/api/{_options.ApiVersion}/assets/{uid}",
            request,
            _jsonSerializerOptions,
            cancellationToken);

        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<AssetMetadata>(_jsonSerializerOptions, cancellationToken))!;
    }

    /// <inheritdoc/>
    public async Task UpdateAssetMetadataAsync(Guid uid, AssetMetadataUpdate metadata, CancellationToken cancellationToken = default)
    {
        if (metadata == null)
            throw new ArgumentNullException(nameof(metadata));

        var response = await _httpClient.PutAsJsonAsync(
            $"/api/{_options.ApiVersion}/assets/{uid}/metadata",
            metadata,
            _jsonSerializerOptions,
            cancellationToken);

        response.EnsureSuccessStatusCode();
    }

    /// <inheritdoc/>
    public async Task DeleteAssetAsync(Guid uid, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.DeleteAsync($"/api/{_options.ApiVersion}/assets/{uid}", cancellationToken);
        // A 404 here throws HttpRequestException, unlike the overload with purge, which returns
        // false for it.
        response.EnsureSuccessStatusCode();
    }

    /// <inheritdoc/>
    public async Task RestoreAssetAsync(Guid uid, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.PostAsync($"/api/{_options.ApiVersion}/assets/{uid}/restore", null, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <inheritdoc/>
    public async Task<byte[]?> GetAssetContentAsync(Guid uid, bool includeDeleted, CancellationToken cancellationToken = default)
    {
        // includeDeleted=true is added only when asked; otherwise the URL matches the plain
        // content call.
        var response = await _httpClient.GetAsync(
            $"/api/{_options.ApiVersion}/assets/{uid}{(includeDeleted ? "?includeDeleted=true" : string.Empty)}",
            cancellationToken);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadAsByteArrayAsync(cancellationToken)
            : null;
    }

    /// <inheritdoc/>
    public async Task<byte[]?> GetOriginalAssetContentAsync(Guid uid, bool includeDeleted = false, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.GetAsync(
            $"/api/{_options.ApiVersion}/assets/{uid}/original{(includeDeleted ? "?includeDeleted=true" : string.Empty)}",
            cancellationToken);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadAsByteArrayAsync(cancellationToken)
            : null;
    }

    /// <inheritdoc/>
    public async Task<bool> DeleteAssetAsync(Guid uid, bool purge, bool force = false, CancellationToken cancellationToken = default)
    {
        // Both flags are always sent, lower-case.
        var response = await _httpClient.DeleteAsync(
            $"/api/{_options.ApiVersion}/assets/{uid}?purge={(purge ? "true" : "false")}&force={(force ? "true" : "false")}",
            cancellationToken);
        // A 404 gives false; any other failure throws, and success gives true.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return false;

        response.EnsureSuccessStatusCode();
        return true;
    }

    /// <inheritdoc/>
    public async Task<AssetMetadata> UploadAsync(Guid uid, Stream content, AssetUploadOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Opens an upload session with the options as body. SendUploadPartsAsync then sends the
        // parts and completes the session.
        ArgumentNullException.ThrowIfNull(content);

        var response = await _httpClient.PostAsJsonAsync(
            $"/api/{_options.ApiVersion}/assets/{uid}/uploads",
            options ?? new AssetUploadOptions(),
            _jsonSerializerOptions,
            cancellationToken);
        response.EnsureSuccessStatusCode();

        // The session answer gives the session id, the part size every part is cut to, and how
        // many parts are already confirmed.
        var session = (await response.Content.ReadFromJsonAsync<UploadSession>(_jsonSerializerOptions, cancellationToken))!;
        try
        {
            return await SendUploadPartsAsync(uid, session, content, cancellationToken);
        }
        catch (Exception exception)
        {
            // The failure carries the session, so the caller can hand it to ResumeUploadAsync.
            exception.Data["session"] = session.Session;
            // throw; keeps the original exception and its stack; only its Data gains the session
            // id.
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task<AssetMetadata> ResumeUploadAsync(Guid uid, string session, Stream content, AssetUploadOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(session);
        ArgumentNullException.ThrowIfNull(content);

        var response = await _httpClient.GetAsync($"/api/{_options.ApiVersion}/assets/{uid}/uploads/{session}", cancellationToken);
        response.EnsureSuccessStatusCode();
        // The session is fetched again, so the skip below uses the service's current count of
        // confirmed parts.
        var state = (await response.Content.ReadFromJsonAsync<UploadSession>(_jsonSerializerOptions, cancellationToken))!;

        // The parts the service confirmed are skipped, wherever the stream stands: a seekable
        // stream is moved past them, any other is read past them from its start.
        long confirmedBytes = (long)state.ConfirmedParts * state.PartSize;
        // The cast to long comes before the multiply: 1,000 confirmed parts of 8,388,608 bytes are
        // 8,388,608,000 bytes, beyond int.MaxValue of 2,147,483,647. A non-seekable stream is read
        // into one throwaway buffer of that full length.
        if (content.CanSeek)
            content.Position = confirmedBytes;
        else
            await ReadPartAsync(content, new byte[confirmedBytes], cancellationToken);

        return await SendUploadPartsAsync(uid, state, content, cancellationToken);
    }

    /// <summary>
    /// The session's PartSize and ConfirmedParts drive ReadPartsAsync. Completion is posted only
    /// once every part is uploaded, because Parallel.ForEachAsync finishes or throws before that
    /// line.
    /// </summary>
    private async Task<AssetMetadata> SendUploadPartsAsync(Guid uid, UploadSession session, Stream content, CancellationToken cancellationToken)
    {
        var uploadPath = $"/api/{_options.ApiVersion}/assets/{uid}/uploads/{session.Session}";

        // Parts are read from the stream in order and numbered from 1; up to TransferParallelism of
        // them are in flight at once, each to its own signed URL on the transfer client.
        var parallel = new ParallelOptions { MaxDegreeOfParallelism = _options.TransferParallelism, CancellationToken = cancellationToken };
        // Parallel.ForEachAsync takes items from the async source one at a time, so reads stay in
        // stream order while uploads overlap. A failing part cancels the token given to the
        // others, and the exception is rethrown from the await.
        await Parallel.ForEachAsync(ReadPartsAsync(content, session, cancellationToken), parallel, async (part, token) =>
        {
            // For each part, a signed target is first requested from the API by its number. This
            // request goes on the API client and is not retried.
            var partResponse = await _httpClient.PostAsync($"{uploadPath}/parts/{part.Number}", null, token);
            partResponse.EnsureSuccessStatusCode();
            var target = (await partResponse.Content.ReadFromJsonAsync<UploadPart>(_jsonSerializerOptions, token))!;

            using var transferTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The timeout covers all attempts and retry delays for this one part, not each
            // attempt: with TransferTimeoutSeconds at 60, three slow attempts share those 60
            // seconds.
            transferTimeout.CancelAfter(TimeSpan.FromSeconds(_options.TransferTimeoutSeconds));
            // Each attempt builds a new ByteArrayContent over the same buffer, covering only the
            // first Length bytes, so a short final part is sent at its true size.
            var putResponse = await SendTransferAsync(
                attempt => _transferHttpClient.PutAsync(target.Url, new ByteArrayContent(part.Bytes, 0, part.Length), attempt),
                transferTimeout.Token);
            // A 5xx still left after retries, or any 4xx, throws here and fails the whole upload.
            putResponse.EnsureSuccessStatusCode();
        });

        var completeResponse = await _httpClient.PostAsync($"{uploadPath}/complete", null, cancellationToken);
        completeResponse.EnsureSuccessStatusCode();
        // The completion answer is read as the asset's final metadata.
        return (await completeResponse.Content.ReadFromJsonAsync<AssetMetadata>(_jsonSerializerOptions, cancellationToken))!;
    }

    /// <summary>
    /// Reads the parts after the confirmed ones from the stream in order, each into its own buffer.
    /// </summary>
    private static async IAsyncEnumerable<(int Number, byte[] Bytes, int Length)> ReadPartsAsync(
        Stream content, UploadSession session, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Numbering resumes after the confirmed parts, so with 3 confirmed the first part read is
        // 4. Each part gets a fresh buffer, since parts still in flight hold on to theirs.
        for (int part = session.ConfirmedParts + 1; ; part++)
        {
            var buffer = new byte[session.PartSize];
            int length = await ReadPartAsync(content, buffer, cancellationToken);
            // A read of 0 bytes ends the sequence, so a stream ending exactly on a part boundary
            // sends no empty part. A 12 MiB stream with 5 MiB parts yields parts of 5, 5 and 2
            // MiB.
            if (length == 0)
                yield break;
            yield return (part, buffer, length);
        }
    }

    /// <summary>
    /// Sends a request to a signed transfer URL. A failure (an HttpRequestException or a 5xx answer) is
    /// retried up to MaxRetries times, after a delay that follows RetryStrategy from RetryDelayMs, capped at
    /// MaxRetryDelayMs; the last 5xx answer is returned. Cancellation is never retried.
    /// </summary>
    private async Task<HttpResponseMessage> SendTransferAsync(Func<CancellationToken, Task<HttpResponseMessage>> send, CancellationToken cancellationToken)
    {
        // retry counts the attempt about to be made, starting at 1. With MaxRetries 2 there are at
        // most three sends; on the third, a 5xx is returned and an HttpRequestException
        // propagates.
        for (int retry = 1; ; retry++)
        {
            try
            {
                var response = await send(cancellationToken);
                if ((int)response.StatusCode < 500 || retry > _options.MaxRetries)
                    return response;
                // A 5xx that will be retried is disposed before the next attempt, so its resources
                // are released.
                response.Dispose();
            }
            catch (HttpRequestException) when (retry <= _options.MaxRetries)
            {
            }

            // With RetryDelayMs 100, Linear waits 100, 200 and 300 ms after attempts 1, 2 and 3.
            // Exponential waits 200, 400 and 800 ms, since the power uses the attempt number. Any
            // other strategy waits 100 ms each time.
            double delay = _options.RetryStrategy switch
            {
                RetryDelayStrategy.Linear => (double)_options.RetryDelayMs * retry,
                RetryDelayStrategy.Exponential => _options.RetryDelayMs * Math.Pow(2, retry),
                _ => _options.RetryDelayMs
            };
            // The cap applies after the strategy, so a MaxRetryDelayMs of 300 turns an exponential
            // 800 into 300. Cancellation ends the loop, because neither Task.Delay nor a canceled
            // send throws HttpRequestException.
            await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(delay, _options.MaxRetryDelayMs)), cancellationToken);
        }
    }

    /// <summary>
    /// Fills the buffer from the stream, short only at its end; returns the bytes read.
    /// </summary>
    private static async Task<int> ReadPartAsync(Stream content, byte[] buffer, CancellationToken cancellationToken)
        => await content.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cancellationToken);

    /// <summary>
    /// Mirrors the session JSON from the upload endpoints. PartSize sets every part buffer, and
    /// ConfirmedParts sets both the resume offset and the first part number.
    /// </summary>
    private sealed class UploadSession
    {
        public string Session { get; set; } = string.Empty;
        public int PartSize { get; set; }
        public int ConfirmedParts { get; set; }
    }

    /// <summary>
    /// Holds the signed URL that the part's bytes are PUT to on the transfer client.
    /// </summary>
    private sealed class UploadPart
    {
        public string Url { get; set; } = string.Empty;
    }

    /// <inheritdoc/>
    public async Task<AssetQuotaUsage> GetQuotaUsageAsync(string? scope = null, CancellationToken cancellationToken = default)
    {
        // A null scope adds no parameter. Any other scope, empty text included, is escaped into
        // ?scope=.
        var response = await _httpClient.GetAsync(
            $"/api/{_options.ApiVersion}/assets/quota{(scope is null ? string.Empty : "?scope=" + Uri.EscapeDataString(scope))}",
            cancellationToken);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<AssetQuotaUsage>(_jsonSerializerOptions, cancellationToken))!;
    }

    /// <inheritdoc/>
    public async Task<TransferOrder> GetDownloadUrlAsync(Guid uid, AssetTransform? transform = null, bool original = false, bool inline = false, CancellationToken cancellationToken = default)
        => await RequestDownloadAsync(uid, transform, original, inline, cancellationToken)
            ?? throw new FenritorApiException(404, ErrorCodes.ITEM_NOT_FOUND, $"Asset '{uid}' was not found.");

    /// <inheritdoc/>
    public async Task<Stream?> DownloadAsync(Guid uid, AssetTransform? transform = null, bool original = false, CancellationToken cancellationToken = default)
    {
        // Orders are kept per content asked for, so a repeated download reuses the signed URL.
        var key = $"{uid}?{transform?.ToQueryString()}&original={original}";
        // With no transform, the key for asset U is "U?&original=False", since bool.ToString gives
        // False. inline is not part of the key because it is always false here.
        var order = _downloadUrls.Get(key);
        if (order == null)
        {
            order = await RequestDownloadAsync(uid, transform, original, inline: false, cancellationToken);
            if (order == null)
                return null;
            // The order is stored for DownloadUrlCacheSeconds before its first use.
            _downloadUrls.Put(key, order, _options.DownloadUrlCacheSeconds);
        }

        // ResponseHeadersRead returns once headers arrive, so the body is streamed to the caller
        // rather than buffered, and the caller owns the returned stream.
        var response = await SendTransferAsync(
            attempt => _transferHttpClient.GetAsync(order.Url, HttpCompletionOption.ResponseHeadersRead, attempt),
            cancellationToken);
        // A 404 from the storage URL gives null, as a missing asset does.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStreamAsync(cancellationToken);
    }

    /// <summary>
    /// GetDownloadUrlAsync calls this on every request without the cache and turns its null into a
    /// 404 FenritorApiException. A transform query comes first, followed by &amp;; without one, the
    /// query starts at original, as in ?original=false&amp;inline=false.
    /// </summary>
    private async Task<TransferOrder?> RequestDownloadAsync(Guid uid, AssetTransform? transform, bool original, bool inline, CancellationToken cancellationToken)
    {
        var transformQuery = transform?.ToQueryString();
        var response = await _httpClient.PostAsync(
            $"/api/{_options.ApiVersion}/assets/{uid}/download?{(string.IsNullOrEmpty(transformQuery) ? string.Empty : transformQuery + "&")}original={(original ? "true" : "false")}&inline={(inline ? "true" : "false")}",
            null,
            cancellationToken);
        // Only 404 maps to null; other failures throw HttpRequestException.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TransferOrder>(_jsonSerializerOptions, cancellationToken);
    }

    #endregion

    /// <summary>
    /// Disposes the client and releases resources.
    /// </summary>
    public void Dispose()
    {
        // The API client is always disposed, even when it was passed in from outside.
        _httpClient.Dispose();
        // The transfer client is disposed only when it was handed over separately.
        if (_ownsTransferHttpClient)
            _transferHttpClient.Dispose();
    }
}
