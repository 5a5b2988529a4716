using System;
using System.Collections.Generic;

namespace fenritor.Client.Metrics;

/// <summary>
/// Represents a single metric data point.
/// </summary>
public class MetricPoint
{
    /// <summary>
    /// Gets or sets the timestamp of the metric.
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Gets or sets the duration in milliseconds.
    /// </summary>
    public double DurationMs { get; set; }

    /// <summary>
    /// Gets or sets the data size in bytes.
    /// </summary>
    public long DataSize { get; set; }

    /// <summary>
    /// Gets or sets whether the operation was successful.
    /// </summary>
    public bool Success { get; set; }
}

/// <summary>
/// Represents exported metrics data.
/// </summary>
public class MetricsExport
{
    /// <summary>
    /// Gets or sets the export timestamp.
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Gets or sets the counter values.
    /// </summary>
    public Dictionary<string, long> Counters { get; set; } = new();

    /// <summary>
    /// Gets or sets the operation-specific metrics.
    /// </summary>
    public Dictionary<string, OperationMetrics> Operations { get; set; } = new();

    /// <summary>
    /// Gets or sets the histogram data.
    /// </summary>
    public Dictionary<string, HistogramData> Histograms { get; set; } = new();
}
