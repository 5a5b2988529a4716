using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using fenritor.Models;

namespace fenritor.Client;

public interface IAssetClient : IDisposable
{
    /// <summary>
    /// Retrieves a list of assets with optional filtering, sorting, and pagination.
    /// </summary>
    /// <param name="limit">Maximum number of assets to return. Default is 100.</param>
    /// <param name="offset">Number of assets to skip (for pagination). Default is 0.</param>
    /// <param name="fields">Comma-separated list of fields to include in response.</param>
    /// <param name="sort">Field to sort by. Prefix with '-' for descending order.</param>
    /// <param name="fileType">Filter by media type.</param>
    /// <param name="name">Filter by asset name (partial match).</param>
    /// <param name="minSize">Minimum file size in bytes.</param>
    /// <param name="maxSize">Maximum file size in bytes.</param>
    /// <param name="includeDeleted">Include soft deleted assets in the results. Default is <c>false</c>.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Collection of asset metadata.</returns>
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
    /// Gets metadata for a specific asset (post-image only — pre-image fields like page_count,
    /// rotation and is_scanned are not part of this object).
    /// </summary>
    /// <param name="uid">The asset UID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Asset metadata.</returns>
    Task<AssetMetadata> GetAssetMetadataAsync(
        Guid uid,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the image-form content of an asset (transform applied, page 1, scanned). Narrow
    /// contract — for other renderings or page ranges use the streaming
    /// <see cref="DownloadAsync(Guid, AssetTransform?, bool, CancellationToken)"/>, or
    /// <see cref="GetDownloadUrlAsync(Guid, AssetTransform?, bool, bool, CancellationToken)"/>
    /// with an <c>extract</c> block for inline (base64) content.
    /// </summary>
    /// <param name="uid">The asset UID.</param>
    /// <param name="includeDeleted">Include soft deleted assets. Default is <c>false</c>.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Asset content as byte array.</returns>
    /// <remarks>
    /// <para>Buffers the payload; does not resume a dropped connection (the transaction still is).
    /// Prefer the streaming <see cref="DownloadAsync(Guid, AssetTransform?, bool, CancellationToken)"/>
    /// for large assets.</para>
    /// </remarks>
    Task<byte[]?> GetAssetContentAsync(
        Guid uid,
        bool includeDeleted = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the original stored bytes of an asset.
    /// Buffers the payload; does not resume a dropped connection (the transaction still is).
    /// Prefer the streaming <see cref="DownloadAsync(Guid, AssetTransform?, bool, CancellationToken)"/>
    /// for large assets.
    /// </summary>
    /// <param name="uid">The asset UID.</param>
    /// <param name="includeDeleted">Include soft deleted assets. Default is false.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Original asset content as byte array.</returns>
    Task<byte[]?> GetOriginalAssetContentAsync(
        Guid uid,
        bool includeDeleted = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the transformed post-image content of an asset.
    /// Buffers the payload; does not resume a dropped connection (the transaction still is).
    /// Prefer the streaming <see cref="DownloadAsync(Guid, AssetTransform?, bool, CancellationToken)"/>
    /// for large assets.
    /// </summary>
    /// <param name="uid">The asset UID.</param>
    /// <param name="transform">Transform descriptor.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Transformed asset content as byte array.</returns>
    Task<byte[]?> GetAssetContentAsync(
        Guid uid,
        AssetTransform transform,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates an asset metadata record without uploading content.
    /// </summary>
    /// <param name="assetName">Asset name.</param>
    /// <param name="metadata">Initial metadata (optional).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Created asset metadata.</returns>
    Task<AssetMetadata> CreateAssetAsync(
        string assetName,
        AssetMetadata? metadata = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads asset content for an existing asset metadata record.
    ///
    /// <para><strong>Deprecated:</strong> content is base64-encoded into the JSON body and
    /// relayed through the API, capping uploads at the request-body limit and loading the whole
    /// payload into memory on both sides. Use <see cref="UploadAsync"/>, which hands the data
    /// to the storage service on a scoped signed URL.</para>
    /// </summary>
    /// <param name="uid">The asset UID.</param>
    /// <param name="content">Asset file content to upload.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Asset metadata after upload.</returns>
    [Obsolete("Sends the content base64-encoded through the API. Use UploadAsync, which goes through the storage service.")]
    Task<AssetMetadata> UploadAssetContentAsync(
        Guid uid,
        byte[] content,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates asset metadata without changing content.
    /// </summary>
    /// <param name="uid">The asset UID.</param>
    /// <param name="metadata">Metadata to update.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task representing async operation.</returns>
    Task UpdateAssetMetadataAsync(
        Guid uid,
        AssetMetadataUpdate metadata,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes an asset. By default performs a soft delete.
    /// </summary>
    /// <param name="uid">The asset UID.</param>
    /// <param name="purge">If true, permanently removes the asset and its content. Default is false.</param>
    /// <param name="force">If true, performs the operation even if the asset is already soft-deleted. Only applies to soft-delete operations.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True on success.</returns>
    Task<bool> DeleteAssetAsync(
        Guid uid,
        bool purge = false,
        bool force = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Restores a soft-deleted asset.
    /// </summary>
    /// <param name="uid">The asset UID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task representing async operation.</returns>
    Task RestoreAssetAsync(
        Guid uid,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads asset content for an existing asset metadata record.
    /// </summary>
    /// <param name="uid">The asset UID.</param>
    /// <param name="content">Asset file content to upload.</param>
    /// <param name="options">Upload options such as MIME type and filename.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Asset metadata after upload.</returns>
    /// <remarks>
    /// <para>
    /// Takes an upload session from the API and streams the content straight to the storage
    /// service on per-part signed URLs, finalizing through the API. Content has no size
    /// ceiling, and the background worker scans and transforms in place, charging the size
    /// quota on process success.
    /// </para>
    /// <para>
    /// A dropped connection resumes via the <see cref="ResumeUploadAsync"/> facility; the
    /// session tracks server-confirmed parts, so an already-landed part is never re-sent. The
    /// exception that ends an interrupted upload carries that session in <c>Data["session"]</c>.
    /// </para>
    /// </remarks>
    Task<AssetMetadata> UploadAsync(
        Guid uid,
        Stream content,
        AssetUploadOptions? options = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resumes a previously interrupted <see cref="UploadAsync"/>, correcting to however many
    /// leading parts already landed — nothing is re-sent, even if the local stream's position
    /// disagrees with the server's.
    /// </summary>
    Task<AssetMetadata> ResumeUploadAsync(
        Guid uid,
        string session,
        Stream content,
        AssetUploadOptions? options = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets quota usage for asset content. With no scope, returns the system size cap and the
    /// scopes carrying a configured cap.
    /// </summary>
    Task<AssetQuotaUsage> GetQuotaUsageAsync(
        string? scope = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Issues a short-lived download token and returns an unconsumed transfer order.
    /// By default the URL is a storage signed URL (the API stays off the data path). With
    /// <paramref name="inline"/> the bytes are inlined base64 in the order instead — the
    /// <see cref="DownloadAsync(Guid, AssetTransform?, bool, CancellationToken)"/> receiving
    /// style, useful when the caller needs the token and signed URL but not to move the bytes,
    /// sparing the round trip through the API.
    /// </summary>
    Task<TransferOrder> GetDownloadUrlAsync(
        Guid uid,
        AssetTransform? transform = null,
        bool original = false,
        bool inline = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads asset content as a stream, transferring direct from a storage signed URL when
    /// attachments are stored remotely (chunk links and confirmations go through the API); the
    /// API stays off the data path.
    /// </summary>
    /// <remarks>
    /// The transfer is stateless: the transaction — a stored tape reference and per-chunk
    /// digests — is signed by the API. A dropped connection resumes with a plain ranged
    /// (<c>Range: bytes=…</c>) request at the bytes already received, against the same URL or
    /// a fresh one from a new transaction; each chunk is verified as it is read.
    /// </remarks>
    Task<Stream?> DownloadAsync(
        Guid uid,
        AssetTransform? transform = null,
        bool original = false,
        CancellationToken cancellationToken = default);
}
