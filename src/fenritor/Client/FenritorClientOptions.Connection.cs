namespace fenritor.Client;

/// <summary>
/// Configuration options for the Fenritor client
/// </summary>
public partial class FenritorClientOptions
{
    /// <summary>
    /// Gets or sets the name of the client
    /// </summary>
    public string? ClientName { get; set; }

    /// <summary>
    /// Gets or sets the API version to use
    /// </summary>
    public string ApiVersion { get; set; } = "v1";

    /// <summary>
    /// Gets or sets whether to use HTTPS
    /// </summary>
    public bool UseHttps { get; set; } = true;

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
    /// When set, <see cref="GetJsonSerializerOptions"/> returns
    /// <see cref="FenritorJsonSerializerOptions.Default"/> instead of building
    /// options at runtime.
    /// </summary>
    /// <value>
    /// Default <c>false</c>.
    /// </value>
    public bool UseCompiledJsonSerializerOptions { get; set; }
}
