// The library's short example: registers a client against the URL given as argument, ensures a
// collection, then creates, reads, queries, updates and deletes items.
// Usage: dotnet run --project examples/Quickstart -- http://127.0.0.1:5080
using fenritor.Client;
using fenritor.Client.Attributes;
using Microsoft.Extensions.DependencyInjection;

// The service URL is the first command-line argument; without one, a local loopback address is
// used.
var url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
var services = new ServiceCollection();
fenritor.Client.Extensions.ServiceCollectionExtensions.AddFenritorClient(services, options =>
{
    options.Url = url;
    options.AllowInsecureHttp = url.StartsWith("http://127.0.0.1", StringComparison.Ordinal);
});
// The provider is disposed when the program ends.
using var provider = services.BuildServiceProvider();
var client = provider.GetRequiredService<IFenritorClientFactory>().CreateClient();

// The collection must exist before the first item is created.
await client.EnsureCollectionExistsAsync<Todo>();

var milk = await client.CreateAsync(new Todo { Title = "Buy milk", Priority = 2 });
var bread = await client.CreateAsync(new Todo { Title = "Bake bread", Priority = 5 });
Console.WriteLine($"created {milk.Id} '{milk.Title}' and {bread.Id} '{bread.Title}'");

// The id comes from the item that CreateAsync returned.
var read = await client.GetByIdAsync<Todo>(milk.Id!);
Console.WriteLine($"read    {read!.Id} '{read.Title}' priority {read.Priority} done {read.Done}");

// Done is changed on the copy read back, and that copy is sent to UpdateAsync.
read.Done = true;
var updated = await client.UpdateAsync(read);
Console.WriteLine($"updated {updated.Id} done {updated.Done}");

// Milk has priority 2 and is now done, so only "Bake bread" (priority 5, not done) should be
// listed.
var urgent = await client.Query<Todo>().Where(t => t.Priority >= 3 && !t.Done).ToListAsync();
Console.WriteLine($"query   priority >= 3 and not done: {string.Join(", ", urgent.Select(t => t.Title))}");

Console.WriteLine($"deleted {milk.Id}: {await client.DeleteAsync(updated)}");
// A null read counts as the item being gone.
var gone = await client.GetByIdAsync<Todo>(milk.Id!) is null;
Console.WriteLine($"read    {milk.Id} after delete: {(gone ? "gone" : "still there")}");

[UniCollection("Todos")]
public class Todo
{
    /// <summary>
    /// Id is filled from the system field "id" (ItemMetadata.Id), not from the item's own fields.
    /// </summary>
    [UniSystemField("id")]
    public string? Id { get; set; }

    [UniField("title", IsRequired = true)]
    public string Title { get; set; } = string.Empty;

    [UniField("priority")]
    public int Priority { get; set; }

    [UniField("done")]
    public bool Done { get; set; }
}
