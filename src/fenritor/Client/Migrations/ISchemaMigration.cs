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
