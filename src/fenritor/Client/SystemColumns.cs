namespace fenritor.Client;

/// <summary>
/// システムカラム名の定義
/// すべてのシステムプロパティは「fenritor_」で始まります
/// </summary>
public static class SystemColumns
{
    /// <summary>
    /// プライマリキー（システムデータベース管理）
    /// </summary>
    public const string Id = "fenritor_id";

    /// <summary>
    /// インデックス（通し番号、自動採番）
    /// </summary>
    public const string Index = "fenritor_index";

    /// <summary>
    /// 作成日時（UTC時刻、日付範囲検索インデックス付き）
    /// </summary>
    public const string CreatedAt = "fenritor_created_at";

    /// <summary>
    /// 更新日時（UTC時刻、日付範囲検索インデックス付き）
    /// </summary>
    public const string UpdatedAt = "fenritor_updated_at";

    /// <summary>
    /// システムフィールドのプレフィックス
    /// </summary>
    public const string SystemFieldPrefix = "fenritor_";
}
