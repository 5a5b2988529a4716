using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace fenritor.Client;

/// <summary>
/// Extension methods to register Fenritor.Client in IServiceCollection.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers FenritorClient using the default options configuration.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddFenritorClient(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The factory and client are transient, so every resolution of IFenritorClient asks the
        // factory for a fresh client; calling this more than once adds duplicate registrations and
        // the last one wins on resolution.
        services.AddHttpClient();
        services.AddTransient<IFenritorClientFactory, FenritorClientFactory>();
        services.AddTransient<IFenritorClient>(provider =>
        {
            var factory = provider.GetRequiredService<IFenritorClientFactory>();
            return factory.CreateClient();
        });

        return services;
    }

    /// <summary>
    /// Registers FenritorClient with the default options configuration and a configuration delegate.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configureOptions">Configuration delegate for the default client options.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddFenritorClient(this IServiceCollection services, Action<FenritorClientOptions> configureOptions)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configureOptions);

        // DefaultClientName is the name the parameterless CreateClient reads.
        services.Configure(FenritorClientOptions.DefaultClientName, configureOptions);
        // Registration happens after Configure here, but order does not matter to the options
        // system; all delegates for a name run when the options are first built.
        services.AddFenritorClient();

        return services;
    }

    /// <summary>
    /// Registers FenritorClient with a custom options name.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="name">The name of the options/client to use.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddFenritorClient(this IServiceCollection services, string name)
    {
        ArgumentNullException.ThrowIfNull(services);
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Client name cannot be null or whitespace.", nameof(name));
        }

        services.AddHttpClient();
        services.AddTransient<IFenritorClientFactory, FenritorClientFactory>();
        // Only one IFenritorClient registration resolves directly, so registering several names
        // this way leaves the last name as the injected client; others must come from the factory.
        services.AddTransient<IFenritorClient>(provider =>
        {
            var factory = provider.GetRequiredService<IFenritorClientFactory>();
            // The name is captured by the closure, so each resolution creates a client for this
            // name.
            return factory.CreateClient(name);
        });

        return services;
    }

    /// <summary>
    /// Registers FenritorClient with a custom options name and a configuration delegate.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="name">The name of the options/client to use.</param>
    /// <param name="configureOptions">Configuration delegate for the named client options.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddFenritorClient(this IServiceCollection services, string name, Action<FenritorClientOptions> configureOptions)
    {
        ArgumentNullException.ThrowIfNull(services);
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Client name cannot be null or whitespace.", nameof(name));
        }
        ArgumentNullException.ThrowIfNull(configureOptions);

        // Several calls with the same name stack their delegates, which run in registration order.
        services.Configure(name, configureOptions);
        services.AddFenritorClient(name);

        return services;
    }

    /// <summary>
    /// Registers FenritorClient with multiple named options configurations.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="clients">Dictionary of client names and their configuration delegates.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddFenritorClient(this IServiceCollection services, Dictionary<string, Action<FenritorClientOptions>> clients)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(clients);

        // An empty dictionary registers no options but still registers the default client.
        foreach (var (name, configureOptions) in clients)
        {
            services.Configure(name, configureOptions);
        }

        // Only the default client is injectable as IFenritorClient; named clients are reached
        // through IFenritorClientFactory.CreateClient(name).
        services.AddFenritorClient();

        return services;
    }
}
