/*
 * Tests how clients are registered and configured through dependency injection. Both the root
 * AddFenritorClient and the Extensions variant give default, named and keyed clients that reach
 * the test server. Options validation rejects relative and plain-http URLs. The bearer token comes
 * either from Token or from TokenProvider, and a delegating handler records the Authorization
 * header of each request.
 */
using System.Net.Http.Headers;
using fenritor.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace fenritor.Tests;

public class SetupTests
{
    [Fact]
    public async Task RootRegistration_GivesDefaultAndNamedClients()
    {
        await using var server = await TestServer.StartAsync();
        var services = new ServiceCollection();
        services.AddFenritorClient(options => { options.Url = server.Url; });
        services.AddFenritorClient("reports", options => { options.Url = server.Url; });
        using var provider = services.BuildServiceProvider();

        var named = provider.GetRequiredService<IFenritorClientFactory>().CreateClient("reports");
        var injected = provider.GetRequiredService<IFenritorClient>();

        Assert.Equal("reports", named.Name);
        // The test expects the plain IFenritorClient to resolve to the last registration, the one
        // named "reports".
        Assert.Equal("reports", injected.Name);
        Assert.True(await named.CreateCollectionAsync<Author>());
        // The default client sees the collection the named client created, since both point at the
        // same server.
        Assert.True(await provider.GetRequiredService<IFenritorClientFactory>().CreateClient().CollectionExistsAsync<Author>());
    }

    [Fact]
    public async Task ExtensionsRegistration_GivesDefaultAndKeyedClients()
    {
        await using var server = await TestServer.StartAsync();
        var services = new ServiceCollection();
        fenritor.Client.Extensions.ServiceCollectionExtensions.AddFenritorClient(services, options => { options.Url = server.Url; options.AllowInsecureHttp = true; });
        fenritor.Client.Extensions.ServiceCollectionExtensions.AddFenritorClient(services, "reports", options => { options.Url = server.Url; options.AllowInsecureHttp = true; options.TimeoutSeconds = 7; });
        using var provider = services.BuildServiceProvider();

        // With the Extensions variant, the unkeyed client keeps the default name and "reports" is
        // resolved as a keyed service.
        Assert.Equal(FenritorClientOptions.DefaultClientName, provider.GetRequiredService<IFenritorClient>().Name);
        var keyed = provider.GetRequiredKeyedService<IFenritorClient>("reports");
        Assert.Equal("reports", keyed.Name);
        // TimeoutSeconds 7 becomes the HttpClient's Timeout.
        Assert.Equal(TimeSpan.FromSeconds(7), ((FenritorClient)keyed).HttpClient.Timeout);
        Assert.True(await keyed.EnsureCollectionExistsAsync<Author>());
    }

    [Fact]
    public async Task Validator_RefusesRelativeAndPlainHttpUrls()
    {
        await using var server = await TestServer.StartAsync();

        // The relative "api/fenritor" is rejected with a message naming an absolute URL.
        var relative = Assert.Throws<OptionsValidationException>(() => server.Client(options => options.Url = "api/fenritor"));
        Assert.Contains("absolute URL", relative.Message);
        // The server's URL is http, so turning AllowInsecureHttp off makes validation fail.
        var insecure = Assert.Throws<OptionsValidationException>(() => server.Client(options => options.AllowInsecureHttp = false));
        Assert.Contains("plain http", insecure.Message);
        // The ftp scheme is refused even with the second argument true, and the message quotes the
        // scheme.
        var other = Assert.Throws<InvalidOperationException>(() => Endpoints.EnsureAllowed(new Uri("ftp://127.0.0.1/"), true, "The Url"));
        Assert.Contains("'ftp'", other.Message);
    }

    [Fact]
    public async Task BearerToken_ComesFromTokenAndFromTokenProvider()
    {
        await using var server = await TestServer.StartAsync();
        var seen = new List<AuthenticationHeaderValue?>();
        var services = new ServiceCollection();
        fenritor.Client.Extensions.ServiceCollectionExtensions.AddFenritorClient(services, "fixed", options =>
            {
                options.Url = server.Url;
                options.AllowInsecureHttp = true;
                options.Token = "fixed-token";
            })
            .AddHttpMessageHandler(() => new Capture(seen));
        fenritor.Client.Extensions.ServiceCollectionExtensions.AddFenritorClient(services, "provided", options =>
            {
                options.Url = server.Url;
                options.AllowInsecureHttp = true;
                options.TokenProvider = _ => ValueTask.FromResult("fresh-token");
            })
            .AddHttpMessageHandler(() => new Capture(seen));
        using var provider = services.BuildServiceProvider();
        var factory = provider.GetRequiredService<IFenritorClientFactory>();

        await factory.CreateClient("fixed").CollectionExistsAsync<Author>();
        await factory.CreateClient("provided").CollectionExistsAsync<Author>();

        // Each client sends one request, so the fixed token is recorded first and the provided
        // token second.
        Assert.Equal(["Bearer fixed-token", "Bearer fresh-token"], seen.Select(header => header?.ToString()));
    }

    private sealed class Capture(List<AuthenticationHeaderValue?> seen) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Records the header before passing the request on unchanged.
            seen.Add(request.Headers.Authorization);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
