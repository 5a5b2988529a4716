using System.Text.Json;
using System.Text.Json.Serialization;

namespace fenritor.Client.Migrations;

/// <summary>
/// Represents a schema migration for transforming data between different schema versions.
/// </summary>
public interface ISchemaMigration
{
    /// <summary>
    /// Gets the source schema version.
    /// </summary>
    int FromVersion { get; }

    /// <summary>
    /// Gets the target schema version.
    /// </summary>
    int ToVersion { get; }

    /// <summary>
    /// Gets the target model type for this migration.
    /// </summary>
    Type TargetType { get; }

    /// <summary>
    /// Asynchronously migrates data from the source schema version to the target schema version.
    /// </summary>
    /// <param name="data">The data to migrate.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task representing the migration operation with the migrated data.</returns>
    Task<object?> MigrateAsync(object data, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asynchronously migrates multiple data items in bulk.
    /// </summary>
    /// <param name="dataItems">The data items to migrate.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task representing the migration operation with the migrated data.</returns>
    Task<object[]> MigrateBulkAsync(object[] dataItems, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if this migration can handle the specified data type.
    /// </summary>
    /// <param name="data">The data to check.</param>
    /// <returns>True if this migration can handle the data; otherwise, false.</returns>
    bool CanMigrate(object data);

    /// <summary>
    /// Gets the description of this migration.
    /// </summary>
    string Description { get; }
}

/// <summary>
/// Represents a typed schema migration.
/// </summary>
/// <typeparam name="TFrom">The source type.</typeparam>
/// <typeparam name="TTo">The target type.</typeparam>
public interface ISchemaMigration<TFrom, TTo> : ISchemaMigration where TFrom : class where TTo : class
{
    /// <summary>
    /// Asynchronously migrates data from the source type to the target type.
    /// </summary>
    /// <param name="data">The data to migrate.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task representing the migration operation with the migrated data.</returns>
    Task<TTo> MigrateAsync(TFrom data, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asynchronously migrates multiple data items in bulk.
    /// </summary>
    /// <param name="dataItems">The data items to migrate.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task representing the migration operation with the migrated data.</returns>
    Task<TTo[]> MigrateBulkAsync(TFrom[] dataItems, CancellationToken cancellationToken = default);
}

/// <summary>
/// Base class for schema migrations.
/// </summary>
/// <typeparam name="TFrom">The source type.</typeparam>
/// <typeparam name="TTo">The target type.</typeparam>
public abstract class SchemaMigrationBase<TFrom, TTo> : ISchemaMigration<TFrom, TTo> where TFrom : class where TTo : class
{
    /// <summary>
    /// Gets the source schema version.
    /// </summary>
    public abstract int FromVersion { get; }

    /// <summary>
    /// Gets the target schema version.
    /// </summary>
    public abstract int ToVersion { get; }

    /// <summary>
    /// Gets the target model type for this migration.
    /// </summary>
    public Type TargetType => typeof(TTo);

    /// <summary>
    /// Gets the description of this migration.
    /// </summary>
    public abstract string Description { get; }

    /// <summary>
    /// Asynchronously migrates data from the source schema version to the target schema version.
    /// </summary>
    /// <param name="data">The data to migrate.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task representing the migration operation with the migrated data.</returns>
    public async Task<object?> MigrateAsync(object data, CancellationToken cancellationToken = default)
    {
        // Null also fails the pattern, so null throws here rather than being passed to the typed
        // overload.
        if (data is not TFrom typedData)
        {
            throw new ArgumentException($"Expected data of type {typeof(TFrom).Name}, but got {data?.GetType().Name ?? "null"}", nameof(data));
        }

        // The typed overload is chosen because typedData is TFrom; it is the abstract method a
        // subclass implements.
        var result = await MigrateAsync(typedData, cancellationToken);
        return result;
    }

    /// <summary>
    /// Asynchronously migrates multiple data items in bulk.
    /// </summary>
    /// <param name="dataItems">The data items to migrate.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task representing the migration operation with the migrated data.</returns>
    public async Task<object[]> MigrateBulkAsync(object[] dataItems, CancellationToken cancellationToken = default)
    {
        // Every item is converted to the typed array before any migration runs.
        var typedData = new TFrom[dataItems.Length];
        for (int i = 0; i < dataItems.Length; i++)
        {
            // Items of another type become null without an error, so the typed method must cope
            // with null entries.
            typedData[i] = (dataItems[i] as TFrom)!;
        }

        var results = await MigrateBulkAsync(typedData, cancellationToken);
        
        // The output length follows what the typed method returns, which may differ from the input
        // count.
        var objectResults = new object[results.Length];
        for (int i = 0; i < results.Length; i++)
        {
            objectResults[i] = results[i];
        }

        return objectResults;
    }

    /// <summary>
    /// Checks if this migration can handle the specified data type.
    /// </summary>
    /// <param name="data">The data to check.</param>
    /// <returns>True if this migration can handle the data; otherwise, false.</returns>
    public virtual bool CanMigrate(object data)
    {
        // The check is by runtime type only; subclasses may override it to also check the version.
        return data is TFrom;
    }

    /// <summary>
    /// Asynchronously migrates data from the source schema version to the target schema version.
    /// </summary>
    /// <param name="data">The data to migrate.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task representing the migration operation with the migrated data.</returns>
    public abstract Task<TTo> MigrateAsync(TFrom data, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asynchronously migrates multiple data items in bulk.
    /// </summary>
    /// <param name="dataItems">The data items to migrate.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task representing the migration operation with the migrated data.</returns>
    public abstract Task<TTo[]> MigrateBulkAsync(TFrom[] dataItems, CancellationToken cancellationToken = default);
}

/// <summary>
/// Attribute for marking schema migrations.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public class SchemaMigrationAttribute : Attribute
{
    /// <summary>
    /// Gets the source schema version.
    /// </summary>
    public int FromVersion { get; }

    /// <summary>
    /// Gets the target schema version.
    /// </summary>
    public int ToVersion { get; }

    /// <summary>
    /// Gets the migration type.
    /// </summary>
    public Type MigrationType { get; }

    /// <summary>
    /// Gets the description of this migration.
    /// </summary>
    public string? Description { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="SchemaMigrationAttribute"/> class.
    /// </summary>
    /// <param name="fromVersion">The source schema version.</param>
    /// <param name="toVersion">The target schema version.</param>
    /// <param name="migrationType">The migration type.</param>
    /// <param name="description">The description of this migration.</param>
    public SchemaMigrationAttribute(int fromVersion, int toVersion, Type migrationType, string? description = null)
    {
        // Stored as given; the constructor checks neither the order of the versions nor the
        // migration type.
        FromVersion = fromVersion;
        ToVersion = toVersion;
        MigrationType = migrationType;
        Description = description;
    }
}
