/*
 * Tests the client's collection-level operations against a fresh TestServer per test. They cover
 * listing, describing, truncating and deleting collections, labels, single-field edits and schema
 * sync. Each test disposes its own server through `await using`, so collections created in one
 * test never reach another. OldBook describes an older shape of the same "Books" collection, which
 * lets the sync test start from a schema that differs from Book. RawInfo reads the info endpoint
 * as plain JSON, which is how the labels get checked.
 */
using System.Text.Json.Nodes;
using fenritor.Client.Attributes;
using Xunit;

namespace fenritor.Tests;

/// <summary>
/// Maps to the same "Books" collection as Book and shares its "title" field. It adds a "legacy"
/// field that Book lacks, so syncing from OldBook to Book has fields to add, update and, on
/// request, remove.
/// </summary>
[UniCollection("Books")]
public class OldBook
{
    [UniSystemField("id")]
    public string? Id { get; set; }

    [UniField("title")]
    public string Title { get; set; } = string.Empty;

    [UniField("legacy")]
    public string? Legacy { get; set; }
}

public class CollectionTests
{
    [Fact]
    public async Task GetCollections_ListsSortsAndPages()
    {
        await using var server = await TestServer.StartAsync();
        var client = server.Client();
        await client.CreateCollectionAsync<Book>();
        await client.CreateCollectionAsync<Author>();

        // With no arguments the names come back in ascending order.
        Assert.Equal(["Authors", "Books"], await client.GetCollectionsAsync());
        // Sorting by "-name" gives [Books, Authors]. Offset 1 skips Books and limit 1 keeps only
        // Authors.
        Assert.Equal(["Authors"], await client.GetCollectionsAsync(limit: 1, offset: 1, sort: "-name"));
    }

    [Fact]
    public async Task CollectionInfo_DescribesFieldsFromTheModelsAttributes()
    {
        await using var server = await TestServer.StartAsync();
        var client = server.Client();
        await client.CreateCollectionAsync<Book>();

        var info = (await client.GetCollectionInfoAsync<Book>())!;

        Assert.Equal("Books", info.Name);
        // Fields follow the model's attribute order and exclude system fields. The author
        // reference is stored as "AuthorsRef" of type UUID.
        Assert.Equal(
            ["title:TEXT", "pages:INTEGER", "kind:TEXT", "published:TIMESTAMP", "inPrint:BOOLEAN", "AuthorsRef:UUID", "Group_:TEXT"],
            info.Fields.Select(f => $"{f.Name}:{f.Type}"));
        Assert.True(info.Fields[0].IsRequired);
        Assert.True(info.Fields[1].IsIndexed);
        // Fields[5] is AuthorsRef, which the service records as a foreign key to Authors'
        // fenritor_id.
        Assert.Equal((true, "Authors", "fenritor_id"), (info.Fields[5].IsForeignKey, info.Fields[5].ReferenceCollection, info.Fields[5].ReferenceField));
        Assert.Contains(info.SystemFields, f => f.Name == "fenritor_id");
        // Authors was never created here, so info comes back null instead of throwing.
        Assert.Null(await client.GetCollectionInfoAsync<Author>());
    }

    [Fact]
    public async Task TruncateAndDelete_EmptyAndRemoveCollections()
    {
        await using var server = await TestServer.StartAsync();
        var client = server.Client();
        await client.CreateCollectionAsync<Author>();
        await client.CreateCollectionAsync<Book>();
        await client.CreateWithIdAsync(new Author { Id = "a", Name = "Ann" });
        await client.CreateAsync(new Book { Title = "Hers", AuthorId = "a" });

        // Without cascade the truncate fails because a Book row still references author "a". With
        // cascade it succeeds and also empties Books, as the zero count shows.
        Assert.False(await client.TruncateCollectionAsync<Author>());
        Assert.True(await client.TruncateCollectionAsync<Author>(cascade: true));
        Assert.Equal(0L, await client.Query<Book>().CountAsync());
        Assert.Null(await client.GetByIdAsync<Author>("a"));

        // Delete reports true while the collection exists and false once it is gone.
        Assert.True(await client.DeleteCollectionAsync<Author>());
        Assert.False(await client.CollectionExistsAsync<Author>());
        Assert.False(await client.DeleteCollectionAsync<Author>());
    }

    [Fact]
    public async Task UpdateCollectionSchema_SyncsFieldsThenSetsTheModelsLabels()
    {
        await using var server = await TestServer.StartAsync();
        var client = server.Client();

        // No collection was created first, so this call brings Books into existence with all 7
        // model fields and the model's labels.
        await client.UpdateCollectionSchemaAsync<Book>();

        Assert.Equal(7, (await client.GetCollectionInfoAsync<Book>())!.Fields.Count);
        Assert.Equal("""{"team":"library","tier":"gold"}""", (await RawInfo(server, "Books"))["Labels"]!.ToJsonString());

        // Setting labels replaces the whole set rather than merging, so "tier" disappears.
        await client.SetCollectionLabelsAsync<Book>(new Dictionary<string, string> { ["team"] = "archive" });
        Assert.Equal("""{"team":"archive"}""", (await RawInfo(server, "Books"))["Labels"]!.ToJsonString());
        // Authors does not exist, so setting its labels fails as an API error.
        await Assert.ThrowsAsync<fenritor.Client.Exceptions.FenritorApiException>(() => client.SetCollectionLabelsAsync<Author>(new Dictionary<string, string>()));
    }

    [Fact]
    public async Task Fields_AreAddedUpdatedAndDeleted()
    {
        await using var server = await TestServer.StartAsync();
        var client = server.Client();
        await client.CreateCollectionAsync<Author>();

        // Adding reports true for a new field and false for a name that already exists.
        Assert.True(await client.AddFieldAsync<Author>("born", "TIMESTAMP", new fenritor.Client.UniFieldOptions { IsIndexed = true }));
        Assert.False(await client.AddFieldAsync<Author>("born", "TIMESTAMP"));
        // The update sends only IsRequired, and afterwards IsIndexed reads false. The options
        // therefore replace the field's settings rather than merging with them.
        Assert.True(await client.UpdateFieldAsync<Author>("born", new fenritor.Client.UniFieldOptions { IsRequired = true }));
        var born = (await client.GetCollectionInfoAsync<Author>())!.Fields.Single(f => f.Name == "born");
        Assert.Equal(("TIMESTAMP", true, false), (born.Type, born.IsRequired, born.IsIndexed));

        Assert.True(await client.DeleteFieldAsync<Author>("born"));
        Assert.False(await client.DeleteFieldAsync<Author>("born"));
        // A blank field name is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => client.AddFieldAsync<Author>(" ", "TEXT"));
    }

    [Fact]
    public async Task SyncSchema_AddsUpdatesAndRemovesFields()
    {
        await using var server = await TestServer.StartAsync();
        var client = server.Client();
        await client.CreateCollectionAsync<OldBook>();

        // The collection already existed, so CollectionCreated is false. "title" exists in both
        // models and is reported as updated. "legacy" stays because extra fields are kept by
        // default.
        var kept = await client.SyncCollectionSchemaAsync<Book>();
        Assert.Equal((true, false), (kept.Success, kept.CollectionCreated));
        Assert.Equal(["pages", "kind", "published", "inPrint", "AuthorsRef", "Group_"], kept.FieldsAdded);
        Assert.Equal(["title"], kept.FieldsUpdated);
        Assert.Empty(kept.FieldsRemoved);

        // The first sync already aligned every Book field. This pass therefore only drops
        // "legacy", which Book lacks.
        var removed = await client.SyncCollectionSchemaAsync<Book>(removeExtraFields: true);
        Assert.Equal(["legacy"], removed.FieldsRemoved);
        Assert.Empty(removed.FieldsAdded.Concat(removed.FieldsUpdated));
    }

    /// <summary>
    /// Fetches the info endpoint with a bare HttpClient so that members the typed info does not
    /// expose, such as Labels, can be read.
    /// </summary>
    private static async Task<JsonObject> RawInfo(TestServer server, string collection)
    {
        using var http = new HttpClient();
        return JsonNode.Parse(await http.GetStringAsync($"{server.Url}/api/v1/collections/{collection}/info"))!.AsObject();
    }
}
