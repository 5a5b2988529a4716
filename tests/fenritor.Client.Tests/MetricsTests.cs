/*
 * Tests FenritorMetrics and Histogram directly, with no server. API operations are recorded under
 * keys of the form "api.{collection}.{operation}". Each key gets operation totals, a duration
 * histogram, time-series points and, on failure, an "api.errors…" counter. Counters, JSON export
 * and both kinds of reset are checked on the same instance in turn. The second test feeds a
 * two-bucket histogram non-finite values and checks they are skipped.
 */
using System.Text.Json.Nodes;
using fenritor.Client.Metrics;
using Xunit;

namespace fenritor.Tests;

public class MetricsTests
{
    [Fact]
    public void Metrics_RecordOperationsCountersAndHistogramsAndExportThem()
    {
        var metrics = new FenritorMetrics();
        var before = DateTime.UtcNow;
        // Records one 10 ms success and one 50 ms failure on the same key.
        metrics.RecordApiOperation("create", "Books", 10);
        metrics.RecordApiOperation("create", "Books", 50, success: false);
        metrics.RecordSerialization("Book", 200, 2);
        metrics.IncrementCounter("requests", 3);
        metrics.IncrementCounter("requests");

        var create = metrics.GetOperationMetrics("api.Books.create")!;
        // Two operations average (10 + 50) / 2 = 30 ms, with one success each way giving a rate of
        // 0.5.
        Assert.Equal((2L, 1L, 1L, 30.0, 0.5), (create.TotalOperations, create.SuccessCount, create.FailureCount, create.AverageDurationMs, create.SuccessRate));
        // 3 plus a default increment of 1 gives 4.
        Assert.Equal(4, metrics.GetCounterValue("requests"));
        // The failed operation also bumps a per-collection error counter.
        Assert.Equal(1, metrics.GetCounterValue("api.errors.Books.create"));

        var durations = metrics.GetHistogramData("api.Books.create.duration")!;
        Assert.Equal((2L, 10.0, 50.0, 30.0), (durations.Count, durations.Min, durations.Max, durations.Mean));
        Assert.Equal(14.0, durations.Percentiles![0.5]);
        // API operations record no size histogram. A serialization size goes to
        // "serialization.{type}.size".
        Assert.Null(metrics.GetHistogramData("api.Books.create.size"));
        Assert.Equal(200.0, metrics.GetHistogramData("serialization.Book.size")!.Max);

        var series = metrics.GetTimeSeries("api.Books.create", before);
        Assert.Equal([true, false], series.Select(p => p.Success));
        // A start time in the future leaves no points.
        Assert.Empty(metrics.GetTimeSeries("api.Books.create", DateTime.UtcNow.AddMinutes(1)));

        var export = JsonNode.Parse(metrics.ExportToJson())!;
        Assert.Equal(4, (long)export["Counters"]!["requests"]!);
        Assert.Equal(2, (long)export["Operations"]!["api.Books.create"]!["TotalOperations"]!);
        Assert.Equal(2, (long)export["Histograms"]!["api.Books.create.duration"]!["Count"]!);

        metrics.ResetOperation("api.Books.create");
        Assert.Null(metrics.GetOperationMetrics("api.Books.create"));
        metrics.Reset();
        // Reset clears counters, so a name no longer present reads 0.
        Assert.Equal(0, metrics.GetCounterValue("requests"));
    }

    [Fact]
    public void Histogram_SkipsNonFiniteValuesAndKeepsBucketsAndPercentilesToTheWidenedRange()
    {
        var histogram = new Histogram(bucketCount: 2);
        foreach (var value in new[] { 0.0, double.NaN, 4, double.PositiveInfinity, 10 })
            histogram.Record(value);

        // NaN and +∞ are skipped, so only 0, 4 and 10 count: the mean is 14 / 3 and the range is 0
        // to 10.
        Assert.Equal((3L, 0.0, 10.0, 14 / 3.0), (histogram.Count, histogram.Min, histogram.Max, histogram.Mean));
        // With two buckets over 0 to 10, the values 0 and 4 land in the first bucket and 10 in the
        // last.
        Assert.Equal([2L, 1L], histogram.GetBuckets());
        Assert.Equal(3.75, histogram.GetPercentiles([0.5])[0.5]);
        // An empty histogram reports 0 for any percentile.
        Assert.Equal(0.0, new Histogram().GetPercentiles([0.5])[0.5]);
    }
}
