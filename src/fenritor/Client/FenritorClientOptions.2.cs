using System.Text.Json;
using System.Text.Json.Serialization;
using Fenritor.Client.Attributes;
using Fenritor.Client.Encryption;

namespace Fenritor.Client;

/// <summary>
/// Configuration options for the Fenritor client
/// </summary>
public class FenritorClientOptions
{
    /// <summary>
    /// The default client name used when no name is specified
    /// </summary>
    public const string DefaultClientName = "fenritor_default_client";

    /// <summary>
    /// The suppression is needed because the field is only assigned and read through the ??= in
    /// GetJsonSerializerOptions.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("CodeQuality", "IDE0052:Remove unread private members", Justification = "Used for lazy initialization in GetJsonSerializerOptions")]
    private FieldEncryptionService? _fieldEncryptionService;

    /// <summary>
    /// Gets or sets the base URL of the Fenritor service
    /// </summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the API token for authentication
    /// </summary>
    public string? Token { get; set; }

    /// <summary>
    /// Gets or sets the name of the client
    /// </summary>
    public string? ClientName { get; set; }

    /// <summary>
    /// Gets or sets the timeout duration in seconds
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Gets or sets the API version to use
    /// </summary>
    public string ApiVersion { get; set; } = "v1";

    /// <summary>
    /// Gets or sets whether to use HTTPS
    /// </summary>
    public bool UseHttps { get; set; } = true;

    /// <summary>
    /// Gets or sets the maximum number of retry attempts
    /// </summary>
    public int MaxRetries { get; set; } = 3;

    /// <summary>
    /// Gets or sets the base delay in milliseconds between retry attempts.
    /// </summary>
    public int RetryDelayMs { get; set; } = 100;

    /// <summary>
    /// Gets or sets the maximum delay in milliseconds between retry attempts
    /// </summary>
    public int MaxRetryDelayMs { get; set; } = 10000;

    /// <summary>
    /// Gets or sets the retry delay strategy
    /// </summary>
    public RetryDelayStrategy RetryStrategy { get; set; } = RetryDelayStrategy.Exponential;

    /// <summary>
    /// Gets or sets whether circuit breaker is enabled
    /// </summary>
    public bool EnableCircuitBreaker { get; set; } = true;

    /// <summary>
    /// Gets or sets the number of consecutive failures before breaking the circuit
    /// </summary>
    public int CircuitBreakerExceptionsAllowed { get; set; } = 5;

    /// <summary>
    /// Gets or sets the duration in seconds to keep the circuit open
    /// </summary>
    public int CircuitBreakerDurationSeconds { get; set; } = 30;

    /// <summary>
    /// Gets or sets whether timeout is enabled for requests
    /// </summary>
    public bool EnableTimeout { get; set; } = true;

    /// <summary>
    /// Optional <see cref="JsonSerializerOptions"/> used to serialize and deserialize
    /// parameter and result values in this client. When <c>null</c> (the default),
    /// <see cref="GetJsonSerializerOptions"/> falls back to
    /// <see cref="FenritorJsonSerializerOptions.Create"/>.
    /// </summary>
    /// <remarks>
    /// <see cref="GetJsonSerializerOptions"/> throws if both this and
    /// <see cref="FieldEncryptionMasterKeyBase64"/> are set; treat the
    /// pair as one-or-the-other and compose explicitly
    /// (<c>new EncryptedFieldJsonConverterFactory(serviceInstance)</c> appended
    /// to <c>Converters</c>) when richer composition is needed.
    /// </remarks>
    public JsonSerializerOptions? JsonSerializerOptions { get; set; }

    /// <summary>
    /// When set, <see cref="GetJsonSerializerOptions"/> returns
    /// <see cref="FenritorJsonSerializerOptions.Default"/> instead of building
    /// options at runtime.
    /// </summary>
    /// <value>
    /// Default <c>false</c>.
    /// </value>
    public bool UseCompiledJsonSerializerOptions { get; set; }

    /// <summary>
    /// Optional Base64-encoded master key for transparent field encryption.
    /// When set, <see cref="GetJsonSerializerOptions"/> adds an
    /// <see cref="EncryptedFieldJsonConverterFactory"/> backed by a
    /// <see cref="FieldEncryptionService"/> using this key.
    /// </summary>
    public string? FieldEncryptionMasterKeyBase64 { get; set; }

    /// <summary>
    /// Returns the <see cref="JsonSerializerOptions"/> this client should use
    /// for runtime serialization. When
    /// <see cref="FieldEncryptionMasterKeyBase64"/> is set, the options are
    /// created with an <see cref="EncryptedFieldJsonConverterFactory"/>.
    /// Otherwise <see cref="FenritorJsonSerializerOptions.Default"/> is returned
    /// when <see cref="UseCompiledJsonSerializerOptions"/> is set, then the
    /// explicit <see cref="JsonSerializerOptions"/>, and finally
    /// <see cref="FenritorJsonSerializerOptions.Create"/>.
    /// </summary>
    /// <returns>Configured <see cref="JsonSerializerOptions"/>.</returns>
    public JsonSerializerOptions GetJsonSerializerOptions()
    {
        // Encryption takes precedence over every other choice, including
        // UseCompiledJsonSerializerOptions, which is ignored whenever a key is set.
        if (!string.IsNullOrEmpty(FieldEncryptionMasterKeyBase64))
        {
            // The service does not merge its converter into options it did not build; combining
            // the two would silently drop either the caller's settings or encryption, so it fails
            // instead.
            if (JsonSerializerOptions != null)
            {
                throw new System.InvalidOperationException(
                    "FieldEncryptionMasterKeyBase64 was set alongside an explicit " +
                    "JsonSerializerOptions. Add " +
                    "'new EncryptedFieldJsonConverterFactory(new FieldEncryptionService(FieldEncryptionMasterKeyBase64))' " +
                    "to your JsonSerializerOptions.Converters yourself, or leave " +
                    "JsonSerializerOptions unset to let GetJsonSerializerOptions() build it for you.");
            }

            // Cache the service per options instance.
            _fieldEncryptionService ??= new FieldEncryptionService(FieldEncryptionMasterKeyBase64, null);
            // Only the FieldEncryptionService is cached. Each call builds a new options object, so
            // callers that serialize often should keep the result rather than calling this per
            // request.
            return Attributes.FenritorJsonSerializerOptions.CreateWithConverters(
                new EncryptedFieldJsonConverterFactory(_fieldEncryptionService));
        }

        // Compiled options win over an explicit JsonSerializerOptions, so setting both silently
        // discards the explicit one.
        if (UseCompiledJsonSerializerOptions)
        {
            return FenritorJsonSerializerOptions.Default;
        }

        // Create is called on every fallback, producing a new instance each time rather than a
        // shared one.
        return JsonSerializerOptions ?? FenritorJsonSerializerOptions.Create();
    }
}
