namespace fenritor.Client;

/// <summary>
/// Fenritor SaaSクライアントファクトリーのインターフェースです。
/// </summary>
public interface IFenritorClientFactory
{
    /// <summary>
    /// 指定した名前のクライアントを作成します。
    /// </summary>
    /// <param name="name">クライアント名</param>
    /// <returns>クライアント</returns>
    IFenritorClient CreateClient(string name);

    /// <summary>
    /// デフォルトのクライアントを作成します。
    /// </summary>
    /// <returns>クライアント</returns>
    IFenritorClient CreateClient();
}
