namespace fenritor.Client.Attributes;

/// <summary>
/// ナビゲーションプロパティの読み込み戦略
/// </summary>
public enum ReferenceLoadStrategy
{
    /// <summary>
    /// 遅延読み込み（外部参照時にクエリ実行） - デフォルト
    /// </summary>
    Lazy,
    
    /// <summary>
    /// 即座に読み込み（取得時に参照先も含める）
    /// </summary>
    Eager
}
