namespace fenritor.Client;

/// <summary>
/// リトライ遅延戦略
/// </summary>
public enum RetryDelayStrategy
{
    /// <summary>
    /// 固定値（すべてのリトライで同じ基本ディレイを使用）
    /// </summary>
    Fixed,
    
    /// <summary>
    /// 線形増加（基本ディレイ * リトライ回数）
    /// </summary>
    Linear,
    
    /// <summary>
    /// 指数バックオフ（基本ディレイ * 2^リトライ回数）
    /// </summary>
    Exponential
}
