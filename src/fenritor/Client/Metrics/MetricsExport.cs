using System;
using System.Collections.Generic;

namespace fenritor.Client.Metrics;

/// <summary>
/// Represents exported metrics data.
/// </summary>
public class MetricsExport
{
    /// <summary>
    /// Timestamp of the metrics export.
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Counter metrics.
    /// </summary>
    public Dictionary<string, long> Counters { get; set; } = new();

    /// <summary>
    /// Operation metrics.
    /// </summary>
    public Dictionary<string, OperationMetrics> Operations { get; set; } = new();

    /// <summary>
    /// Histogram metrics.
    /// </summary>
    public Dictionary<string, HistogramData> Histograms { get; set; } = new();
}
