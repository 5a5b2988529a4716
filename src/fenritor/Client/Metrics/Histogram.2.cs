using System;
using System.Collections.Generic;
using System.Linq;

namespace fenritor.Client.Metrics;

/// <summary>
/// Represents a histogram for metric distribution.
/// </summary>
public class Histogram
{
    /// <summary>
    /// Number of buckets in this histogram.
    /// </summary>
    public int BucketCount { get; }

    /// <summary>
    /// Guarded by locking on this array itself, so every write to the count, sum, min, max and
    /// boundaries happens under that lock.
    /// </summary>
    private readonly long[] _buckets;
    private readonly double[] _bucketBoundaries;
    private long _count;
    private double _sum;
    /// <summary>
    /// Starts at the extremes so the first recorded value replaces both; Min and Max report 0 until
    /// something is recorded.
    /// </summary>
    private double _min = double.MaxValue;
    private double _max = double.MinValue;

    public Histogram(int bucketCount = 10)
    {
        BucketCount = bucketCount;
        _buckets = new long[bucketCount];
        // Holds one more entry than there are buckets, because bucket i spans boundaries i to i+1.
        _bucketBoundaries = new double[bucketCount + 1];
    }

    /// <summary>
    /// Records a value in the histogram.
    /// </summary>
    public void Record(double value)
    {
        // NaN and infinities are dropped without counting, since they would break the sum, min,
        // max and range.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return;
        }

        lock (_buckets)
        {
            _count++;
            _sum += value;
            _min = Math.Min(_min, value);
            _max = Math.Max(_max, value);

            // Update bucket boundaries on first value or whenever the range is non-zero
            if (_count == 1)
            {
                // On the first value max equals min, so the width is 0 and every boundary equals
                // that value.
                var bucketWidth = (_max - _min) / BucketCount;
                for (int i = 0; i <= BucketCount; i++)
                {
                    _bucketBoundaries[i] = _min + (i * bucketWidth);
                }
            }
            else
            {
                // Re-bucket over the current range
                var currentRange = _max - _min;
                // Boundaries are recomputed over the whole range, and each earlier count moves to
                // the new bucket that holds the middle of its old range. With 10 buckets and range
                // 0 to 50 each bucket is 5 wide, so 12 lands in bucket 2.
                if (currentRange > 0)
                {
                    var newBucketWidth = currentRange / BucketCount;
                    var oldBoundaries = (double[])_bucketBoundaries.Clone();
                    var oldCounts = (long[])_buckets.Clone();
                    for (int i = 0; i <= BucketCount; i++)
                    {
                        _bucketBoundaries[i] = _min + (i * newBucketWidth);
                    }
                    Array.Clear(_buckets);
                    for (int i = 0; i < BucketCount; i++)
                    {
                        _buckets[GetBucketIndex((oldBoundaries[i] + oldBoundaries[i + 1]) / 2)] += oldCounts[i];
                    }
                }
            }

            // Find bucket index
            var bucketIndex = GetBucketIndex(value);
            // Always true when the bucket count is positive; with a bucket count of 0 nothing is
            // placed.
            if (bucketIndex >= 0 && bucketIndex < _buckets.Length)
            {
                _buckets[bucketIndex]++;
            }
        }
    }

    private int GetBucketIndex(double value)
    {
        // While every boundary is the one value seen so far, that value is in the first bucket.
        if (value <= _bucketBoundaries[0])
        {
            return 0;
        }
        for (int i = 1; i < _bucketBoundaries.Length; i++)
        {
            if (value < _bucketBoundaries[i])
            {
                return i - 1;
            }
        }
        // A value at or above the top boundary, such as the current maximum, falls into the last
        // bucket.
        return _buckets.Length - 1;
    }

    /// <summary>
    /// Gets the count of values recorded.
    /// </summary>
    public long Count => _count;

    /// <summary>
    /// Gets the minimum value recorded.
    /// </summary>
    public double Min { get { lock (_buckets) return _count > 0 ? _min : 0; } }

    /// <summary>
    /// Gets the maximum value recorded.
    /// </summary>
    public double Max { get { lock (_buckets) return _count > 0 ? _max : 0; } }

    /// <summary>
    /// Gets the mean (average) value.
    /// </summary>
    public double Mean { get { lock (_buckets) return _count > 0 ? _sum / _count : 0; } }

    /// <summary>
    /// Gets the bucket counts.
    /// </summary>
    public long[] GetBuckets()
    {
        // Returns a copy so callers cannot change the live counts; it is taken under the lock.
        var result = new long[_buckets.Length];
        lock (_buckets)
        {
            Array.Copy(_buckets, result, _buckets.Length);
        }
        return result;
    }

    /// <summary>
    /// Gets percentile value.
    /// </summary>
    public Dictionary<double, double> GetPercentiles(double[] percentiles)
    {
        var result = new Dictionary<double, double>();

        if (_count == 0)
        {
            foreach (var p in percentiles)
            {
                result[p] = 0;
            }
            return result;
        }

        lock (_buckets)
        {
            foreach (var p in percentiles)
            {
                // Finds the bucket that holds p's rank in the counts and interpolates linearly
                // within it, so p is expected in the range 0 to 1. With buckets [2, 1] over 0 to
                // 10, p 0.5 gives 3.75.
                var rank = p * _count;
                long below = 0;
                result[p] = _max;
                for (int i = 0; i < _buckets.Length; i++)
                {
                    if (_buckets[i] > 0 && below + _buckets[i] >= rank)
                    {
                        result[p] = _bucketBoundaries[i] + (rank - below) / _buckets[i] * (_bucketBoundaries[i + 1] - _bucketBoundaries[i]);
                        break;
                    }
                    below += _buckets[i];
                }
            }
        }

        return result;
    }
}

/// <summary>
/// Represents histogram data.
/// </summary>
public class HistogramData
{
    /// <summary>
    /// Name of the histogram.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Count of values.
    /// </summary>
    public long Count { get; set; }

    /// <summary>
    /// Minimum value.
    /// </summary>
    public double Min { get; set; }

    /// <summary>
    /// Maximum value.
    /// </summary>
    public double Max { get; set; }

    /// <summary>
    /// Mean value.
    /// </summary>
    public double Mean { get; set; }

    /// <summary>
    /// Histogram buckets.
    /// </summary>
    public long[] Buckets { get; set; } = Array.Empty<long>();

    /// <summary>
    /// Percentile values.
    /// </summary>
    public Dictionary<double, double> Percentiles { get; set; }
}
