// STAND-IN (see Program.cs): the in-memory service: collections, fields, items, queries,
// transactions and volatile data. Everything is kept under one lock.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using fenritor.Models;

namespace FenritorServer;

/// <summary>
/// Settings of the stand-in.
/// </summary>
public class StandInOptions
{
    /// <summary>The clock for timestamps and signed URL expiry.</summary>
    public TimeProvider Time { get; set; } = TimeProvider.System;

    /// <summary>Size of an upload part in bytes.</summary>
    public int PartSize { get; set; } = 1 << 20;

    /// <summary>How long a signed storage URL works.</summary>
    public TimeSpan SignedUrlLifetime { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>The size cap that asset content counts against.</summary>
    public long QuotaCapBytes { get; set; } = 1L << 30;
}

/// <summary>
/// The in-memory stand-in for the Fenritor service.
/// </summary>
public partial class StandIn
{
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };

    private readonly Lock _lock = new();
    private readonly StandInOptions _options;
    private readonly Dictionary<string, Collection> _collections = new();
    private long _nextIndex;
    private long _nextVersion;

    private StandIn(StandInOptions options) => _options = options;

    /// <summary>Builds the stand-in's web application, listening on <paramref name="url"/>.</summary>
    public static WebApplication Build(string url, StandInOptions? options = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var standIn = new StandIn(options ?? new StandInOptions());
        standIn.MapCollections(app.MapGroup("/api/{version}"));
        standIn.MapAssets(app);
        return app;
    }

    private DateTime Now => _options.Time.GetUtcNow().UtcDateTime;

    private sealed class Collection
    {
        public string Name = string.Empty;
        public List<FieldDefinition> Fields = [];
        public Dictionary<string, string> Labels = new();
        public Dictionary<string, Item> Items = new();
        public List<Item> Volatile = [];
        public DateTime Created, Updated;
        /// <summary>The model's hints: ephemeral data, the field that groups volatile records, their default ttl.</summary>
        public bool IsVolatile;
        public string? GroupField;
        public int TtlSeconds;
    }

    private sealed record Item(string Id, long Index, DateTime Created, DateTime Updated, string Version, JsonObject Fields, DateTime? Expires = null);

    /// <summary>A field as the service keeps and answers it.</summary>
    public sealed class FieldDefinition
    {
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = "TEXT";
        public bool IsRequired { get; set; }
        public bool IsUnique { get; set; }
        public bool IsIndexed { get; set; }
        public bool IsForeignKey { get; set; }
        public string? ReferenceCollection { get; set; }
        public string? ReferenceField { get; set; }
        public JsonNode? DefaultValue { get; set; }
        public bool CascadeDelete { get; set; }
        public int Order { get; set; }
    }

    private sealed class CollectionRequest
    {
        public string Name { get; set; } = string.Empty;
        public List<FieldRequest> Fields { get; set; } = [];
        public bool Volatile { get; set; }
        public string? GroupField { get; set; }
        public int TtlSeconds { get; set; }
    }

    private sealed class FieldRequest
    {
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = "TEXT";
        public bool Nullable { get; set; } = true;
        public string? ReferenceCollection { get; set; }
        public string? ReferenceField { get; set; }
        public JsonNode? DefaultValue { get; set; }
        public bool IsUnique { get; set; }
        public bool IsIndexed { get; set; }
        public bool IsForeignKey { get; set; }
        public bool CascadeDelete { get; set; }
        public FieldDefinition? Options { get; set; }
    }

    private void MapCollections(RouteGroupBuilder api)
    {
        api.MapPost("/collections", (Func<HttpContext, Task<IResult>>)(async context =>
        {
            var request = await Read<CollectionRequest>(context);
            lock (_lock)
            {
                if (_collections.ContainsKey(request.Name))
                    return Error(409, "ALREADY_EXISTS", $"Collection '{request.Name}' already exists.");
                var collection = new Collection
                {
                    Name = request.Name, Created = Now, Updated = Now,
                    IsVolatile = request.Volatile, GroupField = request.GroupField, TtlSeconds = request.TtlSeconds
                };
                foreach (var field in request.Fields)
                    AddField(collection, field.Name, field.Type, new FieldDefinition
                    {
                        IsRequired = !field.Nullable, IsUnique = field.IsUnique, IsIndexed = field.IsIndexed, IsForeignKey = field.IsForeignKey,
                        ReferenceCollection = field.ReferenceCollection, ReferenceField = field.ReferenceField,
                        DefaultValue = field.DefaultValue, CascadeDelete = field.CascadeDelete
                    });
                _collections[request.Name] = collection;
                return Answer(true);
            }
        }));

        api.MapGet("/collections", (HttpContext context) =>
        {
            lock (_lock)
            {
                var sort = context.Request.Query["sort"].ToString();
                var names = _collections.Keys.Order(StringComparer.Ordinal).ToList();
                if (sort.StartsWith('-') || sort.EndsWith(":desc", StringComparison.Ordinal))
                    names.Reverse();
                return Answer(names.Skip(Number(context, "offset", 0)).Take(Number(context, "limit", 100)).ToList());
            }
        });

        api.MapGet("/collections/{c}/exists", (string c) => { lock (_lock) return Answer(_collections.ContainsKey(c)); });

        api.MapDelete("/collections/{c}", (string c) => { lock (_lock) return _collections.Remove(c) ? Answer(true) : NoCollection(c); });

        api.MapPost("/collections/{c}/truncate", (string c, HttpContext context) =>
        {
            lock (_lock)
            {
                if (!_collections.TryGetValue(c, out var collection))
                    return NoCollection(c);

                // Items of other collections that reference this one are deleted with cascade, and
                // keep the truncate from happening without it.
                var referencing = _collections.Values.SelectMany(other => other.Fields
                    .Where(f => f.IsForeignKey && f.ReferenceCollection == c)
                    .Select(f => (other, f.Name))).ToList();
                var cascade = context.Request.Query["cascade"] == "true";
                foreach (var (other, field) in referencing)
                {
                    var dependants = other.Items.Values.Where(item => item.Fields[field] is { } node && node.GetValueKind() != JsonValueKind.Null).ToList();
                    if (dependants.Count > 0 && !cascade)
                        return Error(409, "CONSTRAINT_VIOLATION", $"Items of '{other.Name}' reference '{c}'; truncate with cascade.", field);
                    dependants.ForEach(item => other.Items.Remove(item.Id));
                }
                collection.Items.Clear();
                collection.Volatile.Clear();
                return Answer(true);
            }
        });

        api.MapGet("/collections/{c}/info", (string c) =>
        {
            lock (_lock)
            {
                if (!_collections.TryGetValue(c, out var collection))
                    return NoCollection(c);
                string[] system = ["fenritor_id", "fenritor_index", "fenritor_created_at", "fenritor_updated_at", "fenritor_version"];
                return Answer(new
                {
                    collection.Name,
                    collection.Fields,
                    SystemFields = system.Select(name => new { Name = name, Type = name == "fenritor_index" ? "INTEGER" : name.EndsWith("_at") ? "TIMESTAMP" : "TEXT", IsNullable = false }),
                    collection.Labels,
                    CreatedAt = collection.Created,
                    UpdatedAt = collection.Updated
                });
            }
        });

        api.MapPut("/collections/{c}/labels", (Func<string, HttpContext, Task<IResult>>)(async (c, context) =>
        {
            var labels = await Read<Dictionary<string, string>>(context);
            lock (_lock)
            {
                if (!_collections.TryGetValue(c, out var collection))
                    return NoCollection(c);
                collection.Labels = labels;
                collection.Updated = Now;
                return Answer(true);
            }
        }));

        api.MapGet("/collections/{c}/fields", (string c) =>
        {
            lock (_lock) return _collections.TryGetValue(c, out var collection) ? Answer(collection.Fields) : NoCollection(c);
        });

        api.MapPost("/collections/{c}/fields", (Func<string, HttpContext, Task<IResult>>)(async (c, context) =>
        {
            var request = await Read<FieldRequest>(context);
            lock (_lock)
            {
                if (!_collections.TryGetValue(c, out var collection))
                    return NoCollection(c);
                if (collection.Fields.Any(f => f.Name == request.Name))
                    return Error(409, "ALREADY_EXISTS", $"Field '{request.Name}' already exists in '{c}'.", request.Name);
                AddField(collection, request.Name, request.Type, request.Options ?? new FieldDefinition());
                return Answer(true);
            }
        }));

        api.MapPut("/collections/{c}/fields/{f}", (Func<string, string, HttpContext, Task<IResult>>)(async (c, f, context) =>
        {
            var request = await Read<FieldRequest>(context);
            lock (_lock)
            {
                if (!_collections.TryGetValue(c, out var collection))
                    return NoCollection(c);
                var index = collection.Fields.FindIndex(field => field.Name == f);
                if (index < 0)
                    return Error(404, "FIELD_NOT_FOUND", $"Field '{f}' does not exist in '{c}'.", f);
                var old = collection.Fields[index];
                collection.Fields.RemoveAt(index);
                AddField(collection, f, old.Type, request.Options ?? new FieldDefinition());
                return Answer(true);
            }
        }));

        api.MapDelete("/collections/{c}/fields/{f}", (string c, string f) =>
        {
            lock (_lock)
            {
                if (!_collections.TryGetValue(c, out var collection))
                    return NoCollection(c);
                if (collection.Fields.RemoveAll(field => field.Name == f) == 0)
                    return Error(404, "FIELD_NOT_FOUND", $"Field '{f}' does not exist in '{c}'.", f);
                foreach (var item in collection.Items.Values)
                    item.Fields.Remove(f);
                return Answer(true);
            }
        });

        api.MapGet("/collections/{c}", (string c, HttpContext context) =>
        {
            lock (_lock)
            {
                if (!_collections.TryGetValue(c, out var collection))
                    return NoCollection(c);
                return Query(collection.Items.Values, context);
            }
        });

        api.MapGet("/collections/{c}/count", (string c, HttpContext context) =>
        {
            lock (_lock)
            {
                if (!_collections.TryGetValue(c, out var collection))
                    return NoCollection(c);
                var match = Filter.Parse(context.Request.Query["filter"]);
                return Answer(collection.Items.Values.LongCount(item => match(name => Value(item, name))));
            }
        });

        api.MapGet("/collections/{c}/{id}", (string c, string id) =>
        {
            lock (_lock)
            {
                if (!_collections.TryGetValue(c, out var collection))
                    return NoCollection(c);
                return collection.Items.TryGetValue(id, out var item) ? Answer(ItemAnswer(item)) : NoItem(c, id);
            }
        });

        api.MapPost("/collections/{c}", (Func<string, HttpContext, Task<IResult>>)(async (c, context) =>
        {
            var body = await Read<JsonObject>(context);
            lock (_lock)
                return Write(c, collection => Create(collection, body), created => Answer(ItemAnswer(created)));
        }));

        api.MapPut("/collections/{c}/{id}", (Func<string, string, HttpContext, Task<IResult>>)(async (c, id, context) =>
        {
            var body = await Read<JsonObject>(context);
            lock (_lock)
                return Write(c, collection => Update(collection, id, body), updated => Answer(ItemAnswer(updated)));
        }));

        api.MapDelete("/collections/{c}/{id}", (string c, string id) =>
        {
            lock (_lock)
            {
                if (!_collections.TryGetValue(c, out var collection))
                    return NoCollection(c);
                return collection.Items.Remove(id) ? Answer(true) : NoItem(c, id);
            }
        });

        api.MapPost("/collections/{c}/bulk", (Func<string, HttpContext, Task<IResult>>)(async (c, context) =>
        {
            var bodies = await Read<List<JsonObject>>(context);
            lock (_lock)
                return Write(c, collection => bodies.Select(body => Create(collection, body)).ToList(), created => Answer(created.Select(item => item.Fields)));
        }));

        api.MapPut("/collections/{c}/bulk", (Func<string, HttpContext, Task<IResult>>)(async (c, context) =>
        {
            var body = await Read<JsonObject>(context);
            var ids = body["ids"]!.AsArray().Select(id => Filter.Text(id!)).ToList();
            var models = body["models"]!.AsArray().Select(model => model!.AsObject()).ToList();
            lock (_lock)
                return Write(c, collection => ids.Zip(models, (id, model) => Update(collection, id, model)).ToList(), updated => Answer(updated.Select(item => item.Fields)));
        }));

        api.MapPost("/collections/{c}/bulk/delete", (Func<string, HttpContext, Task<IResult>>)(async (c, context) =>
        {
            var ids = await Read<List<JsonNode>>(context);
            lock (_lock)
            {
                if (!_collections.TryGetValue(c, out var collection))
                    return NoCollection(c);
                return Answer(ids.Count(id => collection.Items.Remove(Filter.Text(id))));
            }
        }));

        api.MapPut("/collections/{c}/volatile", (Func<string, HttpContext, Task<IResult>>)(async (c, context) =>
        {
            var body = await Read<JsonObject>(context);
            var ttl = Number(context, "ttl", -1);
            lock (_lock)
            {
                if (!_collections.TryGetValue(c, out var collection))
                    return NoCollection(c);
                // A put without a ttl keeps the collection's retention window.
                ttl = ttl < 0 ? collection.TtlSeconds : ttl;
                // The purge sweep runs on every write: records past their expiry are dropped.
                collection.Volatile.RemoveAll(item => item.Expires <= Now);
                var item = NewItem(Guid.NewGuid().ToString(), WithoutSystemFields(body)) with { Expires = ttl > 0 ? Now.AddSeconds(ttl) : null };
                collection.Volatile.Add(item);
                return Answer(ItemAnswer(item));
            }
        }));

        api.MapGet("/collections/{c}/volatile", (string c, HttpContext context) =>
        {
            lock (_lock)
            {
                if (!_collections.TryGetValue(c, out var collection))
                    return NoCollection(c);
                var group = context.Request.Query["group"].ToString();
                return Query(collection.Volatile.Where(item => item.Fields[collection.GroupField ?? "Group_"] is { } node && Filter.Text(node) == group), context);
            }
        });

        api.MapPost("/transactions", (Func<HttpContext, Task<IResult>>)(async context =>
        {
            var request = await Read<TransactionRequest>(context);
            lock (_lock)
                return Commit(request);
        }));
    }

    private void AddField(Collection collection, string name, string type, FieldDefinition options)
    {
        options.Name = name;
        options.Type = type;
        options.Order = collection.Fields.Count;
        collection.Fields.Add(options);
        collection.Updated = Now;
    }

    /// <summary>Runs a write against a collection; a refused write answers its error and changes nothing.</summary>
    private IResult Write<T>(string c, Func<Collection, T> write, Func<T, IResult> answer)
    {
        if (!_collections.TryGetValue(c, out var collection))
            return NoCollection(c);
        var before = new Dictionary<string, Item>(collection.Items);
        try
        {
            return answer(write(collection));
        }
        catch (Refused refused)
        {
            collection.Items = before;
            return refused.Result;
        }
    }

    private sealed class Refused(IResult result) : Exception
    {
        public IResult Result { get; } = result;
    }

    private Item Create(Collection collection, JsonObject body)
    {
        var id = body["fenritor_id"] is { } given ? Filter.Text(given) : Guid.NewGuid().ToString();
        if (collection.Items.ContainsKey(id))
            throw new Refused(Error(409, "DUPLICATE_KEY", $"An item with id '{id}' already exists in '{collection.Name}'.", "fenritor_id"));
        var item = NewItem(id, Checked(collection, id, WithoutSystemFields(body)));
        collection.Items[id] = item;
        return item;
    }

    private Item Update(Collection collection, string id, JsonObject body)
    {
        if (!collection.Items.TryGetValue(id, out var old))
            throw new Refused(NoItem(collection.Name, id));
        var item = old with { Updated = Now, Version = NextVersion(), Fields = Checked(collection, id, WithoutSystemFields(body)) };
        collection.Items[id] = item;
        return item;
    }

    private Item NewItem(string id, JsonObject fields) => new(id, ++_nextIndex, Now, Now, NextVersion(), fields);

    private string NextVersion() => (++_nextVersion).ToString(CultureInfo.InvariantCulture);

    private static JsonObject WithoutSystemFields(JsonObject body)
        => new(body.Where(p => !p.Key.StartsWith("fenritor_", StringComparison.Ordinal)).Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())));

    /// <summary>Refuses fields that break the collection's required and unique rules.</summary>
    private static JsonObject Checked(Collection collection, string id, JsonObject fields)
    {
        foreach (var field in collection.Fields)
        {
            var value = fields[field.Name];
            var isNull = value == null || value.GetValueKind() == JsonValueKind.Null;
            if (field.IsRequired && isNull)
                throw new Refused(Error(400, "VALIDATION_ERROR", $"Field '{field.Name}' is required.", field.Name));
            if (field.IsUnique && !isNull && collection.Items.Values.Any(other => other.Id != id && JsonNode.DeepEquals(other.Fields[field.Name], value)))
                throw new Refused(Error(409, "DUPLICATE_KEY", $"Field '{field.Name}' must be unique; '{Filter.Text(value!)}' is taken.", field.Name));
        }
        return fields;
    }

    /// <summary>A stored value by field name, the system fields included.</summary>
    private static JsonNode? Value(Item item, string name) => name switch
    {
        "fenritor_id" => item.Id,
        "fenritor_index" => item.Index,
        "fenritor_created_at" => item.Created.ToString("O", CultureInfo.InvariantCulture),
        "fenritor_updated_at" => item.Updated.ToString("O", CultureInfo.InvariantCulture),
        "fenritor_version" => item.Version,
        _ => item.Fields[name]
    };

    private static ItemResponse<JsonObject> ItemAnswer(Item item, IReadOnlyCollection<string>? fields = null) => new()
    {
        Data = new JsonObject(item.Fields.Where(p => fields == null || fields.Contains(p.Key)).Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone()))),
        Metadata = new ItemMetadata { Id = item.Id, Index = item.Index, CreatedAt = item.Created, UpdatedAt = item.Updated, Version = item.Version }
    };

    /// <summary>Filters, sorts, pages and projects items as the query string asks.</summary>
    private static IResult Query(IEnumerable<Item> items, HttpContext context)
    {
        var query = context.Request.Query;
        Func<Func<string, JsonNode?>, bool> match;
        try
        {
            match = Filter.Parse(query["filter"]);
        }
        catch (FormatException ex)
        {
            return Error(400, "INVALID_FILTER", ex.Message);
        }

        IEnumerable<Item> matching = items.Where(item => match(name => Value(item, name))).OrderBy(item => item.Index);
        var sort = query["sort"].ToString();
        if (sort.Length > 0)
        {
            IOrderedEnumerable<Item>? ordered = null;
            foreach (var key in sort.Split(','))
            {
                var (name, descending) = (key.Split(':')[0], key.EndsWith(":desc", StringComparison.Ordinal));
                var comparer = Comparer<Item>.Create((a, b) => Filter.Compare(Value(a, name), Value(b, name)) * (descending ? -1 : 1));
                ordered = ordered == null ? matching.Order(comparer) : ordered.ThenBy(item => item, comparer);
            }
            matching = ordered!;
        }

        var all = matching.ToList();
        var offset = Number(context, "offset", 0);
        var limit = Number(context, "limit", 100);
        var fields = query["fields"].ToString() is { Length: > 0 } list ? list.Split(',') : null;
        var page = all.Skip(offset).Take(limit).Select(item => ItemAnswer(item, fields)).ToList();
        return Answer(new
        {
            Data = page,
            Metadata = new CollectionMetadata { Count = all.Count, Limit = limit, Offset = offset, HasMore = offset + page.Count < all.Count }
        });
    }

    /// <summary>Applies every operation or none; a version that differs refuses the whole transaction.</summary>
    private IResult Commit(TransactionRequest request)
    {
        if (request.Operations.Count == 0)
            return Error(400, "VALIDATION_ERROR", "The transaction has no operation.");

        var before = _collections.Values.ToDictionary(c => c, c => new Dictionary<string, Item>(c.Items));
        try
        {
            var results = new List<TransactionOperationResult>();
            foreach (var operation in request.Operations)
            {
                if (!_collections.TryGetValue(operation.Collection, out var collection))
                    throw new Refused(NoCollection(operation.Collection));
                Item? stored = null;
                if (operation.Op != "create" && !collection.Items.TryGetValue(operation.Id ?? string.Empty, out stored))
                    throw new Refused(NoItem(collection.Name, operation.Id));
                if (stored != null && operation.IfMatch != null && operation.IfMatch != stored.Version)
                    throw new Refused(Error(409, "CONFLICT", $"Item '{stored.Id}' of '{collection.Name}' is at version {stored.Version}, not {operation.IfMatch}."));

                var item = operation.Op switch
                {
                    "create" => Create(collection, Body(operation)),
                    "update" => Update(collection, stored!.Id, Body(operation)),
                    "delete" => Removed(collection, stored!),
                    "check" => stored!,
                    _ => throw new Refused(Error(400, "VALIDATION_ERROR", $"Unknown operation '{operation.Op}'."))
                };
                results.Add(new TransactionOperationResult { Id = item.Id, Version = item.Version });
            }
            return Answer(new TransactionResponse { Results = results });
        }
        catch (Refused refused)
        {
            foreach (var (collection, items) in before)
                collection.Items = items;
            return refused.Result;
        }
    }

    private static Item Removed(Collection collection, Item item)
    {
        collection.Items.Remove(item.Id);
        return item;
    }

    private static JsonObject Body(TransactionOperation operation)
        => operation.Item is { } item ? JsonNode.Parse(item.GetRawText())!.AsObject() : throw new Refused(Error(400, "VALIDATION_ERROR", $"The {operation.Op} operation has no item."));

    private static async Task<T> Read<T>(HttpContext context)
        => (await JsonSerializer.DeserializeAsync<T>(context.Request.Body, Json))!;

    private static int Number(HttpContext context, string name, int fallback)
        => int.TryParse(context.Request.Query[name], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    private static IResult NoCollection(string c) => Error(404, "COLLECTION_NOT_FOUND", $"Collection '{c}' does not exist.");

    private static IResult NoItem(string c, string? id) => Error(404, "ITEM_NOT_FOUND", $"Item '{id}' does not exist in '{c}'.");

    /// <summary>An error answer, as the client reads it.</summary>
    internal static IResult Error(int status, string code, string message, string? field = null)
        => new JsonAnswer(new { Errors = new[] { new { Code = code, Message = message, StatusCode = status, Field = field } } }, status);

    internal static IResult Answer(object? value) => new JsonAnswer(value, 200);

    /// <summary>A JSON answer with its Content-Length, which the client reads to find content.</summary>
    private sealed class JsonAnswer(object? value, int status) : IResult
    {
        public Task ExecuteAsync(HttpContext context)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength = bytes.Length;
            return context.Response.Body.WriteAsync(bytes).AsTask();
        }
    }
}
