using System.Net;
using fenritor.Client;
using fenritor.Models;
using FenritorServer;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace fenritor.Tests;

public class AssetTests
{
    /// <summary>
    /// Ten bytes, so with a part size of 4 an upload splits into parts of 4, 4 and 2 bytes.
    /// </summary>
    private static readonly byte[] Bytes = "0123456789"u8.ToArray();

    /// <summary>Counts the requests whose path holds a given text; the request numbered Fail (from 1) gets a 503 instead.</summary>
    private sealed class Counter : DelegatingHandler
    {
        public List<Uri> Seen { get; } = [];
        public int Fail { get; set; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Seen is locked because parts may be sent in parallel. The count right after adding
            // is the request's number from 1, so a Fail of 0 never matches and fails nothing.
            lock (Seen)
            {
                Seen.Add(request.RequestUri!);
                if (Seen.Count == Fail)
                    return Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
            }
            return base.SendAsync(request, cancellationToken);
        }
        /// <summary>
        /// Matches on the path only, so query strings never count. The result covers every request
        /// recorded since the handler was created, not just those since Fail was last set.
        /// </summary>
        public int Count(string text) => Seen.Count(uri => uri.AbsolutePath.Contains(text));
    }

    /// <summary>
    /// The counter is attached only to the HttpClient named by TransferClientName, so only requests
    /// made through that client are counted or failed. configure runs after Url and
    /// AllowInsecureHttp are set, so a test can also override those.
    /// </summary>
    private static IAssetClient TransferClient(TestServer server, Counter transfers, Action<FenritorClientOptions> configure)
    {
        var services = new ServiceCollection();
        fenritor.Client.Extensions.ServiceCollectionExtensions.AddFenritorClient(services, o => { o.Url = server.Url; o.AllowInsecureHttp = true; configure(o); });
        services.AddHttpClient(FenritorClientFactory.TransferClientName(FenritorClientOptions.DefaultClientName)).AddHttpMessageHandler(() => transfers);
        return services.BuildServiceProvider().GetRequiredService<IFenritorClientFactory>().CreateClient();
    }

    private static async Task<Guid> StoredAsync(IAssetClient client, string name, byte[] content, FileType type = FileType.Document)
    {
        var uid = (await client.CreateAssetAsync(name, new AssetMetadata { FileType = type })).Uid;
        await client.UploadAssetContentAsync(uid, content);
        return uid;
    }

    [Fact]
    public async Task AssetRecords_AreCreatedReadUpdatedAndListedWithFilters()
    {
        await using var server = await TestServer.StartAsync();
        IAssetClient client = server.Client();
        var photo = await StoredAsync(client, "Holiday photo", new byte[50], FileType.Image);
        var report = await StoredAsync(client, "Annual report", new byte[500]);
        var notes = await StoredAsync(client, "Meeting notes", new byte[5]);
        // Notes is only soft deleted, so it drops out of the default listings and comes back only
        // when includeDeleted is set in the last one.
        await client.DeleteAssetAsync(notes, purge: false);

        await client.UpdateAssetMetadataAsync(report, new AssetMetadataUpdate { Name = "Annual report 2026", MimeType = "application/pdf" });
        var metadata = await client.GetAssetMetadataAsync(report);
        Assert.Equal(("Annual report 2026", "application/pdf", 500L), (metadata.Name, metadata.MimeType, metadata.Size));

        async Task<string[]> Names(int limit = 100, int offset = 0, string? sort = null, FileType? fileType = null, string? name = null, long? minSize = null, long? maxSize = null, bool includeDeleted = false)
            => (await client.GetAssetsAsync(limit, offset, null, sort, fileType, name, minSize, maxSize, includeDeleted)).Select(a => a.Name).ToArray();

        Assert.Equal(["Annual report 2026", "Holiday photo"], await Names(sort: "name"));
        // Sorted by size descending, the order is the report (500 bytes) and then the photo (50);
        // offset 1 with limit 1 leaves only the photo.
        Assert.Equal(["Holiday photo"], await Names(sort: "-size", offset: 1, limit: 1));
        Assert.Equal(["Holiday photo"], await Names(fileType: FileType.Image));
        // The upper-case filter still finds 'Annual report 2026', so the name match ignores case.
        Assert.Equal(["Annual report 2026"], await Names(name: "REPORT"));
        // Only the 50-byte photo lies between 10 and 100: the report has 500 bytes and the 5-byte
        // notes are deleted.
        Assert.Equal(["Holiday photo"], await Names(minSize: 10, maxSize: 100));
        Assert.Equal(["Annual report 2026", "Holiday photo", "Meeting notes"], await Names(sort: "name", includeDeleted: true));
        // An unknown uid gives null rather than an exception.
        Assert.Null(await client.GetAssetMetadataAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task Content_IsStoredAndReadAsItIsOriginallyAndTransformed()
    {
        await using var server = await TestServer.StartAsync();
        var counter = new Counter();
        var services = new ServiceCollection();
        fenritor.Client.Extensions.ServiceCollectionExtensions.AddFenritorClient(services, o => { o.Url = server.Url; o.AllowInsecureHttp = true; })
            .AddHttpMessageHandler(() => counter);
        using var provider = services.BuildServiceProvider();
        IAssetClient client = provider.GetRequiredService<IFenritorClientFactory>().CreateClient();
        var uid = await StoredAsync(client, "logo", Bytes, FileType.Image);

        Assert.Equal(Bytes, await client.GetAssetContentAsync(uid));
        Assert.Equal(Bytes, await client.GetOriginalAssetContentAsync(uid));
        Assert.Equal(Bytes, await client.GetAssetContentAsync(uid, new AssetTransform { Width = 64, Format = "png" }));
        // The transform is sent as the query string of the last request the counter saw.
        Assert.Equal("?width=64&format=png", counter.Seen.Last().Query);
        // The client refuses empty content with an ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => client.UploadAssetContentAsync(uid, []));
    }

    [Fact]
    public async Task Delete_IsSoftUntilPurgedAndRestorable()
    {
        await using var server = await TestServer.StartAsync();
        IAssetClient client = server.Client();
        var uid = await StoredAsync(client, "draft", Bytes);

        Assert.True(await client.DeleteAssetAsync(uid));
        // Soft-deleted content reads as null unless includeDeleted is set.
        Assert.Null(await client.GetAssetContentAsync(uid));
        Assert.Equal(Bytes, await client.GetAssetContentAsync(uid, includeDeleted: true));
        Assert.Equal(Bytes, await client.GetOriginalAssetContentAsync(uid, includeDeleted: true));
        // A plain delete of an asset that is already deleted answers false; with force: true the
        // next delete answers true.
        Assert.False(await client.DeleteAssetAsync(uid));
        Assert.True(await client.DeleteAssetAsync(uid, force: true));

        await client.RestoreAssetAsync(uid);
        Assert.Equal(Bytes, await client.GetAssetContentAsync(uid));

        // Purge removes the record itself, so its metadata then reads as null and a second purge
        // answers false.
        Assert.True(await client.DeleteAssetAsync(uid, purge: true));
        Assert.Null(await client.GetAssetMetadataAsync(uid));
        Assert.False(await client.DeleteAssetAsync(uid, purge: true));
    }

    [Fact]
    public async Task StreamedUpload_SendsPartsToSignedUrlsRetriesAFailedPartAndResumeSkipsConfirmedParts()
    {
        // A part size of 4 splits the 10 bytes into three parts, which gives the count of 3 below.
        await using var server = await TestServer.StartAsync(new StandInOptions { PartSize = 4 });
        var transfers = new Counter();
        // A 1 ms retry delay keeps the retry of the failed part quick.
        var client = TransferClient(server, transfers, o => o.RetryDelayMs = 1);

        var uid = (await client.CreateAssetAsync("upload")).Uid;
        var stored = await client.UploadAsync(uid, new MemoryStream(Bytes), new AssetUploadOptions { MimeType = "image/png", FileName = "a.png" });
        Assert.Equal((10L, FileType.Image, "a.png"), (stored.Size, stored.FileType, stored.FileName));
        Assert.Equal(Bytes, await client.GetAssetContentAsync(uid));
        Assert.Equal(3, transfers.Count("/storage/parts/"));

        // Fail counts every request this transfer client has sent since it was created, not just
        // this upload's. The part count rises from 3 to 7: three part sends plus the one that got
        // the 503.
        transfers.Fail = 5;
        await client.UploadAsync(uid, new MemoryStream("abcdefghij"u8.ToArray()));
        Assert.Equal("abcdefghij"u8.ToArray(), await client.GetAssetContentAsync(uid));
        Assert.Equal(7, transfers.Count("/storage/parts/"));

        // Without retries the second part's failure ends the upload; its session resumes it.
        var once = new Counter { Fail = 2 };
        // With one part at a time the requests go out in a fixed order, so Fail = 2 always hits
        // the same request.
        var noRetries = TransferClient(server, once, o => { o.MaxRetries = 0; o.TransferParallelism = 1; });
        var failure = await Assert.ThrowsAsync<HttpRequestException>(() => noRetries.UploadAsync(uid, new MemoryStream("ABCDxxxxxx"u8.ToArray())));
        // The session id is carried in the exception's Data. The resumed stream has different
        // first four bytes, yet the stored content keeps 'ABCD', so the part already confirmed was
        // not sent again.
        var resumed = await noRetries.ResumeUploadAsync(uid, (string)failure.Data["session"]!, new MemoryStream("xxxxEFGHIJ"u8.ToArray()));
        Assert.Equal(10L, resumed.Size);
        Assert.Equal("ABCDEFGHIJ"u8.ToArray(), await client.GetAssetContentAsync(uid));
        // Four part requests: the first part, the second one that failed, and the second and third
        // parts sent on resume.
        Assert.Equal(4, once.Count("/storage/parts/"));
    }

    [Fact]
    public async Task Quota_ReportsStoredSizeAgainstTheCap()
    {
        // A cap of 25 bytes: two 10-byte uploads use 20, so a third 10 bytes would reach 30 and is
        // refused.
        await using var server = await TestServer.StartAsync(new StandInOptions { QuotaCapBytes = 25 });
        IAssetClient client = server.Client();
        await StoredAsync(client, "a", Bytes);
        var second = (await client.CreateAssetAsync("b")).Uid;
        await client.UploadAsync(second, new MemoryStream(Bytes));

        var usage = await client.GetQuotaUsageAsync("documents");
        Assert.Equal(("documents", 20L, 25L), (usage.Scope, usage.UsedBytes, usage.CapBytes));
        var third = (await client.CreateAssetAsync("c")).Uid;
        await Assert.ThrowsAsync<HttpRequestException>(() => client.UploadAsync(third, new MemoryStream(Bytes)));
    }

    [Fact]
    public async Task Downloads_UseSignedUrlsAndCachedOrdersSharedPerClientName()
    {
        // The same clock drives the server and the client, so moving it forward ages both the
        // signed URLs and the client's cache of download URLs.
        var time = new ManualTime();
        await using var server = await TestServer.StartAsync(new StandInOptions { Time = time, SignedUrlLifetime = TimeSpan.FromMinutes(5) });
        var api = new Counter();
        var services = new ServiceCollection();
        services.AddSingleton<TimeProvider>(time);
        fenritor.Client.Extensions.ServiceCollectionExtensions.AddFenritorClient(services, o => { o.Url = server.Url; o.AllowInsecureHttp = true; o.DownloadUrlCacheSeconds = 60; })
            .AddHttpMessageHandler(() => api);
        using var provider = services.BuildServiceProvider();
        var factory = provider.GetRequiredService<IFenritorClientFactory>();
        IAssetClient client = factory.CreateClient();
        var uid = await StoredAsync(client, "movie", Bytes);

        var order = await client.GetDownloadUrlAsync(uid);
        Assert.StartsWith(server.Url + "/storage/", order.Url);
        // Without inline the order carries only a URL; with inline: true it also carries the
        // content.
        Assert.Null(order.Content);
        Assert.Equal(Bytes, (await client.GetDownloadUrlAsync(uid, inline: true)).Content);

        using var reader = new StreamReader((await client.DownloadAsync(uid))!);
        Assert.Equal("0123456789", await reader.ReadToEndAsync());
        await (await factory.CreateClient().DownloadAsync(uid))!.DisposeAsync();
        // Four calls make only three requests to the download endpoint, so at least one call was
        // answered from the cache, including across the second client from the same factory.
        Assert.Equal(3, api.Count("/download"));

        // 61 seconds is past the 60-second cache, so the next download asks again; the signed
        // URL's 5-minute lifetime is not yet reached.
        time.Now += TimeSpan.FromSeconds(61);
        await (await client.DownloadAsync(uid))!.DisposeAsync();
        Assert.Equal(4, api.Count("/download"));
        // An unknown uid gives null rather than a stream.
        Assert.Null(await client.DownloadAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task SignedUrls_RefuseForeignAndExpiredTokens()
    {
        var time = new ManualTime();
        await using var server = await TestServer.StartAsync(new StandInOptions { Time = time, SignedUrlLifetime = TimeSpan.FromSeconds(30) });
        IAssetClient client = server.Client();
        var uid = await StoredAsync(client, "secret", Bytes);
        var order = await client.GetDownloadUrlAsync(uid);
        // A plain HttpClient with no client setup shows that the signed URL alone decides access.
        using var http = new HttpClient();

        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(order.Url)).StatusCode);
        // A token that was never issued is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync($"{server.Url}/storage/content/{Guid.NewGuid():N}")).StatusCode);
        // 31 seconds is past the 30-second lifetime, so the URL that worked before is now refused.
        time.Now += TimeSpan.FromSeconds(31);
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync(order.Url)).StatusCode);
    }
}
