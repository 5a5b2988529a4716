namespace fenritor.Models;

/// <summary>
/// Kind of content an asset holds.
/// </summary>
public enum FileType
{
    /// <summary>Anything else.</summary>
    Other,
    /// <summary>A picture.</summary>
    Image,
    /// <summary>A document such as a PDF or text.</summary>
    Document,
    /// <summary>A video.</summary>
    Video,
    /// <summary>A sound.</summary>
    Audio
}

/// <summary>
/// An asset's record.
/// </summary>
public class AssetMetadata
{
    /// <summary>The asset's UID.</summary>
    public Guid Uid { get; set; }

    /// <summary>The asset's name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>File name of the content.</summary>
    public string? FileName { get; set; }

    /// <summary>MIME type of the content.</summary>
    public string? MimeType { get; set; }

    /// <summary>Kind of content.</summary>
    public FileType? FileType { get; set; }

    /// <summary>Size of the stored content in bytes.</summary>
    public long Size { get; set; }

    /// <summary>Whether the asset is soft-deleted.</summary>
    public bool IsDeleted { get; set; }
}

/// <summary>
/// Changes to an asset's record; unset members stay as they are.
/// </summary>
public class AssetMetadataUpdate
{
    /// <summary>New name.</summary>
    public string? Name { get; set; }

    /// <summary>New file name.</summary>
    public string? FileName { get; set; }

    /// <summary>New MIME type.</summary>
    public string? MimeType { get; set; }

    /// <summary>New kind of content.</summary>
    public FileType? FileType { get; set; }
}

/// <summary>
/// Request to create an asset record.
/// </summary>
public class AssetCreateRequest
{
    /// <summary>The asset's name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Initial metadata.</summary>
    public AssetMetadata? Metadata { get; set; }
}

/// <summary>
/// Image transform asked of the service.
/// </summary>
public class AssetTransform
{
    /// <summary>Width in pixels.</summary>
    public int? Width { get; set; }

    /// <summary>Height in pixels.</summary>
    public int? Height { get; set; }

    /// <summary>Output format, e.g. png.</summary>
    public string? Format { get; set; }

    /// <summary>The transform as query parameters; empty when nothing is set.</summary>
    public string ToQueryString()
    {
        var parts = new List<string>();
        if (Width.HasValue) parts.Add($"width={Width.Value}");
        if (Height.HasValue) parts.Add($"height={Height.Value}");
        if (!string.IsNullOrEmpty(Format)) parts.Add($"format={Uri.EscapeDataString(Format)}");
        return string.Join("&", parts);
    }
}

/// <summary>
/// Options of a streamed upload.
/// </summary>
public class AssetUploadOptions
{
    /// <summary>MIME type of the content.</summary>
    public string? MimeType { get; set; }

    /// <summary>File name of the content.</summary>
    public string? FileName { get; set; }
}

/// <summary>
/// Stored size against the size cap.
/// </summary>
public class AssetQuotaUsage
{
    /// <summary>The scope asked for; null for the whole system.</summary>
    public string? Scope { get; set; }

    /// <summary>Bytes stored.</summary>
    public long UsedBytes { get; set; }

    /// <summary>Size cap in bytes.</summary>
    public long CapBytes { get; set; }
}

/// <summary>
/// A download ticket: a signed URL, or the content itself when asked inline.
/// </summary>
public class TransferOrder
{
    /// <summary>Download token.</summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>Signed URL of the content.</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>When the URL stops working.</summary>
    public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>The content, when asked inline.</summary>
    public byte[]? Content { get; set; }
}
