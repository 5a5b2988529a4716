using fenritor.Client.Attributes;
using fenritor.Models;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace fenritor.Client.Migrations;

/// <summary>
/// Service for managing schema migrations between different versions of types
/// </summary>
public class SchemaMigrationService
{
    /// <summary>
    /// Built lazily per type and cached for the life of the service; RegisterSchemaVersion
    /// overwrites an entry, but nothing else refreshes it once created.
    /// </summary>
    private readonly ConcurrentDictionary<Type, SchemaVersionInfo> _schemaVersions = new();
    /// <summary>
    /// RegisterMigration replaces a type's list under the write lock instead of changing it, so
    /// GetMigrationsForType and GetMigrationPath read a list that no one changes under them.
    /// </summary>
    private readonly ConcurrentDictionary<Type, List<ISchemaMigration>> _migrations = new();
    private readonly ConcurrentDictionary<string, int> _collectionCurrentVersions = new();
    private readonly ReaderWriterLockSlim _lock = new();
    private readonly ILogger<SchemaMigrationService> _logger;

    public SchemaMigrationService() : this(logger: null)
    {
    }

    public SchemaMigrationService(ILogger<SchemaMigrationService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Gets the current schema version for a type
    /// </summary>
    public int GetCurrentSchemaVersion(Type modelType)
    {
        var versionInfo = GetSchemaVersionInfo(modelType);
        return versionInfo.CurrentVersion;
    }

    /// <summary>
    /// Gets comprehensive schema version information for a type
    /// </summary>
    public SchemaVersionInfo GetSchemaVersionInfo(Type modelType)
    {
        // The factory may run more than once under contention, but only one result is stored. The
        // version comes from SchemaVersionAttribute, else UniCollectionAttribute, else 1.
        return _schemaVersions.GetOrAdd(modelType, type =>
        {
            var versionAttr = type.GetCustomAttributes(typeof(SchemaVersionAttribute), false)
                .FirstOrDefault() as SchemaVersionAttribute;

            // AvailableMigrations is a copy of the list at this moment, so migrations registered
            // later do not show up in an already cached SchemaVersionInfo.
            var migrations = GetMigrationsForType(type);

            return new SchemaVersionInfo
            {
                ModelType = type,
                CurrentVersion = GetSchemaVersionFromAttributes(type),
                IsBreakingChange = versionAttr?.IsBreakingChange ?? false,
                Description = versionAttr?.Description,
                IntroducedDate = versionAttr?.IntroducedDate ?? DateTime.MinValue,
                AvailableMigrations = migrations.ToList()
            };
        });
    }

    /// <summary>
    /// Gets all registered migrations for a type
    /// </summary>
    public List<ISchemaMigration> GetMigrationsForType(Type modelType)
    {
        // Once a type has an entry here, even an empty one, discovery never runs again for it.
        // RegisterMigration called before the first lookup therefore suppresses attribute and
        // assembly discovery for that type.
        return _migrations.GetOrAdd(modelType, type =>
        {
            var migrations = new List<ISchemaMigration>();

            // Check for SchemaMigrationAttribute
            var migrationAttrs = type.GetCustomAttributes(typeof(SchemaMigrationAttribute), true)
                .Cast<SchemaMigrationAttribute>();

            foreach (var attr in migrationAttrs)
            {
                // Needs a public parameterless constructor; a type that is not an ISchemaMigration
                // is silently skipped.
                if (Activator.CreateInstance(attr.MigrationType) is ISchemaMigration migration)
                {
                    migrations.Add(migration);
                }
            }

            // Discover migrations from assemblies
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            // Scans every loaded assembly and instantiates every concrete ISchemaMigration, not
            // only those for this type. Any constructor or GetTypes failure propagates out of
            // GetOrAdd.
            var migrationTypes = assemblies
                .SelectMany(a => a.GetTypes())
                .Where(t => typeof(ISchemaMigration).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract);

            foreach (var migrationType in migrationTypes)
            {
                // A migration named by an attribute and also found here by scanning is added twice
                // as two separate instances.
                if (Activator.CreateInstance(migrationType) is ISchemaMigration migration &&
                    migration.TargetType == modelType)
                {
                    migrations.Add(migration);
                }
            }

            // Sorted by FromVersion, then ToVersion, so callers see steps in ascending order.
            return migrations.OrderBy(m => m.FromVersion).ThenBy(m => m.ToVersion).ToList();
        });
    }

    /// <summary>
    /// Gets the migration path from one version to another
    /// </summary>
    public List<ISchemaMigration> GetMigrationPath(Type modelType, int fromVersion, int toVersion)
    {
        // Equal versions give an empty path rather than null, and MigrateDataAsync returns the
        // data unchanged in that case.
        if (fromVersion == toVersion)
            return new List<ISchemaMigration>();

        // Downgrades are rejected outright, not reported as a missing path.
        if (fromVersion > toVersion)
            throw new ArgumentException("Cannot migrate from a newer version to an older version");

        var allMigrations = GetMigrationsForType(modelType);
        var path = new List<ISchemaMigration>();
        var currentVersion = fromVersion;

        // Greedy walk: from each version take the biggest jump that starts exactly there, does not
        // pass the target and still leads to it. With steps 1→2, 1→3 and 2→4, going from 1 to 4
        // picks 1→2 and then 2→4.
        while (currentVersion < toVersion)
        {
            // Find the next migration step
            var nextMigration = allMigrations
                .Where(m => m.FromVersion == currentVersion && m.ToVersion > currentVersion && m.ToVersion <= toVersion)
                .OrderByDescending(m => m.ToVersion) // Prefer larger version jumps
                .FirstOrDefault(m => GetMigrationPath(modelType, m.ToVersion, toVersion) != null);

            // The fallback also takes only a step that starts at the current version, so no step
            // is applied to data already past its FromVersion.
            if (nextMigration == null)
            {
                // Try to find migration that can handle this version
                nextMigration = allMigrations
                    .Where(m => m.FromVersion == currentVersion && m.ToVersion > currentVersion && m.ToVersion <= toVersion)
                    .OrderBy(m => m.ToVersion) // Get the earliest migration that brings us forward
                    .FirstOrDefault();

                if (nextMigration == null)
                {
                    _logger?.LogWarning(
                        "No migration path found from version {FromVersion} to {ToVersion} for type {Type}",
                        currentVersion, toVersion, modelType.Name);
                    // Null means no route, unlike the empty list for equal versions; callers must
                    // check for both.
                    return null; // No migration path available
                }
            }

            path.Add(nextMigration);
            currentVersion = nextMigration.ToVersion;
        }

        return path;
    }

    /// <summary>
    /// Applies migrations to transform data from one version to another
    /// </summary>
    public async Task<object> MigrateDataAsync(object data, Type modelType, int fromVersion, int toVersion, CancellationToken cancellationToken = default)
    {
        if (data == null)
            return null;

        if (fromVersion == toVersion)
            return data;

        var migrationPath = GetMigrationPath(modelType, fromVersion, toVersion);
        // A missing path is not an error here: the input comes back unmigrated, so a caller cannot
        // tell failure from success by the return value.
        if (migrationPath == null || migrationPath.Count == 0)
        {
            _logger?.LogWarning(
                "No migration path available from version {FromVersion} to {ToVersion} for type {Type}",
                fromVersion, toVersion, modelType.Name);
            return data; // Return original data if no migration available
        }

        var currentData = data;

        foreach (var migration in migrationPath)
        {
            // A step that returns null stops the chain, and null is returned as the result.
            if (currentData == null)
                break;

            try
            {
                // A step that refuses the data stops the chain like a step that fails, so no later
                // step runs on the unconverted object.
                if (migration.CanMigrate(currentData))
                {
                    currentData = await migration.MigrateAsync(currentData, cancellationToken);
                    _logger?.LogDebug(
                        "Applied migration from version {From} to {To} for type {Type}",
                        migration.FromVersion, migration.ToVersion, modelType.Name);
                }
                else
                {
                    _logger?.LogWarning(
                        "Migration from {From} to {To} cannot be applied to data of type {DataType}",
                        migration.FromVersion, migration.ToVersion, currentData?.GetType().Name ?? "null");
                    throw new InvalidOperationException(
                        $"Migration from version {migration.FromVersion} to {migration.ToVersion} cannot be applied to data of type {currentData?.GetType().Name}");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex,
                    "Failed to apply migration from version {From} to {To} for type {Type}",
                    migration.FromVersion, migration.ToVersion, modelType.Name);
                // Rethrows after logging, so a failing step aborts the whole chain and earlier
                // results are discarded.
                throw;
            }
        }

        return currentData;
    }

    /// <summary>
    /// Migrates data to the current schema version (the latest version defined in code)
    /// </summary>
    public async Task<object> MigrateToCurrentVersionAsync(object data, Type modelType, int fromVersion, CancellationToken cancellationToken = default)
    {
        var currentVersion = GetCurrentSchemaVersion(modelType);
        return await MigrateDataAsync(data, modelType, fromVersion, currentVersion, cancellationToken);
    }

    /// <summary>
    /// Registers a schema version for a type
    /// </summary>
    public void RegisterSchemaVersion(Type modelType, int version, string? description = null, bool isBreakingChange = false)
    {
        // The lock only orders registrations against each other; the dictionary itself is already
        // thread-safe.
        _lock.EnterWriteLock();
        try
        {
            // Replaces any cached info, including its AvailableMigrations, with an empty migration
            // list and an IntroducedDate of now.
            _schemaVersions.AddOrUpdate(modelType, 
                new SchemaVersionInfo
                {
                    ModelType = modelType,
                    CurrentVersion = version,
                    Description = description,
                    IsBreakingChange = isBreakingChange,
                    IntroducedDate = DateTime.UtcNow
                },
                (_, _) => new SchemaVersionInfo
                {
                    ModelType = modelType,
                    CurrentVersion = version,
                    Description = description,
                    IsBreakingChange = isBreakingChange,
                    IntroducedDate = DateTime.UtcNow
                });
        }
        finally
        {
            _lock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Registers a migration for a type
    /// </summary>
    public void RegisterMigration(Type modelType, ISchemaMigration migration)
    {
        _lock.EnterWriteLock();
        try
        {
            // Creates an empty entry if none exists, which also stops later automatic discovery
            // for this type.
            var migrations = _migrations.GetOrAdd(modelType, _ => new List<ISchemaMigration>());
            // Duplicates are detected by reference equality unless the migration type overrides
            // Equals.
            if (!migrations.Contains(migration))
            {
                // A new list sorted by version takes the old one's place, so a reader enumerating
                // the old list is not disturbed
                _migrations[modelType] = migrations.Append(migration).OrderBy(m => m.FromVersion).ToList();
            }
        }
        finally
        {
            _lock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Registers all migrations from an assembly
    /// </summary>
    public void RegisterMigrationsFromAssembly(System.Reflection.Assembly assembly)
    {
        var migrationTypes = assembly.GetTypes()
            .Where(t => typeof(ISchemaMigration).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract);

        foreach (var type in migrationTypes)
        {
            try
            {
                // Each instance is created and registered on its own, so one constructor that
                // throws is logged and does not stop the rest.
                if (Activator.CreateInstance(type) is ISchemaMigration migration)
                {
                    RegisterMigration(migration.TargetType, migration);
                    _logger?.LogDebug(
                        "Registered migration {MigrationType} for type {TargetType}",
                        type.Name, migration.TargetType.Name);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex,
                    "Failed to create migration instance for type {MigrationType}",
                    type.Name);
            }
        }
    }

    /// <summary>
    /// Gets the schema version for a model type processed by UniCollectionAttribute or SchemaVersionAttribute
    /// </summary>
    public static int GetSchemaVersionFromAttributes(Type modelType)
    {
        // Check for SchemaVersionAttribute first
        var versionAttr = modelType.GetCustomAttributes(typeof(SchemaVersionAttribute), false)
            .FirstOrDefault() as SchemaVersionAttribute;
            
        // SchemaVersionAttribute wins over UniCollectionAttribute; a collection version of zero or
        // less is ignored and 1 is used.
        if (versionAttr != null)
            return versionAttr.Version;

        // Check for UniCollectionAttribute
        var collectionAttr = modelType.GetCustomAttributes(typeof(UniCollectionAttribute), false)
            .FirstOrDefault() as UniCollectionAttribute;
            
        if (collectionAttr != null && collectionAttr.Version > 0)
            return collectionAttr.Version;

        return 1; // Default version
    }
}
