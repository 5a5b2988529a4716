using fenritor.Client;
using FenritorServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace fenritor.Tests;

/// <summary>
/// Starts the stand-in service on 127.0.0.1 and a free port, and makes clients for it the way a
/// program does: AddFenritorClient, then IFenritorClientFactory.
/// </summary>
public sealed class TestServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private TestServer(WebApplication app) => _app = app;

    public string Url => _app.Urls.First();

    public static async Task<TestServer> StartAsync(StandInOptions? options = null)
    {
        var app = StandIn.Build("http://127.0.0.1:0", options);
        await app.StartAsync();
        return new TestServer(app);
    }

    public IFenritorClient Client(Action<FenritorClientOptions>? configure = null)
        => Services(configure).GetRequiredService<IFenritorClientFactory>().CreateClient();

    public ServiceProvider Services(Action<FenritorClientOptions>? configure = null)
    {
        var services = new ServiceCollection();
        fenritor.Client.Extensions.ServiceCollectionExtensions.AddFenritorClient(services, options =>
        {
            options.Url = Url;
            options.AllowInsecureHttp = true;
            configure?.Invoke(options);
        });
        return services.BuildServiceProvider();
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>A clock the test moves by hand.</summary>
public sealed class ManualTime : TimeProvider
{
    public DateTimeOffset Now { get; set; } = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    public override DateTimeOffset GetUtcNow() => Now;
}
