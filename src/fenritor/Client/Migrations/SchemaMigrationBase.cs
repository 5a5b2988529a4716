namespace fenritor.Client.Migrations;

/// <summary>
/// Base class for migrations that implements the core logic
/// </summary>
public abstract class SchemaMigrationBase<TFrom, TTo> : ISchemaMigration<TFrom, TTo>
    where TFrom : class
    where TTo : class
{
    /// <summary>
    /// Version this migration applies to
    /// </summary>
    public abstract int FromVersion { get; }

    /// <summary>
    /// Version this migration migrates to
    /// </summary>
    public abstract int ToVersion { get; }

    /// <summary>
    /// Type of the target model for this migration
    /// </summary>
    public Type TargetType => typeof(TTo);

    /// <summary>
    /// Description of what changed in this migration
    /// </summary>
    public abstract string Description { get; }

    /// <summary>
    /// Performs the actual migration logic
    /// </summary>
    /// <param name="data">Data in source format</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Migrated data in target format</returns>
    public abstract Task<TTo> MigrateAsync(TFrom data, CancellationToken cancellationToken = default);

    /// <summary>
    /// Performs bulk migration of multiple items
    /// </summary>
    /// <param name="dataItems">Items to migrate</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Migrated items</returns>
    public abstract Task<TTo[]> MigrateBulkAsync(TFrom[] dataItems, CancellationToken cancellationToken = default);

    /// <summary>
    /// Performs migration from object to object
    /// </summary>
    /// <param name="data">Source data</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Migrated data</returns>
    public async Task<object> MigrateAsync(object data, CancellationToken cancellationToken = default)
    {
        // Null also fails this pattern match, so a null argument gives ArgumentException rather
        // than ArgumentNullException.
        if (data is not TFrom typedData)
            throw new ArgumentException($"Expected data of type {typeof(TFrom).Name}, but got {data?.GetType().Name ?? "null"}", nameof(data));

        return await MigrateAsync(typedData, cancellationToken);
    }

    /// <summary>
    /// Performs bulk migration on objects
    /// </summary>
    /// <param name="dataItems">Items to migrate</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Migrated items</returns>
    public async Task<object[]> MigrateBulkAsync(object[] dataItems, CancellationToken cancellationToken = default)
    {
        // The output array has the same length and order as the input.
        var typedItems = new TFrom[dataItems.Length];
        for (int i = 0; i < dataItems.Length; i++)
        {
            // Items of the wrong type become null here instead of throwing, so the typed bulk
            // method has to cope with null entries.
            typedItems[i] = (dataItems[i] as TFrom)!;
        }

        // The result may differ in length from the input, because its own length is used.
        var results = await MigrateBulkAsync(typedItems, cancellationToken);
        var objectResults = new object[results.Length];
        for (int i = 0; i < results.Length; i++)
        {
            objectResults[i] = results[i];
        }

        return objectResults;
    }

    /// <summary>
    /// Determines if this migration is applicable for the given data
    /// </summary>
    /// <param name="data">Data to check for compatibility</param>
    /// <returns>True if migration can be applied</returns>
    public virtual bool CanMigrate(object data)
    {
        return data is TFrom;
    }
}
