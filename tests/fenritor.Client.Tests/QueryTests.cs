/*
 * Integration tests of the LINQ query layer against a running test server. SeedAsync creates the
 * Books collection with four books whose ids, pages, kinds, dates, print flags, authors and
 * awkward titles are chosen so each filter selects a distinct subset. The tests then build
 * FenritorQuery chains and compare the sorted ids that come back. They cover translation of
 * filters, ordering, paging, counting, streaming, IQueryable routing, escaping of values, and the
 * expressions the translator refuses. A hand-written executor records the query strings the
 * streaming loop sends.
 */
using fenritor.Client;
using fenritor.Client.Attributes;
using fenritor.Models;
using Xunit;

namespace fenritor.Tests;

[UniCollection("Letters")]
public class Letter
{
    [UniField("mark")]
    public char Mark { get; set; }
}

public class QueryTests
{
    private static async Task<IFenritorClient> SeedAsync(TestServer server)
    {
        var client = server.Client();
        await client.EnsureCollectionExistsAsync<Book>();
        var day = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Keeps the given ids "1" to "4". Book 3 has no author, and the titles carry commas, a
        // colon, a pipe, "%" and "_" to exercise escaping.
        await client.BulkCreateWithIdsAsync((IReadOnlyCollection<Book>)
        [
            new Book { Id = "1", Title = "Alpha", Pages = 100, Kind = Kind.Novel, InPrint = true, Published = day, AuthorId = "a" },
            new Book { Id = "2", Title = "beta, the: second|one", Pages = 200, Kind = Kind.ShortStory, InPrint = false, Published = day.AddDays(1), AuthorId = "b" },
            new Book { Id = "3", Title = "Gamma 100%_done", Pages = 300, Kind = Kind.Novel, InPrint = true, Published = day.AddDays(2) },
            new Book { Id = "4", Title = "Delta", Pages = 400, Kind = Kind.ShortStory, InPrint = false, Published = day.AddDays(3), AuthorId = "a" },
        ]);
        return client;
    }

    private static async Task<string[]> Ids(FenritorQuery<Book> query)
        => (await query.ToListAsync()).Select(b => b.Id!).Order().ToArray();

    [Fact]
    public async Task Where_TranslatesComparisonsNullsBoolsListsTextAndLogic()
    {
        await using var server = await TestServer.StartAsync();
        var client = await SeedAsync(server);
        var books = client.Query<Book>();
        var pages = 200;
        var after = new DateTime(2020, 1, 2, 0, 0, 0, DateTimeKind.Utc);
        var authors = new List<string?> { "b", "c" };
        int[] wanted = [100, 400];

        // Uses a captured local, so the closure's value 200 must be read out rather than treated
        // as a field.
        Assert.Equal(["2"], await Ids(books.Where(b => b.Pages == pages)));
        Assert.Equal(["1", "3", "4"], await Ids(books.Where(b => b.Pages != 200)));
        Assert.Equal(["1", "2"], await Ids(books.Where(b => b.Pages <= 200)));
        Assert.Equal(["4"], await Ids(books.Where(b => b.Pages > 300)));
        Assert.Equal(["3", "4"], await Ids(books.Where(b => b.Published > after)));
        Assert.Equal(["3"], await Ids(books.Where(b => b.AuthorId == null)));
        Assert.Equal(["1", "2", "4"], await Ids(books.Where(b => b.AuthorId != null)));
        Assert.Equal(["1", "3"], await Ids(books.Where(b => b.InPrint)));
        Assert.Equal(["2", "4"], await Ids(books.Where(b => !b.InPrint)));
        // Of "b" and "c" only "b" is stored, so only book 2 matches.
        Assert.Equal(["2"], await Ids(books.Where(b => authors.Contains(b.AuthorId))));
        Assert.Equal(["1", "4"], await Ids(books.Where(b => wanted.Contains(b.Pages))));
        Assert.Equal(["2", "4"], await Ids(books.Where(b => b.Kind == Kind.ShortStory)));
        // Matching only book 3 shows that "%" and "_" are taken literally, not as wildcards.
        Assert.Equal(["3"], await Ids(books.Where(b => b.Title.Contains("100%_"))));
        Assert.Equal(["2"], await Ids(books.Where(b => b.Title.StartsWith("BETA", StringComparison.OrdinalIgnoreCase))));
        Assert.Equal(["4"], await Ids(books.Where(b => b.Title.EndsWith("lta"))));
        // (Pages < 150 or > 350) leaves books 1 and 4, and both have author "a".
        Assert.Equal(["1", "4"], await Ids(books.Where(b => (b.Pages < 150 || b.Pages > 350) && b.AuthorId == "a")));
        // Chained Where calls combine with AND.
        Assert.Equal(["1"], await Ids(books.Where(b => b.InPrint).Where(b => b.AuthorId == "a")));

        await client.CreateCollectionAsync<Letter>();
        await client.BulkCreateAsync(new List<Letter> { new() { Mark = 'A' }, new() { Mark = 'B' } });
        // A char property compared with a char constant must translate too.
        Assert.Equal(['B'], (await client.Query<Letter>().Where(l => l.Mark == 'B').ToListAsync()).Select(l => l.Mark));
    }

    [Fact]
    public async Task Terminals_OrderPageCountAndStream()
    {
        await using var server = await TestServer.StartAsync();
        var books = (await SeedAsync(server)).Query<Book>();

        // Sorting pages in descending order gives 4,3,2,1. Skip 1 and Take 2 leave 3 and 2, with a
        // total count of 4, limit 2, offset 1, and HasMore true because 1 + 2 < 4.
        var page = await books.OrderByDescending(b => b.Pages).Skip(1).Take(2).ToListWithMetadataAsync();
        Assert.Equal(["3", "2"], page.Data.Select(b => b.Id));
        Assert.Equal((4, 2, 1, true), (page.Metadata.Count, page.Metadata.Limit, page.Metadata.Offset, page.Metadata.HasMore));

        var streamed = new List<string>();
        // Ordinal order puts uppercase titles before "beta…". With pageSize 3 the stream spans two
        // pages.
        await foreach (var book in books.OrderBy(b => b.Title).ToAsyncEnumerable(pageSize: 3))
            streamed.Add(book.Title);
        Assert.Equal(["Alpha", "Delta", "Gamma 100%_done", "beta, the: second|one"], streamed);

        Assert.Equal("Delta", (await books.Where(b => b.Pages > 100).OrderByDescending(b => b.Pages).FirstOrDefaultAsync())!.Title);
        Assert.Null(await books.Where(b => b.Pages > 1000).FirstOrDefaultAsync());
        Assert.Equal(2L, await books.Where(b => b.Kind == Kind.Novel).CountAsync());
        // The test expects the server to give indexes in creation order, so Index >= 3 selects
        // books 3 and 4.
        Assert.Equal(["4", "3"], (await books.Where(b => b.Index >= 3).OrderByDescending(b => b.Index).ToListAsync()).Select(b => b.Id));
        Assert.True(await books.Where(b => b.Title == "Delta").AnyAsync());
        // Equality on text is case-sensitive.
        Assert.False(await books.Where(b => b.Title == "delta").AnyAsync());
        // The Notes collection was never created on this server, so the request fails.
        await Assert.ThrowsAsync<HttpRequestException>(() => server.Client().Query<Note>().AnyAsync());
    }

    [Fact]
    public async Task QueryableOperators_RunThroughTheProvider()
    {
        await using var server = await TestServer.StartAsync();
        IQueryable<Book> books = (await SeedAsync(server)).Query<Book>();

        // Operators called through System.Linq.Queryable still build a FenritorQuery. InPrint or
        // 400 pages gives 1, 3 and 4; descending order gives 4,3,1, and Skip 1 leaves 3 and 1.
        var query = (FenritorQuery<Book>)books.Where(b => b.InPrint || b.Pages == 400).OrderByDescending(b => b.Pages).Skip(1).Take(5);

        Assert.Equal(["3", "1"], (await query.ToListAsync()).Select(b => b.Id));
        // A projection with Select is refused.
        Assert.Throws<NotSupportedException>(() => books.Select(b => b.Title).ToList());
    }

    [Fact]
    public async Task Translation_MirrorsOperatorsAndEscapesValues()
    {
        await using var server = await TestServer.StartAsync();
        var books = (await SeedAsync(server)).Query<Book>();

        // With the constant on the left the operator is mirrored, so 250 < Pages reads as Pages >
        // 250.
        Assert.Equal(["3", "4"], await Ids(books.Where(b => 250 < b.Pages)));
        Assert.Equal(["1", "2"], await Ids(books.Where(b => 200 >= b.Pages)));
        Assert.Equal(["2"], await Ids(books.Where(b => b.Title == "beta, the: second|one")));
        Assert.Equal(["2"], await Ids(books.Where(b => b.Title.Contains(": s"))));
        Assert.Equal(["2"], await Ids(books.Where(b => new[] { "beta, the: second|one", "x,y" }.Contains(b.Title))));
        // As wildcards, "0_%" would match "Gamma 100%_done". No match proves the characters are
        // escaped.
        Assert.Empty(await Ids(books.Where(b => b.Title.Contains("0_%"))));
    }

    [Fact]
    public async Task Translation_RefusesTooManyGroupsMixedNullListsFlagsAndNestedPaths()
    {
        await using var server = await TestServer.StartAsync();
        var books = (await SeedAsync(server)).Query<Book>();
        string?[] onlyNull = [null];
        string?[] mixed = [null, "a"];

        // A list holding only null becomes a null test and selects book 3. A list mixing null and
        // values is refused.
        Assert.Equal(["3"], await Ids(books.Where(b => onlyNull.Contains(b.AuthorId))));
        await Assert.ThrowsAsync<NotSupportedException>(() => books.Where(b => mixed.Contains(b.AuthorId)).ToListAsync());

        var wide = books;
        for (int i = 0; i < 7; i++)
        {
            var pages = i;
            // Seven ANDed two-way ORs would spread into 2^7 = 128 combinations, which the test
            // expects to be refused.
            wide = wide.Where(b => b.Pages == pages || b.Pages == -pages);
        }
        var error = await Assert.ThrowsAsync<NotSupportedException>(() => wide.ToListAsync());
        Assert.Contains("128 OR-groups", error.Message);
        // Method calls on a field, such as ToUpper, are refused.
        await Assert.ThrowsAsync<NotSupportedException>(() => books.Where(b => b.Title.ToUpper() == "X").ToListAsync());

        var flag = true;
        // A captured bool that does not test any field is refused, as is a member of a member such
        // as Title.Length.
        await Assert.ThrowsAsync<NotSupportedException>(() => books.Where(b => flag).ToListAsync());
        await Assert.ThrowsAsync<NotSupportedException>(() => books.Where(b => b.Title.Length == 5).ToListAsync());
        // Ordering by a nested path fails at once, while the query is built, with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => books.OrderBy(b => b.Title.Length));
    }

    [Fact]
    public async Task Streaming_StopsOnAnEmptyPageEvenWhenMoreIsReported()
    {
        var executor = new EndlessExecutor();
        var seen = new List<Book>();

        // The executor reports HasMore on every page but returns items only on the first. The
        // stream must stop at the empty second page after two requests, at offsets 0 and 2.
        await foreach (var book in new FenritorQuery<Book>(executor).ToAsyncEnumerable(pageSize: 2))
            seen.Add(book);

        Assert.Equal(2, seen.Count);
        Assert.Equal(["&offset=0&limit=2", "&offset=2&limit=2"], executor.Queries.Select(q => q[q.IndexOf("&offset")..]));
    }

    private sealed class EndlessExecutor : IFenritorQueryExecutor
    {
        public List<string> Queries { get; } = [];

        public Task<CollectionResponse<TModel>> QueryPageAsync<TModel>(string collection, string query, CancellationToken cancellationToken) where TModel : class
        {
            Queries.Add(query);
            // Activator.CreateInstance needs a parameterless constructor on TModel.
            var data = Queries.Count == 1 ? [Activator.CreateInstance<TModel>(), Activator.CreateInstance<TModel>()] : new List<TModel>();
            return Task.FromResult(new CollectionResponse<TModel> { Data = data, Metadata = new CollectionMetadata { HasMore = true } });
        }

        public Task<long> QueryCountAsync(string collection, string query, CancellationToken cancellationToken) => Task.FromResult(0L);
    }
}
