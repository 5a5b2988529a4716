namespace fenritor.Client.Validation;

/// <summary>
/// バリデーションメッセージのエラーレベル
/// </summary>
public enum ErrorSeverity : int
{
    /// <summary>
    /// 情報
    /// </summary>
    Info = 0,

    /// <summary>
    /// 警告
    /// </summary>
    Warning = 1,

    /// <summary>
    /// エラー
    /// </summary>
    Error = 2,

    /// <summary>
    /// 致命的エラー
    /// </summary>
    Critical = 3
}
