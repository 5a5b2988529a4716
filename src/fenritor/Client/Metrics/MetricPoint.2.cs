using System;

namespace fenritor.Client.Metrics;

/// <summary>
/// Represents a recorded metric point.
/// </summary>
public class MetricPoint
{
    /// <summary>
    /// Timestamp of the metric.
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Duration of the operation in milliseconds.
    /// </summary>
    public double DurationMs { get; set; }

    /// <summary>
    /// Data size in bytes.
    /// </summary>
    public long DataSize { get; set; }

    /// <summary>
    /// Whether the operation was successful.
    /// </summary>
    public bool Success { get; set; }
}
