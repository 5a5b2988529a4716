/*
 * Gathers in-process metrics for serialization, deserialization and API calls. Each Record method
 * builds a dotted operation name and passes it to RecordOperation. RecordOperation updates that
 * operation's totals, its duration and size histograms, and a time series capped at 10000 points.
 * Failures also raise error counters. Readers get copies or filtered lists, and ExportToJson
 * writes counters, operations and histograms as indented JSON. The two wrapper classes time a
 * block with a Stopwatch and report the result when disposed.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace fenritor.Client.Metrics;

/// <summary>
/// Comprehensive metrics collection and reporting for fenritor operations
/// </summary>
public class FenritorMetrics : IDisposable
{
    /// <summary>
    /// One shared instance; objects created with new keep their own separate data.
    /// </summary>
    public static FenritorMetrics Instance { get; } = new();
    private bool _disposed;

    private readonly ConcurrentDictionary<string, OperationMetrics> _operationMetrics = new();
    private readonly ConcurrentDictionary<string, long> _counters = new();
    private readonly ConcurrentDictionary<string, Histogram> _histograms = new();
    private readonly ConcurrentDictionary<string, List<MetricPoint>> _timeSeries = new();

    public FenritorMetrics(TimeSpan? flushInterval = null)
    {
    }

    public void RecordSerialization(string typeName, long sizeBytes, double durationMs, bool success = true)
    {
        // For typeName "Order" the name is "serialization.Order"; a failure adds 1 to
        // "serialization.errors.total" and to "serialization.errors.Order".
        var operationName = $"serialization.{typeName}";
        RecordOperation(operationName, sizeBytes, durationMs, success);

        if (!success)
        {
            IncrementCounter("serialization.errors.total");
            IncrementCounter($"serialization.errors.{typeName}");
        }
    }

    public void RecordDeserialization(string typeName, long sizeBytes, double durationMs, bool success = true)
    {
        var operationName = $"deserialization.{typeName}";
        RecordOperation(operationName, sizeBytes, durationMs, success);

        if (!success)
        {
            IncrementCounter("deserialization.errors.total");
            IncrementCounter($"deserialization.errors.{typeName}");
        }
    }

    public void RecordApiOperation(string operationName, string collectionName, double durationMs, bool success = true)
    {
        var fullOperationName = $"api.{collectionName}.{operationName}";
        // API calls pass a data size of 0, so they never get a size histogram.
        RecordOperation(fullOperationName, 0, durationMs, success);

        if (!success)
        {
            IncrementCounter($"api.errors.{collectionName}.{operationName}");
        }
    }

    public void RecordOperation(string operationName, long dataSize, double durationMs, bool success = true)
    {
        // Under contention the factory may run more than once, but only one object is stored. The
        // lock on that object keeps the four totals consistent, because the increments are not
        // atomic.
        var operation = _operationMetrics.GetOrAdd(operationName, _ => new OperationMetrics { OperationName = operationName });

        lock (operation)
        {
            operation.TotalOperations++;
            operation.TotalDataSize += dataSize;
            operation.TotalDurationMs += durationMs;

            if (success)
                operation.SuccessCount++;
            else
                operation.FailureCount++;
        }

        // Update histogram
        var durationHistogram = _histograms.GetOrAdd($"{operationName}.duration", _ => new Histogram(10));
        // Histogram keys are the operation name plus ".duration" or ".size"; ResetOperation
        // removes entries by these same suffixes.
        durationHistogram.Record(durationMs);

        // Zero or negative sizes are left out of the size histogram.
        if (dataSize > 0)
        {
            var sizeHistogram = _histograms.GetOrAdd($"{operationName}.size", _ => new Histogram(10));
            sizeHistogram.Record(dataSize);
        }

        // Add time series point
        var now = DateTime.UtcNow;
        var timeSeries = _timeSeries.GetOrAdd(operationName, _ => new List<MetricPoint>(1000));
        
        // List is not thread-safe, so writers and GetTimeSeries both lock the same list instance.
        lock (timeSeries)
        {
            timeSeries.Add(new MetricPoint
            {
                Timestamp = now,
                DurationMs = durationMs,
                DataSize = dataSize,
                Success = success
            });

            // Keep only last 10000 points
            if (timeSeries.Count > 10000)
            {
                // Each Add grows the list by one, so with 10001 points only the oldest point, at
                // index 0, is removed.
                timeSeries.RemoveRange(0, timeSeries.Count - 10000);
            }
        }
    }

    public void IncrementCounter(string counterName, long value = 1)
    {
        // The first call stores value and later calls add to it, so IncrementCounter("x", 5) twice
        // gives 10.
        _counters.AddOrUpdate(counterName, value, (_, oldValue) => oldValue + value);
    }

    public long GetCounterValue(string counterName)
    {
        _counters.TryGetValue(counterName, out var value);
        // A counter that was never incremented returns 0, the default of the out value.
        return value;
    }

    public OperationMetrics? GetOperationMetrics(string operationName)
    {
        _operationMetrics.TryGetValue(operationName, out var metrics);
        // Returns the live object that RecordOperation keeps updating, not a copy.
        return metrics;
    }

    public Dictionary<string, OperationMetrics> GetAllOperationMetrics()
    {
        // Only the dictionary is copied; its OperationMetrics values are the same objects the
        // recorders update.
        return new Dictionary<string, OperationMetrics>(_operationMetrics);
    }

    public HistogramData? GetHistogramData(string histogramName)
    {
        if (_histograms.TryGetValue(histogramName, out var histogram))
        {
            return new HistogramData
            {
                Name = histogramName,
                Buckets = histogram.GetBuckets(),
                Count = histogram.Count,
                Min = histogram.Min,
                Max = histogram.Max,
                Mean = histogram.Mean,
                Percentiles = histogram.GetPercentiles(new[] { 0.5, 0.95, 0.99 })  // 50th, 95th, 99th percentiles
            };
        }

        return null;
    }

    public List<MetricPoint> GetTimeSeries(string operationName, DateTime? startTime = null, DateTime? endTime = null)
    {
        if (_timeSeries.TryGetValue(operationName, out var timeSeries))
        {
            // A missing bound leaves that side open, and both bounds are inclusive.
            var start = startTime ?? DateTime.MinValue;
            var end = endTime ?? DateTime.MaxValue;

            lock (timeSeries)
            {
                // ToList runs inside the lock, so the caller gets a snapshot that later Adds or
                // trims do not touch.
                return timeSeries.Where(p => p.Timestamp >= start && p.Timestamp <= end).ToList();
            }
        }

        return new List<MetricPoint>();
    }

    public void Reset()
    {
        // The four dictionaries are cleared one after another, so a concurrent record can land
        // between the clears.
        _operationMetrics.Clear();
        _counters.Clear();
        _histograms.Clear();
        _timeSeries.Clear();
    }

    public void ResetOperation(string operationName)
    {
        // Counters, including the error counters for this operation, are kept.
        _operationMetrics.TryRemove(operationName, out _);
        _histograms.TryRemove($"{operationName}.duration", out _);
        _histograms.TryRemove($"{operationName}.size", out _);
        _timeSeries.TryRemove(operationName, out _);
    }

    public string ExportToJson()
    {
        var report = new MetricsExport
        {
            Timestamp = DateTime.UtcNow,
            Counters = new Dictionary<string, long>(_counters),
            Operations = GetAllOperationMetrics(),
            Histograms = new Dictionary<string, HistogramData>()
        };

        foreach (var kvp in _histograms)
        {
            // Unlike GetHistogramData, this does not set Percentiles.
            report.Histograms[kvp.Key] = new HistogramData
            {
                Name = kvp.Key,
                Buckets = kvp.Value.GetBuckets(),
                Count = kvp.Value.Count,
                Min = kvp.Value.Min,
                Max = kvp.Value.Max,
                Mean = kvp.Value.Mean
            };
        }

        return JsonSerializer.Serialize(report, new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        });
    }

    // Convenience methods for wrapping operations
    public SerializationMetricsWrapper RecordSerialization(string typeName)
    {
        // Each call starts its own timing. The caller disposes the wrapper, typically with using,
        // to record the result.
        return new SerializationMetricsWrapper(this, typeName);
    }

    public DeserializationMetricsWrapper RecordDeserialization(string typeName)
    {
        return new DeserializationMetricsWrapper(this, typeName);
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
        }
    }
}

public class SerializationMetricsWrapper : IDisposable
{
    private readonly FenritorMetrics _metrics;
    private readonly string _typeName;
    private readonly System.Diagnostics.Stopwatch _stopwatch;
    private long _sizeBytes;
    private bool _success = true;

    public SerializationMetricsWrapper(FenritorMetrics metrics, string typeName)
    {
        _metrics = metrics;
        _typeName = typeName;
        // Timing begins at construction, so anything done before Dispose counts toward the
        // duration.
        _stopwatch = System.Diagnostics.Stopwatch.StartNew();
    }

    public void SetSize(long sizeBytes) => _sizeBytes = sizeBytes;
    public void MarkFailed() => _success = false;

    public void Dispose()
    {
        _stopwatch.Stop();
        // The duration keeps its fraction of a millisecond. Size stays 0, with no size histogram,
        // unless SetSize was called.
        _metrics.RecordSerialization(_typeName, _sizeBytes, _stopwatch.Elapsed.TotalMilliseconds, _success);
    }
}

public class DeserializationMetricsWrapper : IDisposable
{
    private readonly FenritorMetrics _metrics;
    private readonly string _typeName;
    private readonly System.Diagnostics.Stopwatch _stopwatch;
    private long _sizeBytes;
    private bool _success = true;

    public DeserializationMetricsWrapper(FenritorMetrics metrics, string typeName)
    {
        _metrics = metrics;
        _typeName = typeName;
        _stopwatch = System.Diagnostics.Stopwatch.StartNew();
    }

    public void SetSize(long sizeBytes) => _sizeBytes = sizeBytes;
    public void MarkFailed() => _success = false;

    public void Dispose()
    {
        _stopwatch.Stop();
        // Unlike the serialization wrapper, this reports through RecordDeserialization, so
        // failures raise the "deserialization.errors" counters.
        _metrics.RecordDeserialization(_typeName, _sizeBytes, _stopwatch.Elapsed.TotalMilliseconds, _success);
    }
}
