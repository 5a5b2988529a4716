namespace fenritor.Client.Metrics;

/// <summary>
/// Represents metrics for a specific operation type.
/// </summary>
public class OperationMetrics
{
    /// <summary>
    /// Gets or sets the name of the operation.
    /// </summary>
    public string OperationName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the total number of operations of this type.
    /// </summary>
    public long TotalOperations { get; set; }

    /// <summary>
    /// Gets or sets the number of successful operations.
    /// </summary>
    public long SuccessCount { get; set; }

    /// <summary>
    /// Gets or sets the number of failed operations.
    /// </summary>
    public long FailureCount { get; set; }

    /// <summary>
    /// Gets or sets the total data size in bytes.
    /// </summary>
    public long TotalDataSize { get; set; }

    /// <summary>
    /// Gets or sets the total duration in milliseconds.
    /// </summary>
    public double TotalDurationMs { get; set; }

    /// <summary>
    /// Gets the average data size per operation.
    /// </summary>
    public double AverageDataSize => TotalOperations > 0 ? (double)TotalDataSize / TotalOperations : 0;

    /// <summary>
    /// Gets the average duration per operation in milliseconds.
    /// </summary>
    public double AverageDurationMs => TotalOperations > 0 ? TotalDurationMs / TotalOperations : 0;

    /// <summary>
    /// Gets the success rate (0.0 to 1.0).
    /// </summary>
    public double SuccessRate => TotalOperations > 0 ? (double)SuccessCount / TotalOperations : 1.0;

    /// <summary>
    /// Gets the failure rate (0.0 to 1.0).
    /// </summary>
    public double FailureRate => TotalOperations > 0 ? (double)FailureCount / TotalOperations : 0;
}
