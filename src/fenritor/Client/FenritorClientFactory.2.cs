/*
 * Builds a Fenritor client for a given name. It reads the options stored under that name and gets
 * an HttpClient of the same name. It sets that client's base address and an optional bearer token,
 * then wraps both in a FenritorClient.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Options;
using Fenritor.Interfaces;

namespace fenritor.Client;

/// <summary>
/// Default implementation of IFenritorClientFactory
/// </summary>
public class FenritorClientFactory : IFenritorClientFactory
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<FenritorClientOptions> _optionsMonitor;

    /// <summary>
    /// Initializes a new instance of FenritorClientFactory
    /// </summary>
    /// <param name="httpClientFactory">The HTTP client factory</param>
    /// <param name="optionsMonitor">The options monitor</param>
    public FenritorClientFactory(IHttpClientFactory httpClientFactory, IOptionsMonitor<FenritorClientOptions> optionsMonitor)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _optionsMonitor = optionsMonitor ?? throw new ArgumentNullException(nameof(optionsMonitor));
    }

    /// <inheritdoc />
    public IFenritorClient CreateClient(string name)
    {
        if (name == null) throw new ArgumentNullException(nameof(name));

        // Get returns the named options current at this call, so later configuration changes
        // affect only clients created afterwards.
        var options = _optionsMonitor.Get(name);

        if (string.IsNullOrEmpty(options.Url))
        {
            throw new ArgumentException("BaseUrl must be configured", nameof(options));
        }

        var httpClient = _httpClientFactory.CreateClient(name);
        // The Uri constructor throws UriFormatException when Url is relative or malformed.
        httpClient.BaseAddress = new Uri(options.Url);
        
        // With a null or empty token, no Authorization header is added.
        if (!string.IsNullOrEmpty(options.Token))
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", options.Token);
        }

        return new FenritorClient(httpClient, options, name);
    }

    /// <inheritdoc />
    public IFenritorClient CreateClient()
    {
        return CreateClient(FenritorClientOptions.DefaultClientName);
    }
}
