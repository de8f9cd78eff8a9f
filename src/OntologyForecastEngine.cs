/*
 * Produces deterministic forecasts and baseline summaries for one company, metric and entity scope
 * from time-stamped observations. Calculate validates the request, filters and orders the
 * observations, builds the baselines, then picks one method either from the request purpose or
 * from the shape of the data (seasonal, trending, otherwise a moving average). Backtest then
 * replays that same method over growing prefixes of the history. The forecast is suppressed when
 * there are fewer than three backtest errors or when the mean absolute error exceeds half of the
 * median magnitude. Record ids come from hashing the identifying fields, so identical inputs give
 * identical ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TelroNex.Connector;

/// <summary>
/// Deterministic forecast and baseline algorithms.
/// </summary>
internal sealed class OntologyForecastEngine
{
    /// <summary>
    /// Stamped as CalculationVersion on every forecast and baseline record this class creates.
    /// </summary>
    internal const string Version = "ontology-forecast-v1";

    public OntologyForecastResult Calculate(OntologyForecastRequest request)
    {
        Validate(request);
        // The result is chronological, with ties broken by EvidenceId, so index order in every
        // later step means time order.
        var observations = Normalize(request);
        // Baselines reuse the already normalized list, so BuildBaselines does not filter the
        // request observations a second time.
        var result = new OntologyForecastResult
        {
            Baselines = BuildBaselines(request, observations),
            Forecast = NewForecast(request)
        };
        // A MinimumSampleSize of zero or less never triggers this branch.
        if (observations.Count < request.MinimumSampleSize)
        {
            result.Method = "insufficient_history";
            result.MissingInputs.Add("At least " +
                request.MinimumSampleSize.ToString(CultureInfo.InvariantCulture) +
                " authoritative observations are required.");
            CompleteUnavailable(result, observations, "History is too sparse for a supported forecast.");
            return result;
        }

        // Purpose is matched after trimming and lower-casing, and null counts as empty; any
        // unmatched purpose falls through to the data-shape checks below.
        var purpose = (request.Purpose ?? string.Empty).Trim().ToLowerInvariant();
        decimal forecast;
        decimal spread;
        if (purpose == "repeat_purchase")
        {
            result.Method = "median_interval";
            var intervals = Intervals(observations);
            // There is one interval fewer than observations, so with MinimumSampleSize 5 and five
            // observations the four intervals meet Max(2, 4).
            if (intervals.Count < Math.Max(2, request.MinimumSampleSize - 1))
            {
                CompleteUnavailable(result, observations, "Repeat-purchase intervals are insufficient.");
                return result;
            }
            forecast = Median(intervals);
            spread = Percentile(intervals, 0.80m) - Percentile(intervals, 0.20m);
            // The target date is replaced with the last purchase date plus the median gap, so a
            // median of 14.5 days lands 14.5 days after the latest observation rather than at
            // AsOfUtc plus the horizon.
            result.Forecast.ForecastForUtc = observations[observations.Count - 1].ObservedUtc.AddDays((double)forecast);
            result.Forecast.Attributes["expectedIntervalDays"] = forecast;
        }
        else if (purpose == "supplier_lead_time")
        {
            result.Method = "lead_time_percentile";
            var values = observations.Select(item => item.Value).OrderBy(item => item).ToList();
            // The 80th percentile is used as the forecast, and the spread is the distance from the
            // median to the 90th percentile.
            forecast = Percentile(values, 0.80m);
            spread = Percentile(values, 0.90m) - Percentile(values, 0.50m);
            result.Assumptions.Add("The observation values are verified lead-time days for comparable supplier-item flows.");
        }
        else if (purpose == "payment_delay")
        {
            result.Method = "payment_delay_distribution";
            var values = observations.Select(item => item.Value).OrderBy(item => item).ToList();
            forecast = Percentile(values, 0.50m);
            spread = Percentile(values, 0.80m) - Percentile(values, 0.20m);
            result.Assumptions.Add("The observation values are linked actual payment delays in days.");
        }
        else if (HasSeasonalEvidence(observations))
        {
            result.Method = "seasonal_comparison";
            var season = observations.Where(item =>
                item.ObservedUtc.Month == request.AsOfUtc.AddDays(request.HorizonDays).Month).ToList();
            forecast = Median(season.Select(item => item.Value).ToList());
            spread = RobustSpread(season.Select(item => item.Value).ToList());
            result.Assumptions.Add("At least two prior comparable seasons were observed.");
        }
        else if (HasMaterialTrend(observations))
        {
            result.Method = "exponential_smoothing";
            forecast = ExponentialSmooth(observations.Select(item => item.Value).ToList(), 0.35m);
            spread = RobustSpread(observations.Select(item => item.Value).ToList());
        }
        else
        {
            result.Method = "robust_moving_average";
            // Only the latest six observations are used, and TrimmedMean drops the extremes when
            // there are at least five of them.
            var values = observations.Skip(Math.Max(0, observations.Count - 6))
                .Select(item => item.Value).ToList();
            forecast = TrimmedMean(values);
            spread = RobustSpread(values);
        }

        // Backtest branches on the Method strings set above, so a method name that differs from
        // the one Backtest checks silently falls back to the trimmed-mean replay.
        Backtest(request, observations, result);
        // The median of absolute values is floored at 1 so that small-valued series are not judged
        // by a near-zero denominator; a median of 0.2 becomes 1.
        var magnitude = Math.Max(1m, Median(observations.Select(item => Math.Abs(item.Value)).ToList()));
        // For example, an MAE of 6 against a magnitude of 10 gives 0.6, which is above 0.5, so the
        // forecast is suppressed.
        if (result.BacktestSampleSize < 3 || !result.Mae.HasValue ||
            result.Mae.Value / magnitude > 0.50m)
        {
            result.MissingInputs.Add("Backtest error is too high or too sparse for a reliable forecast.");
            CompleteUnavailable(result, observations, "Forecast was suppressed by deterministic backtesting.");
            return result;
        }

        result.Forecast.Value = forecast;
        // Bounds are symmetric around the forecast, and the absolute value keeps the lower bound
        // from rising above the upper one.
        result.Forecast.LowerBound = forecast - Math.Abs(spread);
        result.Forecast.UpperBound = forecast + Math.Abs(spread);
        result.Forecast.Status = "calculated";
        // Because of the check above, MAE/magnitude is at most 0.5 here, so confidence lands
        // between 0.5 and 1; an MAE of 2 against a magnitude of 10 gives 0.8.
        result.Forecast.Confidence = Math.Max(0.05, Math.Min(1, 1 - (double)(result.Mae.Value / magnitude)));
        result.Forecast.Attributes["method"] = result.Method;
        result.Forecast.Attributes["horizonDays"] = request.HorizonDays;
        result.Forecast.Attributes["sampleSize"] = observations.Count;
        result.Forecast.Attributes["backtestSampleSize"] = result.BacktestSampleSize;
        result.Forecast.Attributes["mae"] = result.Mae;
        result.Forecast.Attributes["bias"] = result.Bias;
        // ToList copies the lists, so later additions to the result lists do not show up in these
        // attributes.
        result.Forecast.Attributes["assumptions"] = result.Assumptions.ToList();
        result.Forecast.Attributes["missingInputs"] = result.MissingInputs.ToList();
        result.Forecast.Attributes["evidenceIds"] = EvidenceIds(observations);
        return result;
    }

    /// <summary>
    /// When source is null the request observations are normalized here. Otherwise the given list
    /// is only re-sorted by time, with no filtering.
    /// </summary>
    public IList<OntologyBaselineRecord> BuildBaselines(
        OntologyForecastRequest request, IList<OntologyTimeObservation> source)
    {
        var observations = source == null ? Normalize(request)
            : source.OrderBy(item => item.ObservedUtc).ToList();
        var output = new List<OntologyBaselineRecord>();
        // There are four windows, each measured from AsOfUtc: lifetime, the last 12 months, the
        // last 90 days, and the same calendar month in earlier years. Each window sets only a
        // lower date bound.
        AddBaseline(output, request, "lifetime", observations);
        AddBaseline(output, request, "trailing_12_month",
            observations.Where(item => item.ObservedUtc >= request.AsOfUtc.AddMonths(-12)).ToList());
        AddBaseline(output, request, "recent_90_day",
            observations.Where(item => item.ObservedUtc >= request.AsOfUtc.AddDays(-90)).ToList());
        var month = request.AsOfUtc.Month;
        AddBaseline(output, request, "comparable_season", observations.Where(item =>
            item.ObservedUtc.Month == month && item.ObservedUtc.Year < request.AsOfUtc.Year).ToList());
        // BaselineId is a hash, so this ordinal sort does not follow the baseline kind but is the
        // same for the same inputs.
        output.Sort((left, right) => StringComparer.Ordinal.Compare(left.BaselineId, right.BaselineId));
        return output;
    }

    private static void AddBaseline(
        IList<OntologyBaselineRecord> output, OntologyForecastRequest request, string kind,
        IList<OntologyTimeObservation> values)
    {
        // An empty window reports AsOfUtc as both its start and its end.
        var start = values.Count == 0 ? request.AsOfUtc : values.Min(item => item.ObservedUtc);
        var end = values.Count == 0 ? request.AsOfUtc : values.Max(item => item.ObservedUtc);
        // BaselineId leaves out AsOfUtc, so each company, metric, scope and kind keeps one id
        // across runs. Confidence rises linearly to 1 at twelve values (six values give 0.5).
        // Status is partial below MinimumSampleSize.
        output.Add(new OntologyBaselineRecord
        {
            BaselineId = StableId("baseline", request.CompanyId, request.MetricCode,
                request.EntityScope, kind),
            CompanyId = request.CompanyId,
            MetricCode = request.MetricCode,
            EntityScope = request.EntityScope,
            PeriodStartUtc = start,
            PeriodEndUtc = end,
            Value = values.Count == 0 ? (decimal?)null : Median(values.Select(item => item.Value).ToList()),
            CalculationVersion = Version,
            Confidence = values.Count == 0 ? 0 : Math.Min(1, values.Count / 12.0),
            Attributes = new SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                { "baselineKind", kind },
                { "sampleSize", values.Count },
                { "evidenceIds", EvidenceIds(values) },
                { "status", values.Count == 0 ? "unavailable"
                    : values.Count < request.MinimumSampleSize ? "partial" : "calculated" }
            }
        });
    }

    /// <summary>
    /// Walk-forward check: each observation from index Max(3, n/2) onward is predicted from only
    /// the observations before it. With ten observations, indexes 5 to 9 give up to five errors.
    /// </summary>
    private static void Backtest(
        OntologyForecastRequest request, IList<OntologyTimeObservation> observations,
        OntologyForecastResult result)
    {
        var errors = new List<decimal>();
        int minimumHistory = Math.Max(3, observations.Count / 2);
        for (int index = minimumHistory; index < observations.Count; index++)
        {
            var history = observations.Take(index).ToList();
            decimal predicted;
            decimal actual;
            if (result.Method == "median_interval")
            {
                var intervals = Intervals(history);
                if (intervals.Count == 0) continue;
                predicted = Median(intervals);
                // For the interval method, the actual value is the gap in days between this
                // observation and the previous one.
                actual = (decimal)(observations[index].ObservedUtc -
                    observations[index - 1].ObservedUtc).TotalDays;
            }
            else
            {
                var values = history.Select(item => item.Value).ToList();
                if (result.Method == "exponential_smoothing") predicted = ExponentialSmooth(values, 0.35m);
                else if (result.Method == "lead_time_percentile") predicted = Percentile(values, 0.80m);
                else if (result.Method == "payment_delay_distribution") predicted = Percentile(values, 0.50m);
                else if (result.Method == "seasonal_comparison")
                {
                    // During replay the seasonal method matches the month of the observation being
                    // predicted, and it skips points that have no earlier observation in that
                    // month.
                    var matching = history.Where(item =>
                        item.ObservedUtc.Month == observations[index].ObservedUtc.Month)
                        .Select(item => item.Value).ToList();
                    if (matching.Count == 0) continue;
                    predicted = Median(matching);
                }
                else predicted = TrimmedMean(values.Skip(Math.Max(0, values.Count - 6)).ToList());
                actual = observations[index].Value;
            }
            // A positive error means the method over-predicted; Bias averages these signed errors,
            // and Mae averages their absolute values.
            errors.Add(predicted - actual);
        }
        result.BacktestSampleSize = errors.Count;
        // When no errors were collected, Mae is null, which Calculate treats as grounds for
        // suppression.
        result.Mae = errors.Count == 0 ? (decimal?)null : errors.Average(item => Math.Abs(item));
        result.Bias = errors.Count == 0 ? (decimal?)null : errors.Average();
    }

    private static List<OntologyTimeObservation> Normalize(OntologyForecastRequest request)
    {
        // An observation with a null EntityScope takes the request scope and passes the filter.
        // Observations dated after AsOfUtc are dropped, so the history never looks ahead.
        return (request.Observations ?? new List<OntologyTimeObservation>())
            .Where(item => item != null && item.Authoritative &&
                item.ObservedUtc <= request.AsOfUtc &&
                string.Equals(item.EntityScope ?? request.EntityScope,
                    request.EntityScope, StringComparison.Ordinal))
            .OrderBy(item => item.ObservedUtc)
            .ThenBy(item => item.EvidenceId ?? string.Empty, StringComparer.Ordinal)
            .ToList();
    }

    private static OntologyForecastRecord NewForecast(OntologyForecastRequest request)
    {
        // ForecastId includes AsOfUtc in round-trip "o" format and the horizon, so each as-of date
        // and horizon pair gets its own id.
        return new OntologyForecastRecord
        {
            ForecastId = StableId("forecast", request.CompanyId, request.MetricCode, request.EntityScope,
                request.AsOfUtc.ToString("o", CultureInfo.InvariantCulture),
                request.HorizonDays.ToString(CultureInfo.InvariantCulture)),
            CompanyId = request.CompanyId,
            MetricCode = request.MetricCode,
            EntityScope = request.EntityScope,
            ForecastForUtc = request.AsOfUtc.AddDays(request.HorizonDays),
            AsOfUtc = request.AsOfUtc,
            CalculationVersion = Version,
            Status = "unavailable",
            Attributes = new SortedDictionary<string, object>(StringComparer.Ordinal)
        };
    }

    private static void CompleteUnavailable(
        OntologyForecastResult result, IList<OntologyTimeObservation> observations, string reason)
    {
        result.Forecast.Value = null;
        result.Forecast.LowerBound = null;
        result.Forecast.UpperBound = null;
        result.Forecast.Confidence = 0;
        result.Forecast.Status = "unavailable";
        // The attempted method is recorded even when no value is produced, so consumers can see
        // which path was suppressed.
        result.Forecast.Attributes["method"] = result.Method;
        result.Forecast.Attributes["reason"] = reason;
        result.Forecast.Attributes["sampleSize"] = observations.Count;
        result.Forecast.Attributes["evidenceIds"] = EvidenceIds(observations);
        result.Forecast.Attributes["missingInputs"] = result.MissingInputs.ToList();
    }

    private static bool HasSeasonalEvidence(IList<OntologyTimeObservation> values)
    {
        // Seasonal mode requires at least 24 observations spanning at least two distinct years,
        // and at least six calendar months that each have two or more observations.
        return values.Count >= 24 &&
            values.Select(item => item.ObservedUtc.Year).Distinct().Count() >= 2 &&
            values.GroupBy(item => item.ObservedUtc.Month)
                .Count(group => group.Count() >= 2) >= 6;
    }

    private static bool HasMaterialTrend(IList<OntologyTimeObservation> values)
    {
        if (values.Count < 6) return false;
        int split = values.Count / 2;
        var first = Median(values.Take(split).Select(item => item.Value).ToList());
        var second = Median(values.Skip(split).Select(item => item.Value).ToList());
        // For example, medians of 50 and 56 differ by 6, which exceeds Max(1, 5), so the series
        // counts as trending. With an odd count, the later half gets the extra item.
        return Math.Abs(second - first) > Math.Max(1m, Math.Abs(first) * 0.10m);
    }

    private static List<decimal> Intervals(IList<OntologyTimeObservation> values)
    {
        var intervals = new List<decimal>();
        for (int index = 1; index < values.Count; index++)
            intervals.Add((decimal)(values[index].ObservedUtc - values[index - 1].ObservedUtc).TotalDays);
        return intervals;
    }

    private static decimal ExponentialSmooth(IList<decimal> values, decimal alpha)
    {
        // Reads values[0], so callers must pass at least one value. Each step moves the level by
        // alpha toward the new value; a level of 10 followed by a value of 20 becomes 13.5.
        decimal level = values[0];
        for (int index = 1; index < values.Count; index++)
            level = alpha * values[index] + (1 - alpha) * level;
        return level;
    }

    private static decimal TrimmedMean(IList<decimal> values)
    {
        var sorted = values.OrderBy(item => item).ToList();
        // Below five values nothing is trimmed. Callers must pass at least one value, because
        // Average throws on an empty sequence.
        if (sorted.Count >= 5) sorted = sorted.Skip(1).Take(sorted.Count - 2).ToList();
        return sorted.Average();
    }

    private static decimal RobustSpread(IList<decimal> values)
    {
        if (values.Count < 2) return 0;
        var median = Median(values);
        var absoluteDeviation = Median(values.Select(item => Math.Abs(item - median)).ToList());
        // The median absolute deviation is scaled by 1.4826, the usual factor that makes it
        // comparable to a standard deviation for normally distributed data. Fewer than two values
        // give a spread of 0.
        return absoluteDeviation * 1.4826m;
    }

    private static decimal Median(IList<decimal> values) => Percentile(values, 0.50m);

    /// <summary>
    /// Uses linear interpolation between neighbouring ranks and returns 0 for an empty list. For
    /// [10, 20, 30, 40] at 0.8, the position is 2.4, giving 30 + 10 × 0.4 = 34.
    /// </summary>
    private static decimal Percentile(IList<decimal> values, decimal percentile)
    {
        var sorted = values.OrderBy(item => item).ToList();
        if (sorted.Count == 0) return 0;
        decimal position = (sorted.Count - 1) * percentile;
        int lower = (int)Math.Floor(position);
        int upper = (int)Math.Ceiling(position);
        if (lower == upper) return sorted[lower];
        decimal fraction = position - lower;
        return sorted[lower] + (sorted[upper] - sorted[lower]) * fraction;
    }

    private static IList<string> EvidenceIds(IEnumerable<OntologyTimeObservation> values)
    {
        // Blank ids are dropped and the rest are de-duplicated and sorted ordinally, so the same
        // evidence always yields the same list.
        return values.Select(item => item.EvidenceId).Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Joins the parts with "|", treating null as empty, hashes the UTF-8 bytes with SHA-256, and
    /// keeps the first 16 bytes as 32 lowercase hex characters.
    /// </summary>
    internal static string StableId(params string[] parts)
    {
        string payload = string.Join("|", parts.Select(item => item ?? string.Empty));
        using (var hash = SHA256.Create())
        {
            var bytes = hash.ComputeHash(Encoding.UTF8.GetBytes(payload));
            return string.Concat(bytes.Take(16).Select(item => item.ToString("x2", CultureInfo.InvariantCulture)));
        }
    }

    private static void Validate(OntologyForecastRequest request)
    {
        if (request == null) throw new ArgumentNullException("request");
        if (string.IsNullOrWhiteSpace(request.CompanyId)) throw new ArgumentException("CompanyId is required.", "request");
        if (string.IsNullOrWhiteSpace(request.MetricCode)) throw new ArgumentException("MetricCode is required.", "request");
        if (string.IsNullOrWhiteSpace(request.EntityScope)) throw new ArgumentException("EntityScope is required.", "request");
        // Only DateTimeKind.Utc is accepted, so a value with Unspecified kind is rejected even if
        // it holds a UTC time.
        if (request.AsOfUtc.Kind != DateTimeKind.Utc) throw new ArgumentException("AsOfUtc must be UTC.", "request");
        if (request.HorizonDays <= 0) throw new ArgumentException("HorizonDays must be positive.", "request");
    }
}
