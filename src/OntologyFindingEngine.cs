/*
 * Produces metric-change findings and per-category health scores from metric snapshots.
 * Recalculate validates the request and walks each non-null metric in code-then-scope order. For
 * each one it picks a baseline and the most recent prior finding of the same type and scope,
 * derives relative change and materiality, and assigns a status, a severity and a root-cause
 * status. BuildFinding then assembles the record, and the results are returned sorted by
 * FindingId. CalculateHealth scores every fixed category from the metrics whose codes match its
 * prefixes, then rebuilds overall_health as the mean of the other categories that produced a
 * score.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

internal sealed class OntologyFindingEngine
{
    internal const string FindingVersion = "ontology-finding-v1";
    /// <summary>
    /// Stamped on every health score and on each child component that overall_health builds from
    /// the other categories.
    /// </summary>
    internal const string HealthVersion = "ontology-health-v1";
    /// <summary>
    /// The order here is the order CalculateHealth returns. overall_health must stay in the list
    /// because CalculateHealth looks it up with First, which throws if it is absent. The "_health"
    /// suffix is stripped to find metric prefixes.
    /// </summary>
    private static readonly string[] HealthCategories = new[] {
        "overall_health", "sales_health", "customer_health", "supplier_health", "purchase_health",
        "inventory_health", "receivable_health", "payable_health", "cashflow_health", "process_health",
        "data_quality_health", "governance_health", "automation_maturity"
    };

    /// <summary>
    /// Expects Current, PreviousFindings and RootCauseCandidates to be non-null, since they are
    /// enumerated without checks; Baselines may be null. Each non-null metric yields exactly one
    /// finding.
    /// </summary>
    public IList<OntologyFindingRecord> Recalculate(OntologyFindingRequest request)
    {
        Validate(request);
        var findings = new List<OntologyFindingRecord>();
        var metrics = request.Current.Where(item => item != null).OrderBy(item => item.MetricCode, StringComparer.Ordinal).ThenBy(item => item.EntityScope, StringComparer.Ordinal).ToList();
        foreach (var metric in metrics)
        {
            var baseline = SelectBaseline(request.Baselines, metric);
            var findingType = "metric_change:" + metric.MetricCode;
            // DetectedUtc holds the first-detected time carried forward by BuildFinding, so this
            // picks the prior finding whose episode began most recently.
            var previous = request.PreviousFindings.Where(item => item != null && item.FindingType == findingType && item.EntityScope == metric.EntityScope).OrderByDescending(item => item.DetectedUtc).FirstOrDefault();
            // Unusable metrics, a missing or valueless baseline, or too small a sample all take
            // this path: relative 0, severity low, root cause unknown. None of the change
            // attributes added below are set on these findings.
            if (!Usable(metric) || baseline == null || !baseline.Value.HasValue || metric.SampleSize < request.MinimumSampleSize) { findings.Add(BuildFinding(request, metric, baseline, previous, "insufficient_history", "low", 0m, "unknown")); continue; }
            var change = metric.Value.Value - baseline.Value.Value;
            // The denominator is floored at 1, so small baselines measure absolute change.
            // Baseline 200 and value 260 give change 60 and relative 0.3. Baseline 0.5 and value
            // 0.8 give relative 0.3 as well, because 0.3 is divided by 1.
            var relative = change / Math.Max(1m, Math.Abs(baseline.Value.Value));
            // Exposure below 1 counts as 1. A relative change of 0.3 on exposure 50000 gives
            // materiality 15000.
            var materiality = Math.Abs(relative) * Math.Max(1m, metric.BusinessExposure);
            // Both thresholds are inclusive, and both must hold for the change to count.
            var beyond = Math.Abs(relative) >= request.MinimumRelativeChange && metric.BusinessExposure >= request.MinimumExposure;
            // The order of checks matters. Below threshold, a still-open previous finding becomes
            // "resolved"; otherwise the change is "one_off". A matching comparable-season baseline
            // overrides every trend label. A missing, resolved, one-off or insufficient-history
            // previous finding restarts as "new". "worsening" needs the same sign and a larger
            // magnitude than the stored relativeChange, and "improving" needs a smaller magnitude.
            // Equal magnitude, or a sign flip that grows, falls to "persistent".
            var previousOpen = previous != null && previous.Status != "resolved" && previous.Status != "one_off" && previous.Status != "insufficient_history";
            // If the prior finding has no stored relativeChange, its direction and magnitude read
            // as 0. A non-zero change then matches neither worsening nor improving, and it lands
            // on persistent.
            var status = !beyond ? (previousOpen ? "resolved" : "one_off") : SeasonalBaselineExplains(request.Baselines, metric, request.MinimumRelativeChange) ? "seasonal" : !previousOpen ? "new" : Math.Sign(change) == PreviousDirection(previous) && Math.Abs(relative) > PreviousRelative(previous) ? "worsening" : Math.Abs(relative) < PreviousRelative(previous) ? "improving" : "persistent";
            var severity = Severity(materiality, metric.Confidence);
            // Confirmed needs a candidate that shares evidence with the metric, is marked
            // confirmed and is proven by its document chain. Any other candidate that shares
            // evidence falls through to likely or possible.
            var rootStatus = ConfirmedRootCause(request.RootCauseCandidates, metric) ? "confirmed" : CandidateRootStatus(request.RootCauseCandidates, metric);
            var finding = BuildFinding(request, metric, baseline, previous, status, severity, relative, rootStatus);
            // These attributes are added after BuildFinding. relativeChange overwrites the same
            // value BuildFinding already stored, which keeps what the next run's PreviousDirection
            // and PreviousRelative read.
            finding.Attributes["observedChange"] = change;
            finding.Attributes["relativeChange"] = relative;
            finding.Attributes["businessExposure"] = metric.BusinessExposure;
            finding.Attributes["materiality"] = materiality;
            finding.Attributes["rootCauseCandidates"] = CandidateAttributes(request.RootCauseCandidates, metric);
            findings.Add(finding);
        }
        return findings.OrderBy(item => item.FindingId, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A null list is treated as empty. Every category is always returned, possibly as unavailable.
    /// </summary>
    public IList<OntologyHealthScore> CalculateHealth(IList<OntologyMetricSnapshot> metrics)
    {
        var source = metrics ?? new List<OntologyMetricSnapshot>();
        var result = new List<OntologyHealthScore>();
        foreach (var category in HealthCategories)
        {
            var inputs = SelectHealthMetrics(category, source);
            var score = new OntologyHealthScore { Category = category, CalculationVersion = HealthVersion };
            // expected is at least 1, so a category with no matched metrics divides by 1 rather
            // than 0.
            var weighted = 0m; var totalWeight = 0m; var expected = Math.Max(1m, inputs.Count);
            foreach (var metric in inputs.OrderBy(item => item.MetricCode, StringComparer.Ordinal))
            {
                // Every weight is 1, so the score is a plain mean of the transformed values.
                const decimal weight = 1m;
                var transformed = Transform(metric);
                score.Components.Add(new OntologyHealthComponent { MetricCode = metric.MetricCode, RawValue = metric.Value, TransformedScore = transformed, Weight = weight, Status = metric.Status, Coverage = metric.Coverage, CalculationVersion = metric.CalculationVersion });
                if (transformed.HasValue) { weighted += transformed.Value * weight; totalWeight += weight; }
            }
            // Coverage is the share of matched metrics that transformed to a score. With 4 inputs
            // of which 3 are usable, coverage is 0.75, so the status is partial.
            score.Coverage = inputs.Count == 0 ? 0d : (double)(totalWeight / expected);
            score.Score = totalWeight == 0m ? (decimal?)null : weighted / totalWeight;
            // The 0.999 cut-off leaves room for double rounding when coverage should be exactly 1.
            score.Status = score.Score.HasValue ? score.Coverage >= 0.999 ? "calculated" : "partial" : "unavailable";
            score.Confidence = score.Score.HasValue ? Math.Min(score.Coverage, inputs.Where(Usable).DefaultIfEmpty(new OntologyMetricSnapshot { Confidence = 0d }).Average(item => item.Confidence)) : 0d;
            score.RecommendedImprovement = score.Score.HasValue ? LowestMetricAdvice(score.Components) : "Improve source coverage before interpreting this health category.";
            result.Add(score);
        }
        // overall_health came out of the loop as unavailable with no inputs. Every field set on it
        // is replaced here from the other categories.
        var overall = result.First(item => item.Category == "overall_health");
        var children = result.Where(item => item.Category != "overall_health" && item.Score.HasValue).ToList();
        overall.Components = children.Select(item => new OntologyHealthComponent { MetricCode = item.Category, RawValue = item.Score, TransformedScore = item.Score, Weight = 1m, Status = item.Status, Coverage = item.Coverage, CalculationVersion = HealthVersion }).ToList();
        // An unweighted mean of the scored categories. Categories without a score are left out
        // rather than counted as zero.
        overall.Score = children.Count == 0 ? (decimal?)null : children.Average(item => item.Score.Value);
        // The divisor is the 12 non-overall categories. If 9 of them scored, coverage is 0.75 and
        // the status is partial.
        overall.Coverage = children.Count / (double)Math.Max(1, HealthCategories.Length - 1);
        overall.Status = overall.Score.HasValue ? overall.Coverage >= 0.999 ? "calculated" : "partial" : "unavailable";
        // Unlike the category scores, this confidence is not capped by coverage.
        overall.Confidence = children.Count == 0 ? 0d : children.Average(item => item.Confidence);
        overall.RecommendedImprovement = overall.Score.HasValue ? "Prioritize the lowest covered health category and its diagnostic drivers." : "Improve domain coverage before calculating overall health.";
        return result;
    }

    /// <summary>
    /// firstDetected is inherited from the prior finding, so an ongoing change keeps its original
    /// detection time while lastDetected moves to AsOfUtc. The attribute dictionary uses ordinal
    /// key order.
    /// </summary>
    private static OntologyFindingRecord BuildFinding(OntologyFindingRequest request, OntologyMetricSnapshot metric, OntologyBaselineRecord baseline, OntologyFindingRecord previous, string status, string severity, decimal relative, string rootStatus)
    {
        var firstDetected = previous == null ? request.AsOfUtc : previous.DetectedUtc;
        var attributes = new System.Collections.Generic.SortedDictionary<string, object>(StringComparer.Ordinal)
        {
            { "periodStartUtc", metric.PeriodStartUtc.ToString("o", CultureInfo.InvariantCulture) },
            { "periodEndUtc", metric.PeriodEndUtc.ToString("o", CultureInfo.InvariantCulture) },
            { "baseline", baseline == null ? (decimal?)null : baseline.Value },
            { "observedValue", metric.Value },
            { "calculationVersions", new List<string> { metric.CalculationVersion ?? string.Empty, baseline == null ? string.Empty : baseline.CalculationVersion ?? string.Empty } },
            { "rootCauseStatus", rootStatus },
            { "firstDetected", firstDetected.ToString("o", CultureInfo.InvariantCulture) },
            { "lastDetected", request.AsOfUtc.ToString("o", CultureInfo.InvariantCulture) },
            { "relativeChange", relative }
        };
        // The finding id is built from company, metric code and scope only, so the same metric and
        // scope on a later run gets the same id. Confidence is scaled by coverage, so 0.8
        // confidence at 0.5 coverage gives 0.4. Blank evidence ids are dropped, and the rest are
        // deduplicated and sorted. ResolvedUtc is set only when the status is resolved.
        return new OntologyFindingRecord
        {
            FindingId = OntologyForecastEngine.StableId("finding", request.CompanyId, metric.MetricCode, metric.EntityScope),
            CompanyId = request.CompanyId,
            FindingType = "metric_change:" + metric.MetricCode,
            EntityScope = metric.EntityScope,
            Severity = severity,
            Status = status,
            DetectedUtc = firstDetected,
            ResolvedUtc = status == "resolved" ? (DateTime?)request.AsOfUtc : null,
            Confidence = metric.Confidence * metric.Coverage,
            EvidenceIds = (metric.EvidenceIds ?? new List<string>()).Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal).ToList(),
            Attributes = attributes
        };
    }
    /// <summary>
    /// Picks the lowest rank first and breaks ties by higher confidence. The chosen baseline may
    /// still have a null Value, and Recalculate treats that as insufficient history.
    /// </summary>
    private static OntologyBaselineRecord SelectBaseline(IEnumerable<OntologyBaselineRecord> baselines, OntologyMetricSnapshot metric)
    {
        return (baselines ?? new List<OntologyBaselineRecord>()).Where(item => item != null && item.MetricCode == metric.MetricCode && item.EntityScope == metric.EntityScope).OrderBy(item => BaselineRank(item)).ThenByDescending(item => item.Confidence).FirstOrDefault();
    }
    private static int BaselineRank(OntologyBaselineRecord item)
    {
        object value;
        // A missing attribute or an unknown kind becomes an empty string and ranks last, at 3.
        var kind = item.Attributes != null && item.Attributes.TryGetValue("baselineKind", out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty;
        return kind == "trailing_12_month" ? 0 : kind == "recent_90_day" ? 1 : kind == "comparable_season" ? 2 : 3;
    }
    private static bool SeasonalBaselineExplains(IEnumerable<OntologyBaselineRecord> baselines, OntologyMetricSnapshot metric, decimal tolerance)
    {
        // This takes the first comparable_season baseline that has a value, in input order,
        // regardless of confidence or rank.
        var seasonal = (baselines ?? new List<OntologyBaselineRecord>()).FirstOrDefault(item => item != null && item.MetricCode == metric.MetricCode && item.EntityScope == metric.EntityScope && item.Value.HasValue && item.Attributes != null && item.Attributes.TryGetValue("baselineKind", out object value) && Convert.ToString(value, CultureInfo.InvariantCulture) == "comparable_season");
        if (seasonal == null || !metric.Value.HasValue) return false;
        // Uses the same floor-at-1 denominator as the main change. Seasonal 250 against value 260
        // gives 0.04, which is seasonal under a tolerance of 0.1. The comparison is strict, so
        // exactly 0.1 does not count.
        var difference = Math.Abs(metric.Value.Value - seasonal.Value.Value) / Math.Max(1m, Math.Abs(seasonal.Value.Value));
        return difference < tolerance;
    }
    /// <summary>
    /// Coverage and confidence must both be strictly positive. Metrics marked unavailable or
    /// requires_review are excluded even when they carry a value.
    /// </summary>
    private static bool Usable(OntologyMetricSnapshot metric) { return metric != null && metric.Value.HasValue && metric.Coverage > 0d && metric.Confidence > 0d && metric.Status != "unavailable" && metric.Status != "requires_review"; }
    private static string Severity(decimal materiality, double confidence)
    {
        // Confidence is clamped to the range 0 to 1 first. Materiality 15000 at confidence 0.8
        // weighs 12000, which is medium.
        var weighted = materiality * (decimal)Math.Max(0d, Math.Min(1d, confidence));
        return weighted >= 100000m ? "critical" : weighted >= 25000m ? "high" : weighted >= 5000m ? "medium" : "low";
    }
    private static int PreviousDirection(OntologyFindingRecord finding)
    {
        object value;
        // Reads the sign of the stored relativeChange, or 0 if it is absent. Convert.ToDecimal
        // throws if the stored object cannot be converted.
        return finding.Attributes != null && finding.Attributes.TryGetValue("relativeChange", out value) ? Math.Sign(Convert.ToDecimal(value, CultureInfo.InvariantCulture)) : 0;
    }
    private static decimal PreviousRelative(OntologyFindingRecord finding)
    {
        object value;
        // Reads the magnitude of the stored relativeChange, or 0 if it is absent.
        return finding.Attributes != null && finding.Attributes.TryGetValue("relativeChange", out value) ? Math.Abs(Convert.ToDecimal(value, CultureInfo.InvariantCulture)) : 0m;
    }
    private static bool ConfirmedRootCause(IEnumerable<OntologyRootCauseCandidate> candidates, OntologyMetricSnapshot metric)
    {
        // candidates is enumerated directly, so a null collection throws here.
        return candidates.Any(item => item != null && item.Status == "confirmed" && item.ProvenByDocumentChain && CandidateApplies(item, metric));
    }
    private static string CandidateRootStatus(IEnumerable<OntologyRootCauseCandidate> candidates, OntologyMetricSnapshot metric)
    {
        var applicable = candidates.Where(item => item != null && CandidateApplies(item, metric)).ToList();
        // A single likely candidate outranks any others. Every other applicable candidate,
        // including confirmed ones not proven by a document chain, yields possible.
        if (applicable.Any(item => item.Status == "likely")) return "likely";
        if (applicable.Count > 0) return "possible";
        return "unknown";
    }
    private static bool CandidateApplies(OntologyRootCauseCandidate candidate, OntologyMetricSnapshot metric)
    {
        // A candidate applies when it shares at least one ordinally equal evidence id with the
        // metric. A null list on either side means it never applies.
        return candidate.EvidenceIds != null && metric.EvidenceIds != null && candidate.EvidenceIds.Intersect(metric.EvidenceIds, StringComparer.Ordinal).Any();
    }
    private static IList<System.Collections.Generic.IDictionary<string, object>> CandidateAttributes(IEnumerable<OntologyRootCauseCandidate> candidates, OntologyMetricSnapshot metric)
    {
        // Candidates are sorted by name, and each one's evidence ids are cleaned the same way as
        // the finding's. EvidenceIds is non-null here because CandidateApplies already required
        // it.
        return candidates.Where(item => item != null && CandidateApplies(item, metric)).OrderBy(item => item.Candidate, StringComparer.Ordinal).Select(item => (System.Collections.Generic.IDictionary<string, object>)new System.Collections.Generic.SortedDictionary<string, object>(StringComparer.Ordinal) { { "candidate", item.Candidate }, { "status", item.Status }, { "confidence", item.Confidence }, { "evidenceIds", item.EvidenceIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToList() } }).ToList();
    }
    private static List<OntologyMetricSnapshot> SelectHealthMetrics(string category, IEnumerable<OntologyMetricSnapshot> metrics)
    {
        // overall_health takes no direct metrics; CalculateHealth fills it from the other
        // categories afterwards.
        if (category == "overall_health") return new List<OntologyMetricSnapshot>();
        var prefix = category.Replace("_health", string.Empty);
        var prefixes = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "receivable", new[] { "ar." } }, { "payable", new[] { "ap." } }, { "cashflow", new[] { "cash." } },
            { "inventory", new[] { "inventory.", "item.stock_", "item.inventory_", "item.gmroi", "item.slow_", "item.non_moving", "item.excess_" } },
            { "process", new[] { "workflow.", "process." } }, { "data_quality", new[] { "data_quality.", "coverage." } },
            { "governance", new[] { "gl.", "tax.", "governance." } }, { "automation_maturity", new[] { "automation." } }
        };
        string[] selected;
        // Categories without an override match their stripped name plus a dot, so sales_health
        // matches codes starting with "sales.". automation_maturity keeps its full name as the key
        // and maps to "automation.".
        if (!prefixes.TryGetValue(prefix, out selected)) selected = new[] { prefix + "." };
        return metrics.Where(item => item != null && selected.Any(p => item.MetricCode != null && item.MetricCode.StartsWith(p, StringComparison.Ordinal))).ToList();
    }
    private static decimal? Transform(OntologyMetricSnapshot metric)
    {
        if (!Usable(metric)) return null;
        var value = metric.Value.Value; var lowerBad = metric.MetricCode.IndexOf("overdue", StringComparison.OrdinalIgnoreCase) >= 0 || metric.MetricCode.IndexOf("risk", StringComparison.OrdinalIgnoreCase) >= 0 || metric.MetricCode.IndexOf("exception", StringComparison.OrdinalIgnoreCase) >= 0 || metric.MetricCode.IndexOf("pressure", StringComparison.OrdinalIgnoreCase) >= 0;
        // Values from 0 to 1 are read as fractions, so 0.42 becomes 42. Other values are clamped
        // to 0..100, so 150 becomes 100 and -5 becomes 0.
        var score = value >= 0m && value <= 1m ? value * 100m : Math.Max(0m, Math.Min(100m, value));
        // Codes containing overdue, risk, exception or pressure are inverted, so ar.overdue_ratio
        // at 0.3 scores 70.
        return lowerBad ? 100m - score : score;
    }
    private static string LowestMetricAdvice(IEnumerable<OntologyHealthComponent> components)
    {
        // OrderBy is stable and the components were added in metric-code order, so a tie picks the
        // ordinally first code.
        var worst = components.Where(item => item.TransformedScore.HasValue).OrderBy(item => item.TransformedScore.Value).FirstOrDefault(); return worst == null ? "Improve source coverage before selecting an intervention." : "Review " + worst.MetricCode + " and its evidence before approving an action.";
    }
    private static OntologyFindingRecord Clone(OntologyFindingRecord source)
    {
        // Builds new lists and a new dictionary, but the attribute values and evidence strings are
        // the same objects as in the source.
        return new OntologyFindingRecord { FindingId = source.FindingId, CompanyId = source.CompanyId, FindingType = source.FindingType, EntityScope = source.EntityScope, Severity = source.Severity, Status = source.Status, DetectedUtc = source.DetectedUtc, ResolvedUtc = source.ResolvedUtc, Confidence = source.Confidence, EvidenceIds = source.EvidenceIds == null ? new List<string>() : source.EvidenceIds.ToList(), Attributes = source.Attributes == null ? new System.Collections.Generic.SortedDictionary<string, object>(StringComparer.Ordinal) : new System.Collections.Generic.SortedDictionary<string, object>(source.Attributes, StringComparer.Ordinal) };
    }
    private static void Validate(OntologyFindingRequest request)
    {
        if (request == null) throw new ArgumentNullException("request");
        if (string.IsNullOrWhiteSpace(request.CompanyId)) throw new ArgumentException("CompanyId is required.", "request");
        // Only DateTimeKind.Utc passes; Unspecified and Local values are rejected.
        if (request.AsOfUtc.Kind != DateTimeKind.Utc) throw new ArgumentException("AsOfUtc must be UTC.", "request");
    }
}
