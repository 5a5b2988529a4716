using System;
using System.Collections.Generic;
using System.Linq;

namespace fenritor.Client.Metrics;

/// <summary>
/// Implements a histogram for tracking value distribution.
/// </summary>
public class Histogram
{
    /// <summary>
    /// Bucket counts for each of BucketCount equal-width ranges; this array is also the lock object
    /// for every update in Record.
    /// </summary>
    private readonly long[] _buckets;
    /// <summary>
    /// Holds BucketCount + 1 edges, so bucket i spans boundaries i to i + 1.
    /// </summary>
    private readonly double[] _bucketBoundaries;
    private long _count;
    private double _sum;
    /// <summary>
    /// Starting at the extremes lets the first Math.Min and Math.Max take the first value; Min and
    /// Max report 0 until a value is recorded.
    /// </summary>
    private double _min = double.MaxValue;
    private double _max = double.MinValue;

    /// <summary>
    /// Creates a new histogram with the specified number of buckets.
    /// </summary>
    /// <param name="bucketCount">The number of buckets.</param>
    public Histogram(int bucketCount = 10)
    {
        // A bucketCount of zero or less is not checked: zero gives empty arrays and a negative
        // value throws when the arrays are allocated.
        BucketCount = bucketCount;
        _buckets = new long[bucketCount];
        _bucketBoundaries = new double[bucketCount + 1];
    }

    /// <summary>
    /// Gets the number of buckets in the histogram.
    /// </summary>
    public int BucketCount { get; }

    /// <summary>
    /// Gets the total count of recorded values.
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
    /// Gets the mean (average) of all recorded values.
    /// </summary>
    public double Mean { get { lock (_buckets) return _count > 0 ? _sum / _count : 0; } }

    /// <summary>
    /// Records a value in the histogram.
    /// </summary>
    /// <param name="value">The value to record.</param>
    public void Record(double value)
    {
        // NaN or infinity would poison the sum, min, max and bucket widths, so such values are
        // dropped without being counted.
        if (double.IsNaN(value) || double.IsInfinity(value))
            return;

        // Count, sum, min, max and buckets change together under one lock, which the reading
        // properties, GetBuckets and GetPercentiles take too.
        lock (_buckets)
        {
            _count++;
            _sum += value;
            _min = Math.Min(_min, value);
            _max = Math.Max(_max, value);

            // Initialize bucket boundaries on first record
            if (_count == 1)
            {
                // First value sets up the bucket boundaries
                var bucketWidth = (_max - _min) / BucketCount;
                // With one value, min equals max, so the width is 0 and every edge equals that
                // value.
                for (int i = 0; i <= BucketCount; i++)
                {
                    _bucketBoundaries[i] = _min + (i * bucketWidth);
                }
            }
            else if ((_max - _min) > 0)
            {
                // Recalculate bucket boundaries if range expanded
                var bucketWidth = (_max - _min) / BucketCount;
                var oldBoundaries = (double[])_bucketBoundaries.Clone();
                var oldCounts = (long[])_buckets.Clone();
                for (int i = 0; i <= BucketCount; i++)
                {
                    _bucketBoundaries[i] = _min + (i * bucketWidth);
                }
                // Each earlier count moves to the new bucket that holds the middle of its old
                // range, so the counts follow the ranges they stand for.
                Array.Clear(_buckets);
                for (int i = 0; i < BucketCount; i++)
                {
                    _buckets[GetBucketIndex((oldBoundaries[i] + oldBoundaries[i + 1]) / 2)] += oldCounts[i];
                }
            }

            // Find the appropriate bucket
            var bucketIndex = GetBucketIndex(value);
            if (bucketIndex >= 0 && bucketIndex < _buckets.Length)
            {
                _buckets[bucketIndex]++;
            }
        }
    }

    /// <summary>
    /// Gets the bucket index for a given value.
    /// </summary>
    private int GetBucketIndex(double value)
    {
        // Returns the first bucket whose upper edge is above the value; with min 0, max 10 and 10
        // buckets, 3.5 goes to bucket 3. While every edge is the one value seen so far, that value
        // is in the first bucket.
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
        // A value equal to the top edge, which is the current max, matches no strict upper edge
        // and lands in the last bucket.
        return _buckets.Length - 1;
    }

    /// <summary>
    /// Gets the bucket counts.
    /// </summary>
    public long[] GetBuckets()
    {
        // Returns a copy so callers cannot change the internal counts.
        var copy = new long[_buckets.Length];
        lock (_buckets)
        {
            Array.Copy(_buckets, copy, _buckets.Length);
        }
        return copy;
    }

    /// <summary>
    /// Gets the values at the specified percentiles.
    /// </summary>
    /// <param name="percentiles">The percentiles to calculate (0.0 to 1.0).</param>
    public Dictionary<double, double> GetPercentiles(double[] percentiles)
    {
        var result = new Dictionary<double, double>();
        if (_count == 0)
        {
            foreach (var percentile in percentiles)
            {
                result[percentile] = 0;
            }
            return result;
        }

        lock (_buckets)
        {
            foreach (var percentile in percentiles)
            {
                // Finds the bucket that holds the percentile's rank in the counts and interpolates
                // linearly within it; with buckets [2, 1] over 0 to 10, 0.5 gives 3.75.
                var rank = percentile * _count;
                long below = 0;
                result[percentile] = _max;
                for (int i = 0; i < _buckets.Length; i++)
                {
                    if (_buckets[i] > 0 && below + _buckets[i] >= rank)
                    {
                        result[percentile] = _bucketBoundaries[i] + (rank - below) / _buckets[i] * (_bucketBoundaries[i + 1] - _bucketBoundaries[i]);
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
/// Represents exportable histogram data.
/// </summary>
public class HistogramData
{
    /// <summary>
    /// Gets or sets the name of the histogram.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the total count.
    /// </summary>
    public long Count { get; set; }

    /// <summary>
    /// Gets or sets the minimum value.
    /// </summary>
    public double Min { get; set; }

    /// <summary>
    /// Gets or sets the maximum value.
    /// </summary>
    public double Max { get; set; }

    /// <summary>
    /// Gets or sets the mean value.
    /// </summary>
    public double Mean { get; set; }

    /// <summary>
    /// Gets or sets the bucket counts.
    /// </summary>
    public long[] Buckets { get; set; } = Array.Empty<long>();

    /// <summary>
    /// Gets or sets the percentile values.
    /// </summary>
    public Dictionary<double, double> Percentiles { get; set; }
}
