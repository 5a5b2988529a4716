namespace fenritor.Client.Metrics;

/// <summary>
/// Holds metrics for a single operation.
/// </summary>
public class OperationMetrics
{
    /// <summary>
    /// Gets or sets the name of the operation.
    /// </summary>
    public string OperationName { get; set; } = string.Empty;

    /// <summary>
    /// Total number of operations.
    /// </summary>
    public long TotalOperations { get; set; }

    /// <summary>
    /// Number of successful operations.
    /// </summary>
    public long SuccessCount { get; set; }

    /// <summary>
    /// Number of failed operations.
    /// </summary>
    public long FailureCount { get; set; }

    /// <summary>
    /// Total size of data processed in bytes.
    /// </summary>
    public long TotalDataSize { get; set; }

    /// <summary>
    /// Total duration of all operations in milliseconds.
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
    /// Gets the success rate (0-1).
    /// </summary>
    public double SuccessRate => TotalOperations > 0 ? (double)SuccessCount / TotalOperations : 1.0;

    /// <summary>
    /// Gets the failure rate (0-1).
    /// </summary>
    public double FailureRate => TotalOperations > 0 ? (double)FailureCount / TotalOperations : 0;
}
