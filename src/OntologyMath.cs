/*
 * Computes order-independent decimal statistics (weighted average, interpolated percentile,
 * median, median absolute deviation and percent change) along with coverage and confidence factors
 * clamped to the range 0 to 1. Null collections throw, while empty ones return zero.
 */
using System;
using System.Collections.Generic;

internal struct WeightedDecimal
{
    public readonly decimal Value;
    public readonly decimal Weight;

    public WeightedDecimal(decimal value, decimal weight)
    {
        Value = value;
        Weight = weight;
    }
}

/// <summary>
/// Deterministic comparison math for ontology snapshots.
/// </summary>
internal static class OntologyMath
{
    /// <summary>
    /// Rows are sorted before summing, so decimal rounding in the running sums does not depend on
    /// input order. For example, (10, weight 1) and (20, weight 3) give 70 / 4 = 17.5, and all-zero
    /// weights return 0.
    /// </summary>
    public static decimal WeightedAverage(IEnumerable<WeightedDecimal> values)
    {
        if (values == null) throw new ArgumentNullException("values");
        List<WeightedDecimal> rows = new List<WeightedDecimal>();
        foreach (WeightedDecimal item in values)
        {
            if (item.Weight < 0m)
            {
                throw new ArgumentOutOfRangeException("values", "Weights cannot be negative.");
            }
            rows.Add(item);
        }
        rows.Sort(delegate(WeightedDecimal left, WeightedDecimal right)
        {
            int comparison = left.Value.CompareTo(right.Value);
            return comparison != 0 ? comparison : left.Weight.CompareTo(right.Weight);
        });

        decimal weighted = 0m;
        decimal totalWeight = 0m;
        foreach (WeightedDecimal row in rows)
        {
            weighted += row.Value * row.Weight;
            totalWeight += row.Weight;
        }
        return totalWeight == 0m ? 0m : weighted / totalWeight;
    }

    /// <summary>
    /// Interpolates linearly between neighbours: five values at percentile 0.3 give position 1.2,
    /// so the result is value[1] plus 0.2 of the gap to value[2]. The percentile is clamped to
    /// 0..1, and unsorted input throws.
    /// </summary>
    public static decimal Percentile(IList<decimal> sortedValues, decimal percentile)
    {
        if (sortedValues == null) throw new ArgumentNullException("sortedValues");
        if (sortedValues.Count == 0) return 0m;
        if (sortedValues.Count == 1) return sortedValues[0];
        for (int i = 1; i < sortedValues.Count; i++)
        {
            if (sortedValues[i] < sortedValues[i - 1])
            {
                throw new ArgumentException("Values must be sorted in ascending order.", "sortedValues");
            }
        }

        decimal bounded = Math.Max(0m, Math.Min(1m, percentile));
        decimal position = (sortedValues.Count - 1) * bounded;
        int lower = decimal.ToInt32(decimal.Floor(position));
        int upper = decimal.ToInt32(decimal.Ceiling(position));
        if (lower == upper) return sortedValues[lower];
        decimal fraction = position - lower;
        return sortedValues[lower] + ((sortedValues[upper] - sortedValues[lower]) * fraction);
    }

    public static decimal Median(IList<decimal> values)
    {
        if (values == null) throw new ArgumentNullException("values");
        if (values.Count == 0) return 0m;
        List<decimal> sorted = new List<decimal>(values);
        sorted.Sort();
        // Even counts average the two middle values, so [1, 3, 5, 7] gives 4.
        int middle = sorted.Count / 2;
        if ((sorted.Count % 2) != 0) return sorted[middle];
        return (sorted[middle - 1] + sorted[middle]) / 2m;
    }

    /// <summary>
    /// For example, [1, 2, 9] has median 2 and deviations [1, 0, 7], so the result is 1.
    /// </summary>
    public static decimal MedianAbsoluteDeviation(IList<decimal> values)
    {
        if (values == null) throw new ArgumentNullException("values");
        if (values.Count == 0) return 0m;
        decimal center = Median(values);
        List<decimal> deviations = new List<decimal>(values.Count);
        foreach (decimal value in values)
        {
            deviations.Add(Math.Abs(value - center));
        }
        return Median(deviations);
    }

    /// <summary>
    /// Returns a fraction, not a percentage: 100 to 110 gives 0.1, and a zero previous value gives
    /// 0.
    /// </summary>
    public static decimal PercentChange(decimal previous, decimal current)
    {
        return previous == 0m ? 0m : (current - previous) / previous;
    }

    /// <summary>
    /// Capped at 1, so observing more than expected still counts as full coverage.
    /// </summary>
    public static double Coverage(int observed, int expected)
    {
        if (observed <= 0 || expected <= 0) return 0.0;
        return Math.Min(1.0, observed / (double)expected);
    }

    /// <summary>
    /// Sample size only decides whether the result is zero. The other factors are each clamped and
    /// then multiplied, so 0.8, 0.9 and 1.5 give 0.72.
    /// </summary>
    public static double Confidence(
        int sampleSize,
        double coverage,
        double mappingConfidence,
        double reconciliationFactor)
    {
        if (sampleSize <= 0) return 0.0;
        double product = BoundedFactor(coverage) *
                         BoundedFactor(mappingConfidence) *
                         BoundedFactor(reconciliationFactor);
        return BoundedFactor(product);
    }

    private static double BoundedFactor(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0) return 0.0;
        return value > 1.0 ? 1.0 : value;
    }
}
