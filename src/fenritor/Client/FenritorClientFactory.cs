using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Options;

namespace fenritor.Client
{
    /// <summary>
    /// Creates named Fenritor clients from the configured <see cref="FenritorClientOptions"/>.
    /// Keeps one download URL cache per client name, shared by every client created for that name.
    /// </summary>
    public class FenritorClientFactory : IFenritorClientFactory
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IOptionsMonitor<FenritorClientOptions> _optionsMonitor;
        private readonly TimeProvider _time;
        private readonly ConcurrentDictionary<string, DownloadUrlCache> _downloadUrls = new();

        public FenritorClientFactory(
            IHttpClientFactory httpClientFactory,
            IOptionsMonitor<FenritorClientOptions> optionsMonitor,
            TimeProvider? timeProvider = null)
        {
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            _optionsMonitor = optionsMonitor ?? throw new ArgumentNullException(nameof(optionsMonitor));

            // Falls back to the system clock when no time provider is supplied.
            _time = timeProvider ?? TimeProvider.System;
        }

        /// <summary>
        /// Name of the HTTP client used for transfers by the named Fenritor client.
        /// The regular API calls use <c>{name}</c>.
        /// </summary>
        public static string TransferClientName(string name)
        {
            // For example, the name "orders" gives "orders.transfers".
            return name + ".transfers";
        }

        /// <inheritdoc />
        public IFenritorClient CreateClient(string name)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);

            // Options are read fresh on every call, so clients created after a configuration
            // change pick up the new values, while clients already created keep theirs.
            FenritorClientOptions options = _optionsMonitor.Get(name);

            // Without a URL there is no base address to set, so creation fails here instead of at
            // the first request.
            if (string.IsNullOrEmpty(options.Url))
            {
                throw new InvalidOperationException(
                    $"No {nameof(FenritorClientOptions.Url)} is configured for the Fenritor client '{name}'.");
            }

            HttpClient httpClient = _httpClientFactory.CreateClient(name);
            httpClient.BaseAddress = new Uri(options.Url);
            // Seconds become a TimeSpan directly; the default of 100 gives a 100-second timeout
            // for API calls.
            httpClient.Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds);

            // An empty or null token adds no Authorization header.
            if (!string.IsNullOrEmpty(options.Token))
            {
                httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", options.Token);
            }

            // Transfers use a separate client without a timeout, so long transfers are not
            // cut off by the API timeout.
            HttpClient transferClient = _httpClientFactory.CreateClient(TransferClientName(name));
            // No other client is created for the ".transfers" name here, so this timeout only
            // affects transfer calls; the API client keeps its own.
            transferClient.Timeout = System.Threading.Timeout.InfiniteTimeSpan;

            return new FenritorClient(
                httpClient,
                options,
                name: name,
                transferHttpClient: transferClient,
                ownsTransferHttpClient: false,
                downloadUrls: _downloadUrls.GetOrAdd(name, _ => new DownloadUrlCache(_time)));
        }

        /// <inheritdoc />
        public IFenritorClient CreateClient()
        {
            return CreateClient(FenritorClientOptions.DefaultClientName);
        }
    }
}
