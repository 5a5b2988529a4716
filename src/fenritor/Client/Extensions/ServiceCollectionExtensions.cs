/*
 * Registers a named Fenritor client with dependency injection. Its options are bound and
 * configured under that name and checked at startup by a validator that only looks at that name. A
 * singleton factory creates the clients, and they are exposed as keyed scoped IFenritorClient and
 * IAssetClient services. Two named HttpClients are added: a bare one under the transfer name, and
 * the main one, which attaches a bearer token on every request and decompresses gzip and brotli.
 * The unnamed overload uses a fixed default name and also adds unkeyed scoped services.
 */
using System;
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace fenritor.Client.Extensions;

public static class ServiceCollectionExtensions
{
    public static IHttpClientBuilder AddFenritorClient(this IServiceCollection services,
        Action<FenritorClientOptions> configureOptions)
    {
        // The TryAdd calls mean only the first unkeyed registration sticks if this overload is
        // called more than once.
        IHttpClientBuilder builder = services.AddFenritorClient("fenritor_default_client", configureOptions);

        services.TryAddScoped<IFenritorClient>(provider => provider.GetRequiredService<IFenritorClientFactory>().CreateClient());
        // Within one scope, IAssetClient resolves to the same instance as IFenritorClient.
        services.TryAddScoped<IAssetClient>(provider => provider.GetRequiredService<IFenritorClient>());

        return builder;
    }

    public static IHttpClientBuilder AddFenritorClient(this IServiceCollection services, string name,
        Action<FenritorClientOptions> configureOptions)
    {
        // The same name serves as the options name, the service key and the HttpClient name, so it
        // can't be blank.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Client name cannot be null or whitespace.", nameof(name));

        if (configureOptions == null)
            throw new ArgumentNullException(nameof(configureOptions));

        services.AddOptions<FenritorClientOptions>(name)
            .Configure(configureOptions)
            .ValidateOnStart(); // fail fast on an invalid configuration instead of on first use
        // This is AddSingleton, not TryAdd, so each named registration adds its own validator, and
        // each validator skips every other name.
        services.AddSingleton<IValidateOptions<FenritorClientOptions>>(new FenritorClientOptionsValidator(name));

        services.TryAddSingleton<IFenritorClientFactory, FenritorClientFactory>();
        // The key argument is ignored and the captured name is used instead. Both are equal,
        // because the service is registered under that name.
        services.TryAddKeyedScoped<IFenritorClient>(name, (provider, _) =>
            provider.GetRequiredService<IFenritorClientFactory>().CreateClient(name));
        services.TryAddKeyedScoped<IAssetClient>(name, (provider, key) =>
            provider.GetRequiredKeyedService<IFenritorClient>(key));

        // This client gets no TokenHandler and no decompression settings, so its requests carry no
        // bearer header from here.
        services.AddHttpClient(FenritorClientFactory.TransferClientName(name));

        // The token is read fresh per request through the options' TokenProvider
        return services.AddHttpClient(name)
            .AddHttpMessageHandler(provider => new TokenHandler(provider.GetRequiredService<IOptionsMonitor<FenritorClientOptions>>(), name))
            .ConfigurePrimaryHttpMessageHandler((handler, _) =>
            {
                // Turn on decompression so the server's gzip and brotli answers get decompressed
                switch (handler)
                {
                    // A primary handler of any other type is left unchanged. Deflate isn't in
                    // either decompression set.
                    case System.Net.Http.SocketsHttpHandler socketsHandler:
                        socketsHandler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Brotli;
                        break;
                    case System.Net.Http.HttpClientHandler httpClientHandler:
                        httpClientHandler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Brotli;
                        break;
                }
            });
    }

    private sealed class TokenHandler(IOptionsMonitor<FenritorClientOptions> options, string name) : System.Net.Http.DelegatingHandler
    {
        protected override async System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage>
            SendAsync(System.Net.Http.HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
        {
            FenritorClientOptions current = options.Get(name);
            if (current.TokenProvider is { } tokenProvider)
            {
                string? token = await tokenProvider(cancellationToken).ConfigureAwait(false);
                // A null or empty token leaves any Authorization header already on the request as
                // it is. A non-empty token overwrites that header.
                if (!string.IsNullOrEmpty(token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }

    private sealed class FenritorClientOptionsValidator(string name) : IValidateOptions<FenritorClientOptions>
    {
        /// <summary>
        /// The options system calls every registered validator for every named instance, which is
        /// why a name mismatch returns Skip.
        /// </summary>
        public ValidateOptionsResult Validate(string? optionsName, FenritorClientOptions options)
        {
            if (optionsName != name)
                return ValidateOptionsResult.Skip;

            if (!Uri.TryCreate(options.Url, UriKind.Absolute, out var baseUri))
                return ValidateOptionsResult.Fail($"The Url of the Fenritor client '{name}' must be an absolute URL.");

            try
            {
                // Only an InvalidOperationException is turned into a validation failure, using its
                // message. Any other exception type propagates.
                Endpoints.EnsureAllowed(baseUri, options.AllowInsecureHttp, $"The Url of the Fenritor client '{name}'");
            }
            catch (InvalidOperationException ex)
            {
                return ValidateOptionsResult.Fail(ex.Message);
            }

            if (options.TimeoutSeconds <= 0 || options.TransferTimeoutSeconds <= 0)
                return ValidateOptionsResult.Fail($"The timeouts of the Fenritor client '{name}' must be positive.");

            // Zero passes this check, and only negative values fail it.
            if (options.DownloadUrlCacheSeconds < 0)
                return ValidateOptionsResult.Fail($"The DownloadUrlCacheSeconds of the Fenritor client '{name}' must not be negative.");

            return ValidateOptionsResult.Success;
        }
    }
}
