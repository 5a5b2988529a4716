using System;
using System.Text.Json;
using fenritor.Client.Attributes;

namespace fenritor.Client
{
    /// <summary>
    /// Configuration options for a Fenritor client.
    /// </summary>
    public partial class FenritorClientOptions
    {
        /// <summary>
        /// The default name used for the default Fenritor client: <see cref="DefaultClientName"/>.
        /// </summary>
        public const string DefaultClientName = "fenritor_default_client";

        /// <summary>
        /// Base URL of the Fenritor server, e.g. <c>http://localhost:5000</c>.
        /// </summary>
        public string Url { get; set; } = string.Empty;

        /// <summary>
        /// Optional bearer token sent on every request.
        /// Use <see cref="TokenProvider"/> for per-request or refreshable tokens.
        /// </summary>
        public string? Token { get; set; }

        /// <summary>
        /// Optional callback producing the bearer token for a request.
        /// </summary>
        public Func<System.Threading.CancellationToken, System.Threading.Tasks.ValueTask<string>>? TokenProvider { get; set; }

        /// <summary>
        /// Allows plain http:// URLs. Defaults to false.
        /// </summary>
        public bool AllowInsecureHttp { get; set; }

        /// <summary>
        /// Whether request content may be included in errors. Defaults to false.
        /// </summary>
        public bool IncludeRequestContentInErrors { get; set; }

        /// <summary>How long download URLs are cached, in seconds.</summary>
        public int DownloadUrlCacheSeconds { get; set; }

        /// <summary>TimeoutSeconds maps to <c>HttpClient.Timeout</c> of the API client.
        /// Large exports against a remote server may need this raised.</summary>
        public int TimeoutSeconds { get; set; } = 100;

        /// <summary>Concurrency within a single transfer call.</summary>
        public int TransferParallelism { get; set; } = 4;

        /// <summary>Per-transfer deadline. Transfers run on an HttpClient with an
        /// infinite timeout, so this is the bound on a stalled server.</summary>
        public int TransferTimeoutSeconds { get; set; } = 600;

        /// <summary>How many times a failed transfer is retried. Set to 0 to disable.</summary>
        public int MaxRetries { get; set; } = 3;

        /// <summary>Base delay before a retry, in milliseconds.</summary>
        public int RetryDelayMs { get; set; } = 100;

        /// <summary>Upper limit for a retry delay, in milliseconds.</summary>
        public int MaxRetryDelayMs { get; set; } = 10000;

        /// <summary>
        /// Optional override for the JSON serialization options used by the client.
        /// When set, it is used as-is.
        /// </summary>
        public JsonSerializerOptions JsonSerializerOptions
        {
            get { return _jsonSerializerOptions; }
            // Clearing _built under the build lock makes the next GetJsonSerializerOptions call
            // rebuild from the new value, and keeps a build that read the old value from being stored.
            set { using (_building.EnterScope()) { _jsonSerializerOptions = value; _built = null; } }
        }

        /// <summary>
        /// Master key for encrypting sensitive values on the wire, base64-encoded.
        /// When set, <see cref="GetJsonSerializerOptions"/> builds an options instance with
        /// field encryption registered. Setting both this and <see cref="JsonSerializerOptions"/>
        /// is ambiguous and throws on the next access.
        /// </summary>
        public string? FieldEncryptionMasterKeyBase64
        {
            get { return _fieldEncryptionMasterKeyBase64; }
            // Clearing _built under the build lock drops any instance built with the old key, so the
            // next access uses the new key or throws if it clashes with JsonSerializerOptions.
            set { using (_building.EnterScope()) { _fieldEncryptionMasterKeyBase64 = value; _built = null; } }
        }

        /// <summary>
        /// Returns the serializer options the client will use when writing or reading JSON. Returns
        /// <see cref="JsonSerializerOptions"/> as set when that is non-null — it is used as-is and is
        /// not MakeReadOnly'd. When <see cref="FieldEncryptionMasterKeyBase64"/> is set, an options
        /// instance is built once with field encryption registered and cached. Setting a new
        /// <see cref="JsonSerializerOptions"/> or <see cref="FieldEncryptionMasterKeyBase64"/>
        /// invalidates the cache. Falls to <see cref="FenritorJsonSerializerOptions.Default"/> when
        /// neither is set.
        /// </summary>
        public JsonSerializerOptions GetJsonSerializerOptions()
        {
            // Fast path without the lock: _built is only ever null or a finished instance, so a
            // single read is enough.
            JsonSerializerOptions? options = _built;

            if (options is not null)
            {
                return options;
            }

            using (_building.EnterScope())
            {
                // Checked again under the lock so that two first callers build only once; a setter
                // waits for the build to finish, then resets _built to null, and the next call rebuilds.
                return _built ??= Build();
            }
        }

        private JsonSerializerOptions Build()
        {
            // Without a key, the cached result is the caller's own instance when one is set, so
            // later changes to that instance show through, or the shared default when none is set.
            if (string.IsNullOrEmpty(FieldEncryptionMasterKeyBase64))
            {
                return JsonSerializerOptions ?? FenritorJsonSerializerOptions.Default;
            }

            // This runs only with a key and an explicit options instance together, so the conflict
            // shows up on the first access after both are set, not in either setter.
            if (JsonSerializerOptions is not null)
            {
                throw new System.InvalidOperationException(
                    $"{nameof(FieldEncryptionMasterKeyBase64)} was set alongside an explicit " +
                    $"{nameof(JsonSerializerOptions)}. Use 'new UniFieldJsonConverterFactory(" +
                    $"new FieldEncryptionService({nameof(FieldEncryptionMasterKeyBase64)}))' " +
                    $"in your {nameof(JsonSerializerOptions)}.Converters yourself, or leave " +
                    $"{nameof(JsonSerializerOptions)} unset to let " +
                    $"{nameof(GetJsonSerializerOptions)}() build it for you.");
            }

            // Only reached when the key is non-empty and no explicit options are set.
            var encryption = new Encryption.FieldEncryptionService(FieldEncryptionMasterKeyBase64, null);
            JsonSerializerOptions built = FenritorJsonSerializerOptions.Create(encryption);
            // Freezing the built instance lets it be shared across threads and cached, since no
            // caller can add converters to it afterwards.
            built.MakeReadOnly(populateMissingResolver: true);

            return built;
        }

        // Guards the check-then-build step so a concurrent reader can't see a half-cached state.
        private readonly System.Threading.Lock _building = new System.Threading.Lock();

        private JsonSerializerOptions? _jsonSerializerOptions;
        private string? _fieldEncryptionMasterKeyBase64;
        private JsonSerializerOptions? _built;
    }
}
