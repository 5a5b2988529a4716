using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using fenritor.Models;

namespace fenritor.Client;

/// <summary>
/// Fenritor SaaSクライアントのインターフェースです。
/// </summary>
public interface IFenritorClient : IDisposable
{
    /// <summary>
    /// クライアント名を取得します。
    /// </summary>
    string Name { get; }

    /// <summary>
    /// ベースURLを取得します。
    /// </summary>
    string BaseUrl { get; }

    /// <summary>
    /// モデルのクエリビルダーを作成します。
    /// </summary>
    /// <typeparam name="TModel">モデルの型</typeparam>
    /// <returns>クエリビルダー</returns>
    FenritorQuery<TModel> Query<TModel>() where TModel : class;

    /// <summary>
    /// IDでモデルを取得します。
    /// </summary>
    /// <typeparam name="TModel">モデルの型</typeparam>
    /// <param name="id">ID</param>
    /// <returns>モデル</returns>
    Task<TModel> GetByIdAsync<TModel>(object id) where TModel : class;

    /// <summary>
    /// IDでモデルを取得します。
    /// </summary>
    /// <typeparam name="TModel">モデルの型</typeparam>
    /// <param name="id">ID</param>
    /// <param name="cancellationToken">キャンセルトークン</param>
    /// <returns>モデル</returns>
    Task<TModel> GetByIdAsync<TModel>(object id, CancellationToken cancellationToken) where TModel : class;

    /// <summary>
    /// モデルを作成します。
    /// </summary>
    /// <typeparam name="TModel">モデルの型</typeparam>
    /// <param name="entity">モデル</param>
    /// <returns>作成されたモデル</returns>
    Task<TModel> CreateAsync<TModel>(TModel entity) where TModel : class;

    /// <summary>
    /// モデルを作成します。
    /// </summary>
    /// <typeparam name="TModel">モデルの型</typeparam>
    /// <param name="entity">モデル</param>
    /// <param name="cancellationToken">キャンセルトークン</param>
    /// <returns>作成されたモデル</returns>
    Task<TModel> CreateAsync<TModel>(TModel entity, CancellationToken cancellationToken) where TModel : class;

    /// <summary>
    /// モデルを更新します。
    /// </summary>
    /// <typeparam name="TModel">モデルの型</typeparam>
    /// <param name="entity">モデル</param>
    /// <returns>更新されたモデル</returns>
    Task<TModel> UpdateAsync<TModel>(TModel entity) where TModel : class;

    /// <summary>
    /// モデルを更新します。
    /// </summary>
    /// <typeparam name="TModel">モデルの型</typeparam>
    /// <param name="entity">モデル</param>
    /// <param name="cancellationToken">キャンセルトークン</param>
    /// <returns>更新されたモデル</returns>
    Task<TModel> UpdateAsync<TModel>(TModel entity, CancellationToken cancellationToken) where TModel : class;

    /// <summary>
    /// IDでモデルを削除します。
    /// </summary>
    /// <typeparam name="TModel">モデルの型</typeparam>
    /// <param name="id">ID</param>
    /// <returns>削除が成功したかどうか</returns>
    Task<bool> DeleteAsync<TModel>(object id) where TModel : class;

    /// <summary>
    /// IDでモデルを削除します。
    /// </summary>
    /// <typeparam name="TModel">モデルの型</typeparam>
    /// <param name="id">ID</param>
    /// <param name="cancellationToken">キャンセルトークン</param>
    /// <returns>削除が成功したかどうか</returns>
    Task<bool> DeleteAsync<TModel>(object id, CancellationToken cancellationToken) where TModel : class;

    /// <summary>
    /// モデルを削除します。
    /// </summary>
    /// <typeparam name="TModel">モデルの型</typeparam>
    /// <param name="entity">モデル</param>
    /// <returns>削除が成功したかどうか</returns>
    Task<bool> DeleteAsync<TModel>(TModel entity) where TModel : class;

    /// <summary>
    /// モデルを削除します。
    /// </summary>
    /// <typeparam name="TModel">モデルの型</typeparam>
    /// <param name="entity">モデル</param>
    /// <param name="cancellationToken">キャンセルトークン</param>
    /// <returns>削除が成功したかどうか</returns>
    Task<bool> DeleteAsync<TModel>(TModel entity, CancellationToken cancellationToken) where TModel : class;

    /// <summary>
    /// コレクションを作成します。
    /// </summary>
    Task<bool> CreateCollectionAsync<TModel>(CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// コレクションを削除します。
    /// </summary>
    Task<bool> DeleteCollectionAsync<TModel>(CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// コレクションを切り捨てます。
    /// </summary>
    Task<bool> TruncateCollectionAsync<TModel>(bool cascade = false, CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// コレクションが存在するかどうかを確認します。
    /// </summary>
    Task<bool> CollectionExistsAsync<TModel>(CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// コレクションが存在しない場合に作成します。
    /// </summary>
    Task<bool> EnsureCollectionExistsAsync<TModel>(CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// フィールドを追加します。
    /// </summary>
    Task<bool> AddFieldAsync<TModel>(string fieldName, string fieldType, UniFieldOptions? options = null, CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// フィールドを更新します。
    /// </summary>
    Task<bool> UpdateFieldAsync<TModel>(string fieldName, UniFieldOptions options, CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// フィールドを削除します。
    /// </summary>
    Task<bool> DeleteFieldAsync<TModel>(string fieldName, CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// コレクションのスキーマを同期します。
    /// </summary>
    Task<CollectionSyncResult> SyncCollectionSchemaAsync<TModel>(bool removeExtraFields = false, CancellationToken cancellationToken = default) where TModel : class;

    /// <summary>
    /// コレクション情報を取得します。
    /// </summary>
    Task<CollectionInfo?> GetCollectionInfoAsync<TModel>() where TModel : class;

    /// <summary>
    /// コレクション情報を取得します。
    /// </summary>
    Task<CollectionInfo?> GetCollectionInfoAsync<TModel>(CancellationToken cancellationToken) where TModel : class;

    /// <summary>
    /// バルク作成を実行します。
    /// </summary>
    Task<List<TModel>> BulkCreateAsync<TModel>(List<TModel> entities) where TModel : class;

    /// <summary>
    /// バルク作成を実行します。
    /// </summary>
    Task<List<TModel>> BulkCreateAsync<TModel>(List<TModel> entities, CancellationToken cancellationToken) where TModel : class;

    /// <summary>
    /// バルク更新を実行します。
    /// </summary>
    Task<List<TModel>> BulkUpdateAsync<TModel>(List<TModel> entities) where TModel : class;

    /// <summary>
    /// バルク更新を実行します。
    /// </summary>
    Task<List<TModel>> BulkUpdateAsync<TModel>(List<TModel> entities, CancellationToken cancellationToken) where TModel : class;

    /// <summary>
    /// バルク削除を実行します（ID指定）。
    /// </summary>
    Task<int> BulkDeleteAsync<TModel>(List<object> ids) where TModel : class;

    /// <summary>
    /// バルク削除を実行します（ID指定）。
    /// </summary>
    Task<int> BulkDeleteAsync<TModel>(List<object> ids, CancellationToken cancellationToken) where TModel : class;

    /// <summary>
    /// バルク削除を実行します（エンティティ指定）。
    /// </summary>
    Task<int> BulkDeleteAsync<TModel>(List<TModel> entities) where TModel : class;

    /// <summary>
    /// バルク削除を実行します（エンティティ指定）。
    /// </summary>
    Task<int> BulkDeleteAsync<TModel>(List<TModel> entities, CancellationToken cancellationToken) where TModel : class;
}
