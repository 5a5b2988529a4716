using fenritor.Client.Attributes;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace fenritor.Client.Migrations;

/// <summary>
/// JSON converter that handles schema versioning and migration for document collections
/// </summary>
public class VersionAwareJsonConverter<T> : JsonConverter<T> where T : class
{
    private readonly SchemaMigrationService _migrationService;
    private readonly bool _throwOnMigrationError;

    public const string VersionFieldName = "_schemaVersion";
    public const string TypeDiscriminatorFieldName = "_type";

    public VersionAwareJsonConverter(SchemaMigrationService? migrationService = null, bool throwOnMigrationError = false)
    {
        _migrationService = migrationService ?? new SchemaMigrationService();
        _throwOnMigrationError = throwOnMigrationError;
    }

    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A copy of the reader at the value's start, for the retry below
        var retryReader = reader;
        try
        {
            // Buffers the entire value so its raw text can be parsed more than once.
            using var document = JsonDocument.ParseValue(ref reader);
            var root = document.RootElement;

            // Check if this is a versioned document
            if (root.TryGetProperty(VersionFieldName, out var versionProperty) && 
                versionProperty.ValueKind == JsonValueKind.Number)
            {
                var rawData = root.GetRawText();
                // Throws if the number does not fit in an int, and the catch below then handles it
                // as a JsonException.
                var documentVersion = versionProperty.GetInt32();
                var currentVersion = _migrationService.GetCurrentSchemaVersion(typeToConvert);

                // If versions match, deserialize normally
                if (documentVersion == currentVersion)
                {
                    // Read without this converter and its factory, so T is not resolved back here.
                    return JsonSerializer.Deserialize<T>(rawData, WithoutVersioning(options));
                }

                // Version mismatch - need to migrate
                // Temporarily remove this converter to avoid recursion
                var tempOptions = WithoutVersioning(options);

                // Deserialize with original structure (without version-aware converter)
                var originalData = JsonSerializer.Deserialize(rawData, SourceType(typeToConvert, documentVersion, currentVersion), tempOptions);

                if (originalData != null)
                {
                    try
                    {
                        // Apply migrations
                        var migratedData = Task.Run(() => 
                            _migrationService.MigrateDataAsync(originalData, typeToConvert, documentVersion, currentVersion))
                            .GetAwaiter().GetResult();

                        // The async migration runs on the thread pool and is waited on
                        // synchronously, because Read cannot be async.
                        if (migratedData is T result)
                            return result;

                        // A result of a different type is converted by writing it to JSON and
                        // reading it back as T with the original options.
                        if (migratedData != null)
                        {
                            // Round-trip the migrated data into the target type
                            var migratedBytes = JsonSerializer.SerializeToUtf8Bytes<object>(migratedData, tempOptions);
                            var migratedReader = new Utf8JsonReader(migratedBytes);
                            return JsonSerializer.Deserialize<T>(ref migratedReader, tempOptions);
                        }
                    }
                    catch (Exception)
                    {
                        // By default a failed migration is swallowed and the document is read
                        // as-is below.
                        if (_throwOnMigrationError)
                            throw;
                    }
                }
            }

            // No version info or migration not applied - deserialize as-is
            return JsonSerializer.Deserialize<T>(root.GetRawText(), WithoutVersioning(options));
        }
        catch (JsonException)
        {
            // Attempt migration on parse failure if we have version info
            try
            {
                // Parses from the copy, since the first ParseValue already moved the reader past
                // the value.
                using var document = JsonDocument.ParseValue(ref retryReader);
                var root = document.RootElement;
                
                if (root.TryGetProperty(VersionFieldName, out var versionProperty) && 
                    versionProperty.ValueKind == JsonValueKind.Number)
                {
                    var documentVersion = versionProperty.GetInt32();
                    var currentVersion = _migrationService.GetCurrentSchemaVersion(typeToConvert);
                    
                    if (documentVersion != currentVersion)
                    {
                        // Temporarily remove this converter
                        var tempOptions = WithoutVersioning(options);
                        
                        var originalData = JsonSerializer.Deserialize(root.GetRawText(), SourceType(typeToConvert, documentVersion, currentVersion), tempOptions);
                        if (originalData != null)
                        {
                            var migratedData = Task.Run(() => 
                                _migrationService.MigrateDataAsync(originalData, typeToConvert, documentVersion, currentVersion))
                                .GetAwaiter().GetResult();
                            
                            if (migratedData is T result)
                                return result;
                        }
                    }
                }
            }
            catch { /* Fall through to throw original exception */ }
            
            // Rethrows the original JsonException whenever the retry does not return a T.
            throw;
        }
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        // Write adds no _schemaVersion field, so documents written here carry no version unless
        // the model has its own.
        if (value == null)
            return;

        // Serialize the object normally, without this converter and its factory
        JsonSerializer.Serialize(writer, value, value.GetType(), WithoutVersioning(options));
    }

    /// <summary>
    /// The type that the first migration step from the document's version takes, so an older
    /// document is read in its own shape and keeps fields renamed or removed since; the current
    /// type where there is no such step.
    /// </summary>
    private Type SourceType(Type typeToConvert, int documentVersion, int currentVersion) =>
        (documentVersion < currentVersion ? _migrationService.GetMigrationPath(typeToConvert, documentVersion, currentVersion)?.FirstOrDefault() : null)
            ?.GetType().GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ISchemaMigration<,>))
            ?.GetGenericArguments()[0] ?? typeToConvert;

    /// <summary>
    /// The options without the version-aware converters, built once: reading or writing T with
    /// them does not come back to this converter.
    /// </summary>
    private JsonSerializerOptions WithoutVersioning(JsonSerializerOptions options)
    {
        if (_plainOptions is { } cached)
            return cached;

        var plain = new JsonSerializerOptions(options);
        foreach (var converter in plain.Converters.Where(c => c is VersionAwareJsonConverter<T> or VersionAwareJsonConverterFactory).ToList())
            plain.Converters.Remove(converter);
        return _plainOptions = plain;
    }

    private JsonSerializerOptions? _plainOptions;
}

/// <summary>
/// JSON converter factory that creates version-aware converters for all types with SchemaVersionAttribute
/// </summary>
public class VersionAwareJsonConverterFactory : JsonConverterFactory
{
    private readonly SchemaMigrationService? _migrationService;

    public VersionAwareJsonConverterFactory() : this(null) { }

    public VersionAwareJsonConverterFactory(SchemaMigrationService? migrationService)
    {
        _migrationService = migrationService;
    }

    public override bool CanConvert(Type typeToConvert)
    {
        // Only types with SchemaVersionAttribute declared directly on them, not inherited, get a
        // versioned converter.
        return typeToConvert.IsClass && 
               typeToConvert.GetCustomAttributes(typeof(SchemaVersionAttribute), false).Length > 0;
    }

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        // A null service makes each converter create its own SchemaMigrationService, each with its
        // own cache and discovery scan.
        return (JsonConverter)Activator.CreateInstance(
            typeof(VersionAwareJsonConverter<>).MakeGenericType(typeToConvert),
            _migrationService, false)!;
    }
}
