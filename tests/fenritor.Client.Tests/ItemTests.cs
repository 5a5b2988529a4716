/*
 * Tests item-level work through the client. This covers create, read, update and delete with
 * system fields filled from response metadata, how values are stored on the service, and argument
 * checks made before any request. It also covers server errors turned into FenritorApiException,
 * bulk writes, and collection existence checks. Most tests use a TestServer. Two use clients whose
 * base address points at port 9 on localhost. One of those has a Fixed handler that answers every
 * request with a set response, so write responses can be parsed without a live service.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using fenritor.Client;
using fenritor.Client.Attributes;
using fenritor.Client.Exceptions;
using Xunit;

namespace fenritor.Tests;

/// <summary>
/// Has one list field, used to show that a stored JSON-array string is read back as separate items.
/// </summary>
[UniCollection("Shelves")]
public class Shelf
{
    [UniField("tags")]
    public List<string> Tags { get; set; } = [];
}

public class ItemTests
{
    /// <summary>
    /// Builds a book with fixed values and a UTC publish date. No Authors collection is created in
    /// these tests, yet writes with "author-1" succeed.
    /// </summary>
    private static Book NewBook(string title) => new()
    {
        Title = title,
        Pages = 120,
        Kind = Kind.ShortStory,
        Published = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc),
        InPrint = true,
        AuthorId = "author-1"
    };

    [Fact]
    public async Task CreateReadUpdateDelete_FillsSystemFieldsFromMetadata()
    {
        await using var server = await TestServer.StartAsync();
        var client = server.Client();
        await client.EnsureCollectionExistsAsync<Book>();

        // Id, Index, CreatedAt and UpdatedAt are absent from the sent book and come from the
        // response metadata.
        var created = await client.CreateAsync(NewBook("Dune"));
        Assert.False(string.IsNullOrEmpty(created.Id));
        Assert.True(created.Index > 0);
        Assert.NotNull(created.CreatedAt);
        Assert.NotNull(created.UpdatedAt);

        var read = await client.GetByIdAsync<Book>(created.Id!);
        Assert.Equal(("Dune", 120, Kind.ShortStory, true, "author-1"), (read!.Title, read.Pages, read.Kind, read.InPrint, read.AuthorId));
        // DateTime equality compares ticks and ignores Kind, so the read value matches this
        // unspecified-kind date.
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), read.Published);

        read.Pages = 130;
        var updated = await client.UpdateAsync(read);
        Assert.Equal(130, updated.Pages);
        // Each update yields a new version.
        Assert.NotEqual(created.Version, updated.Version);

        // Deleting the fetched entity reports true. Deleting the same id again reports false.
        Assert.True(await client.DeleteAsync(updated));
        Assert.Null(await client.GetByIdAsync<Book>(created.Id!));
        Assert.False(await client.DeleteAsync<Book>(created.Id!));

        // Note declares its system fields nullable, and Index and Version still round-trip between
        // create and read.
        await client.CreateCollectionAsync<Note>();
        var note = await client.CreateAsync(new Note { Text = "nullable system fields" });
        var noteRead = (await client.GetByIdAsync<Note>(note.Id!))!;
        Assert.NotNull(note.Version);
        Assert.Equal((note.Index, note.Version), (noteRead.Index, noteRead.Version));
    }

    [Fact]
    public async Task CreateWithId_KeepsTheEntitysId()
    {
        await using var server = await TestServer.StartAsync();
        var client = server.Client();
        await client.EnsureCollectionExistsAsync<Book>();

        var book = NewBook("Emma");
        book.Id = "book-42";
        // The entity's own Id is sent and kept, so the row can be read back as "book-42".
        var created = await client.CreateWithIdAsync(book);

        Assert.Equal("book-42", created.Id);
        Assert.Equal("Emma", (await client.GetByIdAsync<Book>("book-42"))!.Title);
    }

    [Fact]
    public async Task Converters_MapFieldNamesReferencesEnumsDatesAndListsAsTheServiceStoresThem()
    {
        await using var server = await TestServer.StartAsync();
        var client = server.Client();
        await client.EnsureCollectionExistsAsync<Book>();
        var created = await client.CreateAsync(NewBook("Raw"));

        using var http = new HttpClient();
        var stored = JsonNode.Parse(await http.GetStringAsync($"{server.Url}/api/v1/collections/Books/{created.Id}"))!["Data"]!.AsObject();

        // Stored data uses attribute field names, snake-case enum values, AuthorsRef for AuthorId
        // and ISO-8601 UTC dates. The id is kept out of Data.
        Assert.Equal("short_story", (string?)stored["kind"]);
        Assert.Equal("author-1", (string?)stored["AuthorsRef"]);
        Assert.Equal("2024-05-06T07:08:09.0000000Z", (string?)stored["published"]);
        Assert.False(stored.ContainsKey("fenritor_id"));
        Assert.False(stored.ContainsKey("Title"));

        await client.CreateCollectionAsync<Shelf>();
        // Posts tags as a single string holding a JSON array, bypassing the client.
        var posted = await http.PostAsJsonAsync($"{server.Url}/api/v1/collections/Shelves", new { tags = """["a, b","c"]""" });
        var shelfId = (string)JsonNode.Parse(await posted.Content.ReadAsStringAsync())!["Metadata"]!["id"]!;
        // The list is read as parsed JSON, so "a, b" stays one item and is not split on its comma.
        Assert.Equal(["a, b", "c"], (await client.GetByIdAsync<Shelf>(shelfId))!.Tags);
    }

    [Fact]
    public async Task EmptyIds_AreRefusedBeforeAnyRequest()
    {
        // Nothing listens at this address, so the test passes only if each call throws before
        // sending a request.
        var client = new FenritorClient(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") }, new FenritorClientOptions(), "offline");

        await Assert.ThrowsAsync<ArgumentException>(() => client.GetByIdAsync<Book>(""));
        await Assert.ThrowsAsync<ArgumentException>(() => client.DeleteAsync<Book>("  "));
        // A Book with no Id cannot be updated.
        await Assert.ThrowsAsync<ArgumentException>(() => client.UpdateAsync(new Book { Title = "no id" }));
    }

    [Fact]
    public async Task ErrorAnswers_BecomeApiExceptionsWithTheServersCodeMessageAndStatus()
    {
        await using var server = await TestServer.StartAsync();
        var client = server.Client();

        // Books does not exist yet, so the service's 404 code and message are carried into the
        // exception.
        var missing = await Assert.ThrowsAsync<FenritorApiException>(() => client.CreateAsync(NewBook("Nowhere")));
        Assert.Equal((404, "COLLECTION_NOT_FOUND", "Collection 'Books' does not exist."), (missing.StatusCode, missing.ErrorCode, missing.Message));
        // The request body is added to the error context only when IncludeRequestContentInErrors
        // is set.
        Assert.False(missing.Context!.ContainsKey("requestContent"));
        var told = await Assert.ThrowsAsync<FenritorApiException>(() => server.Client(o => o.IncludeRequestContentInErrors = true).CreateAsync(NewBook("Nowhere")));
        Assert.Contains("\"title\":\"Nowhere\"", (string)told.Context!["requestContent"]);

        await client.CreateCollectionAsync<Book>();
        // A null required title is rejected with 400, and Path names the offending field.
        var invalid = await Assert.ThrowsAsync<FenritorApiException>(() => client.CreateAsync(new Book { Title = null! }));
        Assert.Equal((400, "VALIDATION_ERROR"), (invalid.StatusCode, invalid.ErrorCode));
        Assert.Equal(["title"], invalid.Path!);
    }

    [Fact]
    public async Task WriteAnswers_AreReadAsABareModelAndWhenCreated()
    {
        // Builds a client whose every request gets the given status and body from Fixed.
        static FenritorClient Answering(HttpStatusCode status, string body)
            => new(new HttpClient(new Fixed(status, body)) { BaseAddress = new Uri("http://127.0.0.1:9/") }, new FenritorClientOptions(), "fixed");

        // A 200 answer holding just the model is read as the result, which replaces the sent
        // values with "Stored" and 7.
        var bare = await Answering(HttpStatusCode.OK, """{"title":"Stored","pages":7}""").CreateAsync(NewBook("Sent"));
        Assert.Equal(("Stored", 7), (bare.Title, bare.Pages));
        // A 201 answer holding an array is read as the list of created books.
        var created = await Answering(HttpStatusCode.Created, """[{"title":"Stored"}]""").BulkCreateAsync(new List<Book> { NewBook("Sent") });
        Assert.Equal(["Stored"], created.Select(b => b.Title));
    }

    /// <summary>Answers every request with one status and JSON body.</summary>
    private sealed class Fixed(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Ignores the request and builds a new response for each call, so the content is never
        /// read twice.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }

    [Fact]
    public async Task BulkWrites_CreateUpdateAndDeleteManyItems()
    {
        await using var server = await TestServer.StartAsync();
        var client = server.Client();
        await client.EnsureCollectionExistsAsync<Book>();

        var created = await client.BulkCreateAsync(new List<Book> { NewBook("A"), NewBook("B") });
        Assert.Equal(["A", "B"], created.Select(b => b.Title));

        var (first, second) = (NewBook("C"), NewBook("D"));
        (first.Id, second.Id) = ("id-0", "id-1");
        // The cast gives each collection expression its target type.
        var withIds = await client.BulkCreateWithIdsAsync((IReadOnlyCollection<Book>)[first, second]);
        Assert.Equal(2, withIds.Count);
        var c = (await client.GetByIdAsync<Book>("id-0"))!;
        var d = (await client.GetByIdAsync<Book>("id-1"))!;

        c.Title = "C2";
        d.Title = "D2";
        var updated = await client.BulkUpdateAsync((IReadOnlyCollection<Book>)[c, d]);
        Assert.Equal(["C2", "D2"], updated.Select(b => b.Title));
        Assert.Equal("D2", (await client.GetByIdAsync<Book>("id-1"))!.Title);

        // Only ids that exist are counted, so "nope" adds nothing and the result is 1.
        Assert.Equal(1L, await client.BulkDeleteAsync<Book>((IReadOnlyCollection<object>)["id-0", "nope"]));
        // Deleting by entity uses each entity's Id.
        Assert.Equal(1L, await client.BulkDeleteAsync((IReadOnlyCollection<Book>)[d]));
        Assert.Null(await client.GetByIdAsync<Book>("id-1"));
    }

    [Fact]
    public async Task Collections_AreCreatedOnceAndEnsuredWhenMissing()
    {
        await using var server = await TestServer.StartAsync();
        var client = server.Client();

        Assert.False(await client.CollectionExistsAsync<Book>());
        // Ensure reports true only when it created the collection. Create reports false when the
        // collection already exists.
        Assert.True(await client.EnsureCollectionExistsAsync<Book>());
        Assert.True(await client.CollectionExistsAsync<Book>());
        Assert.False(await client.EnsureCollectionExistsAsync<Book>());
        Assert.False(await client.CreateCollectionAsync<Book>());
    }
}
