/*
 * Tests transactions and version checks against the test server. client.Transaction() queues
 * Create, Update, Delete and Check operations, and CommitAsync sends them together, returns one
 * result per operation in order, and writes new ids and versions back to the objects given. A
 * stale version makes the whole transaction change nothing. Other tests refuse an empty commit or
 * a result count that does not match, and cover UpdateIfUnchanged and DeleteIfUnchanged. The
 * volatile put and group read run with ManualTime, so retention windows pass without waiting.
 */
using System.Text.Json;
using fenritor.Client;
using fenritor.Client.Exceptions;
using fenritor.Models;
using Xunit;

namespace fenritor.Tests;

public class TransactionTests
{
    private static async Task<IFenritorClient> ClientWithBooksAsync(TestServer server)
    {
        var client = server.Client();
        await client.CreateCollectionAsync<Book>();
        return client;
    }

    [Fact]
    public async Task Commit_AppliesMixedOperationsAndWritesIdsAndVersionsBack()
    {
        await using var server = await TestServer.StartAsync();
        var client = await ClientWithBooksAsync(server);
        // Creates four stored books. Fresh is created in the transaction, Changed is edited
        // locally, and its version is saved for comparison.
        var kept = await client.CreateAsync(new Book { Title = "Kept" });
        var changed = await client.CreateAsync(new Book { Title = "Changed" });
        var gone = await client.CreateAsync(new Book { Title = "Gone" });
        var alsoGone = await client.CreateAsync(new Book { Title = "Also gone" });
        var fresh = new Book { Title = "Fresh" };
        changed.Title = "Changed twice";
        var oldVersion = changed.Version;

        var results = await client.Transaction()
            .Create(fresh)
            .Update(changed, ifUnchanged: true)
            .Delete(gone)
            .Delete<Book>(alsoGone.Id!, alsoGone.Version)
            .Check(kept)
            .CommitAsync();

        // Results come back in the order the operations were queued.
        Assert.Equal([fresh.Id, changed.Id, gone.Id, alsoGone.Id, kept.Id], results.Select(r => r.Id));
        Assert.False(string.IsNullOrEmpty(fresh.Version));
        Assert.NotEqual(oldVersion, changed.Version);
        Assert.Equal("Fresh", (await client.GetByIdAsync<Book>(fresh.Id!))!.Title);
        Assert.Equal("Changed twice", (await client.GetByIdAsync<Book>(changed.Id!))!.Title);
        Assert.Null(await client.GetByIdAsync<Book>(gone.Id!));
        Assert.Null(await client.GetByIdAsync<Book>(alsoGone.Id!));
    }

    [Fact]
    public async Task StaleVersion_InAMixedTransactionChangesNothing()
    {
        await using var server = await TestServer.StartAsync();
        var client = await ClientWithBooksAsync(server);
        var first = await client.CreateAsync(new Book { Title = "First" });
        var stale = await client.CreateAsync(new Book { Title = "Stale" });
        // An update made through a new object moves Stale's stored version on, so the version held
        // in the stale object is out of date.
        await client.UpdateAsync(new Book { Id = stale.Id, Title = "Moved on" });

        first.Title = "First changed";
        var error = await Assert.ThrowsAsync<VersionMismatchException>(() => client.Transaction()
            .Create(new Book { Id = "new", Title = "New" })
            .Update(first, ifUnchanged: true)
            .Delete(stale, ifUnchanged: true)
            .CommitAsync());

        // The test expects 409 with CONFLICT. The checks that follow show that the create and the
        // update were not applied either.
        Assert.Equal((409, ErrorCodes.CONFLICT), (error.StatusCode, error.ErrorCode));
        Assert.Null(await client.GetByIdAsync<Book>("new"));
        Assert.Equal("First", (await client.GetByIdAsync<Book>(first.Id!))!.Title);
        Assert.Equal("Moved on", (await client.GetByIdAsync<Book>(stale.Id!))!.Title);
    }

    [Fact]
    public async Task Commit_RefusesNoOperationAndAMismatchedResultCount()
    {
        await using var server = await TestServer.StartAsync();
        var client = await ClientWithBooksAsync(server);
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.Transaction().CommitAsync());

        var book = new Book { Title = "Left alone" };
        // The delegate answers with no results. CommitAsync is expected to report 1 operation
        // against 0 results and to leave book.Id null.
        var shortAnswer = new FenritorTransaction((_, _) => Task.FromResult(new TransactionResponse()), JsonSerializerOptions.Default);
        var error = await Assert.ThrowsAsync<FenritorApiException>(() => shortAnswer.Create(book).CommitAsync());
        Assert.Contains("1 operations with 0 results", error.Message);
        Assert.Null(book.Id);
        // Check on a Book with an id but no version is expected to throw ArgumentException.
        Assert.Throws<ArgumentException>(() => client.Transaction().Check(new Book { Id = "x" }));
    }

    [Fact]
    public async Task IfUnchanged_UpdatesAndDeletesOnlyTheVersionThatWasRead()
    {
        await using var server = await TestServer.StartAsync();
        var client = await ClientWithBooksAsync(server);
        var book = await client.CreateAsync(new Book { Title = "Draft" });
        // The copy keeps the version that was read before the update.
        var copy = (await client.GetByIdAsync<Book>(book.Id!))!;

        book.Title = "Final";
        var updated = await client.UpdateIfUnchangedAsync(book);
        Assert.NotEqual(copy.Version, updated!.Version);
        Assert.Equal("Final", (await client.GetByIdAsync<Book>(book.Id!))!.Title);

        copy.Title = "Lost update";
        // The copy's old version no longer matches, so both the update and the delete fail, while
        // the delete with the current version succeeds.
        await Assert.ThrowsAsync<VersionMismatchException>(() => client.UpdateIfUnchangedAsync(copy));
        await Assert.ThrowsAsync<VersionMismatchException>(() => client.DeleteIfUnchangedAsync(copy));
        await client.DeleteIfUnchangedAsync(updated);
        Assert.Null(await client.GetByIdAsync<Book>(book.Id!));
    }

    [Fact]
    public async Task Volatile_StoresByGroupAndReadsAGroupUpToItsLimit()
    {
        var time = new ManualTime();
        await using var server = await TestServer.StartAsync(new FenritorServer.StandInOptions { Time = time });
        var client = await ClientWithBooksAsync(server);

        // Group "a" is read back in put order, limit 2 keeps the first two, and an unknown group
        // gives an empty list.
        await client.PutVolatileAsync(new Book { Title = "a1", Group = "a" }, TimeSpan.FromMinutes(1));
        await client.PutVolatileAsync(new Book { Title = "b1", Group = "b" });
        await client.PutVolatileAsync(new Book { Title = "a2", Group = "a" });
        await client.PutVolatileAsync(new Book { Title = "a3", Group = "a" });

        Assert.Equal(["a1", "a2", "a3"], (await client.GetVolatileGroupAsync<Book>("a")).Select(b => b.Title));
        Assert.Equal(["a1", "a2"], (await client.GetVolatileGroupAsync<Book>("a", limit: 2)).Select(b => b.Title));
        Assert.Empty(await client.GetVolatileGroupAsync<Book>("c"));

        await client.PutVolatileAsync(new Book { Title = "brief", Group = "a" }, TimeSpan.FromMilliseconds(500));
        // Moving the clock 2 s past "brief"'s 500 ms window drops it from group "a"; "a1" and its
        // 1-minute window remain.
        time.Now += TimeSpan.FromSeconds(2);
        await client.PutVolatileAsync(new Book { Title = "b2", Group = "b" });
        Assert.Equal(["a1", "a2", "a3"], (await client.GetVolatileGroupAsync<Book>("a")).Select(b => b.Title));
        // Volatile puts do not appear in the ordinary collection count.
        Assert.Equal(0L, await client.Query<Book>().CountAsync());

        await client.CreateCollectionAsync<Reading>();
        await client.PutVolatileAsync(new Reading { Room = "hall", Celsius = 19.5 });
        await client.PutVolatileAsync(new Reading { Room = "attic", Celsius = 12 });
        await client.PutVolatileAsync(new Reading { Room = "hall", Celsius = 20 }, TimeSpan.FromMinutes(5));
        Assert.Equal([19.5, 20], (await client.GetVolatileGroupAsync<Reading>("hall")).Select(r => r.Celsius));
        // Reading's collection window is 60 s, so after 61 s the first hall reading is gone while
        // the 5-minute one remains.
        time.Now += TimeSpan.FromSeconds(61);
        await client.PutVolatileAsync(new Reading { Room = "hall", Celsius = 21 });
        Assert.Equal([20, 21], (await client.GetVolatileGroupAsync<Reading>("hall")).Select(r => r.Celsius));
    }
}
