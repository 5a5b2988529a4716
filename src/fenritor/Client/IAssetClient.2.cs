using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using fenritor.Models;

namespace fenritor.Client;

/// <summary>
/// アセットAPI操作のインターフェース
/// </summary>
public interface IAssetClient : IDisposable
{
    /// <summary>
    /// ファイル一覧を取得
    /// </summary>
    Task<IEnumerable<AssetMetadata>> GetAssetsAsync(
        int limit = 100,
        int offset = 0,
        string? fields = null,
        string? sort = null,
        FileType? fileType = null,
        string? name = null,
        long? minSize = null,
        long? maxSize = null,
        bool includeDeleted = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// ファイルメタデータを取得
    /// </summary>
    Task<AssetMetadata?> GetAssetMetadataAsync(Guid uid, CancellationToken cancellationToken = default);

    /// <summary>
    /// ファイルコンテンツを取得
    /// </summary>
    Task<byte[]?> GetAssetContentAsync(Guid uid, CancellationToken cancellationToken = default);

    /// <summary>
    /// トランスフォーム付きでファイルコンテンツを取得
    /// </summary>
    Task<byte[]?> GetAssetContentAsync(Guid uid, AssetTransform transform, CancellationToken cancellationToken = default);

    /// <summary>
    /// ファイルを作成
    /// </summary>
    Task<AssetMetadata?> CreateAssetAsync(string assetName, AssetMetadata? metadata = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// ファイルコンテンツをアップロード
    /// </summary>
    Task<AssetMetadata?> UploadAssetContentAsync(Guid uid, byte[] content, CancellationToken cancellationToken = default);

    /// <summary>
    /// ファイルメタデータを更新
    /// </summary>
    Task UpdateAssetMetadataAsync(Guid uid, AssetMetadataUpdate metadata, CancellationToken cancellationToken = default);

    /// <summary>
    /// ファイルを削除
    /// </summary>
    Task DeleteAssetAsync(Guid uid, CancellationToken cancellationToken = default);

    /// <summary>
    /// ファイルを復元
    /// </summary>
    Task RestoreAssetAsync(Guid uid, CancellationToken cancellationToken = default);
}
