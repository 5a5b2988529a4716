namespace fenritor.Client.Migrations;

/// <summary>
/// スキーママイグレーション実行クラスのインターフェース（非ジェネリック）
/// </summary>
public interface ISchemaMigration
{
    /// <summary>
    /// 変換元スキーマバージョン
    /// </summary>
    int FromVersion { get; }

    /// <summary>
    /// 変換先スキーマバージョン
    /// </summary>
    int ToVersion { get; }

    /// <summary>
    /// 説明
    /// </summary>
    string Description { get; }

    /// <summary>
    /// 変換対象の型
    /// </summary>
    Type TargetType { get; }

    /// <summary>
    /// オブジェクトの変換（ボックス化されたオブジェクト用）
    /// </summary>
    Task<object> MigrateAsync(object data, CancellationToken cancellationToken = default);

    /// <summary>
    /// 複数データの変換（ボックス化されたオブジェクト用）
    /// </summary>
    Task<object[]> MigrateBulkAsync(object[] dataItems, CancellationToken cancellationToken = default);

    /// <summary>
    /// 変換可能かどうか検証
    /// </summary>
    bool CanMigrate(object data);
}

/// <summary>
/// スキーママイグレーションのインターフェース
/// </summary>
/// <typeparam name="TFrom">変換元の型</typeparam>
/// <typeparam name="TTo">変換先の型</typeparam>
public interface ISchemaMigration<TFrom, TTo> : ISchemaMigration
    where TFrom : class
    where TTo : class
{
    /// <summary>
    /// データの変換を実行
    /// </summary>
    Task<TTo> MigrateAsync(TFrom data, CancellationToken cancellationToken = default);

    /// <summary>
    /// 複数データの変換を実行
    /// </summary>
    Task<TTo[]> MigrateBulkAsync(TFrom[] dataItems, CancellationToken cancellationToken = default);
}
