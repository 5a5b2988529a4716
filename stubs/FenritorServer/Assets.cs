// STAND-IN (see Program.cs): asset records, content, upload sessions, quota and the signed storage
// URLs, which this same process serves outside /api. Image transforms are a renderer's work: a
// transformed request is answered with the stored bytes.
using System.Security.Cryptography;
using fenritor.Models;

namespace FenritorServer;

public partial class StandIn
{
    private readonly Dictionary<Guid, Asset> _assets = new();
    private readonly Dictionary<string, Grant> _grants = new();

    private sealed class Asset
    {
        public AssetMetadata Metadata = new();
        public byte[]? Content;
        public byte[]? Original;
        public Dictionary<string, Upload> Uploads = new();
    }

    private sealed class Upload
    {
        public AssetUploadOptions Options = new();
        public Dictionary<int, byte[]> Parts = new();

        /// <summary>How many parts, counted from the first, have landed without a gap.</summary>
        public int Confirmed => Enumerable.Range(1, Parts.Count).TakeWhile(Parts.ContainsKey).Count();
    }

    /// <summary>What a signed storage URL lets its bearer do, and until when.</summary>
    private sealed record Grant(Guid Uid, string? Session, int Part, bool Original, DateTimeOffset Expires);

    private void MapAssets(WebApplication app)
    {
        var assets = app.MapGroup("/api/{version}/assets");

        assets.MapGet("", (HttpContext context) =>
        {
            var query = context.Request.Query;
            var name = query["name"].ToString();
            var fileType = query["fileType"].ToString();
            long? minSize = long.TryParse(query["minSize"], out var min) ? min : null;
            long? maxSize = long.TryParse(query["maxSize"], out var max) ? max : null;
            var sort = query["sort"].ToString();
            lock (_lock)
            {
                var found = _assets.Values.Select(a => a.Metadata)
                    .Where(m => query["includeDeleted"] == "true" || !m.IsDeleted)
                    .Where(m => name.Length == 0 || m.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
                    .Where(m => fileType.Length == 0 || string.Equals(m.FileType?.ToString(), fileType, StringComparison.OrdinalIgnoreCase))
                    .Where(m => (minSize == null || m.Size >= minSize) && (maxSize == null || m.Size <= maxSize));
                var key = sort.TrimStart('-');
                if (key.Length > 0)
                {
                    Func<AssetMetadata, object?> by = key.Equals("size", StringComparison.OrdinalIgnoreCase) ? m => m.Size : m => m.Name;
                    found = sort.StartsWith('-') ? found.OrderByDescending(by) : found.OrderBy(by);
                }
                return Answer(found.Skip(Number(context, "offset", 0)).Take(Number(context, "limit", 100)).ToList());
            }
        });

        assets.MapPost("", (Func<HttpContext, Task<IResult>>)(async context =>
        {
            var request = await Read<AssetCreateRequest>(context);
            lock (_lock)
            {
                var metadata = request.Metadata ?? new AssetMetadata();
                metadata.Uid = Guid.NewGuid();
                metadata.Name = request.Name;
                metadata.Size = 0;
                metadata.IsDeleted = false;
                _assets[metadata.Uid] = new Asset { Metadata = metadata };
                return Answer(metadata);
            }
        }));

        assets.MapGet("/quota", (HttpContext context) =>
        {
            lock (_lock)
                return Answer(new AssetQuotaUsage { Scope = context.Request.Query["scope"].FirstOrDefault(), UsedBytes = UsedBytes(), CapBytes = _options.QuotaCapBytes });
        });

        assets.MapGet("/{uid:guid}/metadata", (Guid uid) => { lock (_lock) return Find(uid, out var asset) ?? Answer(asset!.Metadata); });

        assets.MapPut("/{uid:guid}/metadata", (Func<Guid, HttpContext, Task<IResult>>)(async (uid, context) =>
        {
            var update = await Read<AssetMetadataUpdate>(context);
            lock (_lock)
            {
                if (Find(uid, out var asset) is { } missing)
                    return missing;
                var metadata = asset!.Metadata;
                metadata.Name = update.Name ?? metadata.Name;
                metadata.FileName = update.FileName ?? metadata.FileName;
                metadata.MimeType = update.MimeType ?? metadata.MimeType;
                metadata.FileType = update.FileType ?? metadata.FileType;
                return Answer(true);
            }
        }));

        assets.MapPut("/{uid:guid}", (Func<Guid, HttpContext, Task<IResult>>)(async (uid, context) =>
        {
            var body = await Read<ContentBody>(context);
            lock (_lock)
                return Find(uid, out var asset) ?? Store(asset!, body.Content);
        }));

        assets.MapGet("/{uid:guid}", (Guid uid, HttpContext context) => Content(uid, context, original: false));
        assets.MapGet("/{uid:guid}/original", (Guid uid, HttpContext context) => Content(uid, context, original: true));

        assets.MapDelete("/{uid:guid}", (Guid uid, HttpContext context) =>
        {
            lock (_lock)
            {
                if (Find(uid, out var asset) is { } missing)
                    return missing;
                if (context.Request.Query["purge"] == "true")
                    _assets.Remove(uid);
                else if (asset!.Metadata.IsDeleted && context.Request.Query["force"] != "true")
                    return Error(404, "ITEM_NOT_FOUND", $"Asset '{uid}' is already deleted.");
                else
                    asset.Metadata.IsDeleted = true;
                return Answer(true);
            }
        });

        assets.MapPost("/{uid:guid}/restore", (Guid uid) =>
        {
            lock (_lock)
            {
                if (Find(uid, out var asset) is { } missing)
                    return missing;
                asset!.Metadata.IsDeleted = false;
                return Answer(true);
            }
        });

        assets.MapPost("/{uid:guid}/uploads", (Func<Guid, HttpContext, Task<IResult>>)(async (uid, context) =>
        {
            var options = await Read<AssetUploadOptions>(context);
            lock (_lock)
            {
                if (Find(uid, out var asset) is { } missing)
                    return missing;
                var session = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
                asset!.Uploads[session] = new Upload { Options = options };
                return Answer(new { Session = session, _options.PartSize, ConfirmedParts = 0 });
            }
        }));

        assets.MapGet("/{uid:guid}/uploads/{session}", (Guid uid, string session) =>
        {
            lock (_lock)
                return FindUpload(uid, session, out _, out var upload) ?? Answer(new { Session = session, _options.PartSize, ConfirmedParts = upload!.Confirmed });
        });

        assets.MapPost("/{uid:guid}/uploads/{session}/parts/{part:int}", (Guid uid, string session, int part, HttpContext context) =>
        {
            lock (_lock)
                return FindUpload(uid, session, out _, out _) ?? Answer(new { Sign(context, "parts", new Grant(uid, session, part, false, default)).Url });
        });

        assets.MapPost("/{uid:guid}/uploads/{session}/complete", (Guid uid, string session) =>
        {
            lock (_lock)
            {
                if (FindUpload(uid, session, out var asset, out var upload) is { } missing)
                    return missing;
                if (upload!.Confirmed != upload.Parts.Count)
                    return Error(409, "CONFLICT", $"Upload '{session}' misses part {upload.Confirmed + 1}.");
                var content = upload.Parts.OrderBy(p => p.Key).SelectMany(p => p.Value).ToArray();
                if (UsedBytes() - asset!.Metadata.Size + content.Length > _options.QuotaCapBytes)
                    return Error(413, "QUOTA_EXCEEDED", $"Storing {content.Length} bytes would pass the cap of {_options.QuotaCapBytes}.");
                asset.Uploads.Remove(session);
                asset.Metadata.FileName = upload.Options.FileName ?? asset.Metadata.FileName;
                asset.Metadata.MimeType = upload.Options.MimeType ?? asset.Metadata.MimeType;
                asset.Metadata.FileType = upload.Options.MimeType?.Split('/')[0] switch
                {
                    "image" => FileType.Image, "video" => FileType.Video, "audio" => FileType.Audio, "text" => FileType.Document,
                    _ when upload.Options.MimeType == "application/pdf" => FileType.Document,
                    _ => asset.Metadata.FileType
                };
                return Store(asset, content);
            }
        });

        assets.MapPost("/{uid:guid}/download", (Guid uid, HttpContext context) =>
        {
            var original = context.Request.Query["original"] == "true";
            lock (_lock)
            {
                if (Find(uid, out var asset) is { } missing)
                    return missing;
                if (asset!.Metadata.IsDeleted)
                    return Error(404, "ITEM_NOT_FOUND", $"Asset '{uid}' is deleted.");
                var (token, url, expires) = Sign(context, "content", new Grant(uid, null, 0, original, default));
                return Answer(new TransferOrder
                {
                    Token = token,
                    Url = url,
                    ExpiresAt = expires,
                    Content = context.Request.Query["inline"] == "true" ? (original ? asset.Original : asset.Content) ?? [] : null
                });
            }
        });

        app.MapPut("/storage/parts/{token}", (Func<string, HttpContext, Task<IResult>>)(async (token, context) =>
        {
            using var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            lock (_lock)
            {
                if (Granted(token) is not { Session: { } session } grant)
                    return Error(403, "PERMISSION_DENIED", "The signed URL was not issued here or has expired.");
                if (FindUpload(grant.Uid, session, out _, out var upload) is { } missing)
                    return missing;
                upload!.Parts[grant.Part] = body.ToArray();
                return Answer(true);
            }
        }));

        app.MapGet("/storage/content/{token}", (string token) =>
        {
            lock (_lock)
            {
                if (Granted(token) is not { Session: null } grant)
                    return Error(403, "PERMISSION_DENIED", "The signed URL was not issued here or has expired.");
                if (Find(grant.Uid, out var asset) is { } missing)
                    return missing;
                return Results.Bytes((grant.Original ? asset!.Original : asset!.Content) ?? [], "application/octet-stream");
            }
        });
    }

    private sealed class ContentBody
    {
        public byte[] Content { get; set; } = [];
    }

    private long UsedBytes() => _assets.Values.Sum(a => a.Metadata.Size);

    private IResult? Find(Guid uid, out Asset? asset)
        => _assets.TryGetValue(uid, out asset) ? null : Error(404, "ITEM_NOT_FOUND", $"Asset '{uid}' does not exist.");

    private IResult? FindUpload(Guid uid, string session, out Asset? asset, out Upload? upload)
    {
        upload = null;
        return Find(uid, out asset) ?? (asset!.Uploads.TryGetValue(session, out upload) ? null : Error(404, "ITEM_NOT_FOUND", $"Upload '{session}' does not exist."));
    }

    private static IResult Store(Asset asset, byte[] content)
    {
        asset.Content = asset.Original = content;
        asset.Metadata.Size = content.Length;
        return Answer(asset.Metadata);
    }

    private IResult Content(Guid uid, HttpContext context, bool original)
    {
        lock (_lock)
        {
            if (Find(uid, out var asset) is { } missing)
                return missing;
            if (asset!.Metadata.IsDeleted && context.Request.Query["includeDeleted"] != "true")
                return Error(404, "ITEM_NOT_FOUND", $"Asset '{uid}' is deleted.");
            var bytes = original ? asset.Original : asset.Content;
            return bytes == null ? Error(404, "ITEM_NOT_FOUND", $"Asset '{uid}' has no content.") : Results.Bytes(bytes, "application/octet-stream");
        }
    }

    /// <summary>Issues a signed URL on this process for the grant, valid for the configured lifetime.</summary>
    private (string Token, string Url, DateTimeOffset Expires) Sign(HttpContext context, string kind, Grant grant)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var expires = _options.Time.GetUtcNow() + _options.SignedUrlLifetime;
        _grants[token] = grant with { Expires = expires };
        return (token, $"{context.Request.Scheme}://{context.Request.Host}/storage/{kind}/{token}", expires);
    }

    private Grant? Granted(string token)
        => _grants.TryGetValue(token, out var grant) && grant.Expires > _options.Time.GetUtcNow() ? grant : null;
}
