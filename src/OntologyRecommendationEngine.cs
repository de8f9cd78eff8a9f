/*
 * Turns open findings for one company into prioritised recommendation records, records human
 * decisions on them, and measures their outcomes later. Recalculate builds or refreshes one
 * recommendation per finding type and entity scope, scores it and stamps an evidence fingerprint.
 * RecordDecision snapshots that fingerprint and the business impact into an audit record.
 * Recalculate then checks those snapshots to keep rejected advice suppressed until the evidence
 * changes. All three public methods read and mutate the lists held in the shared context, and they
 * write through to its store when one is configured.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

internal sealed class OntologyRecommendationEngine
{
    /// <summary>
    /// Written into every recommendation and decision as calculationVersion, so stored records show
    /// which scoring rules produced them.
    /// </summary>
    internal const string Version = "ontology-recommendation-v1";
    /// <summary>
    /// Shared mutable state: findings, recommendations, decisions, outcome metrics, an optional
    /// clock and an optional persistent store.
    /// </summary>
    private readonly OntologyRecommendationContext context;

    public OntologyRecommendationEngine()
        : this(new OntologyRecommendationContext())
    {
    }

    /// <summary>
    /// Lists that already hold items are kept as they are. The store is read only to fill a list
    /// that is empty, so preloaded in-memory data takes precedence over stored data.
    /// </summary>
    public OntologyRecommendationEngine(OntologyRecommendationContext value)
    {
        if (value == null) throw new ArgumentNullException("value");
        context = value;
        if (context.Store != null)
        {
            if (context.Recommendations.Count == 0) context.Recommendations = context.Store.ReadRecommendations();
            if (context.Decisions.Count == 0) context.Decisions = context.Store.ReadRecommendationDecisions();
        }
    }

    /// <summary>
    /// Returns the recommendations touched in this pass, sorted by priority, and adds new ones to
    /// the context. Rejected ones that stay suppressed are left out of the result. asOfUtc drives
    /// creation, expiry and target dates, so repeated runs with the same input give the same dates.
    /// </summary>
    public IList<OntologyRecommendationRecord> Recalculate(string companyId, DateTime asOfUtc)
    {
        if (string.IsNullOrWhiteSpace(companyId)) throw new ArgumentException("CompanyId is required.", "companyId");
        if (asOfUtc.Kind != DateTimeKind.Utc) throw new ArgumentException("asOfUtc must be UTC.", "asOfUtc");
        List<OntologyRecommendationRecord> results = new List<OntologyRecommendationRecord>();
        // Resolved findings and those flagged insufficient_history produce no recommendation.
        // Ordinal FindingId ordering fixes the processing order when several findings share a
        // scope.
        IEnumerable<OntologyFindingRecord> findings = context.Findings.Where(delegate(OntologyFindingRecord item)
        {
            return item != null && item.CompanyId == companyId && item.Status != "resolved" && item.Status != "insufficient_history";
        }).OrderBy(delegate(OntologyFindingRecord item) { return item.FindingId; }, StringComparer.Ordinal);
        foreach (OntologyFindingRecord finding in findings)
        {
            // The ID depends only on company, finding type and entity scope. Findings sharing type
            // and scope therefore map to one recommendation, and a later finding in FindingId
            // order overwrites the fields written by an earlier one.
            string scope = finding.FindingType + "|" + finding.EntityScope;
            string recommendationId = OntologyForecastEngine.StableId("recommendation", companyId, scope);
            OntologyRecommendationRecord record = context.Recommendations.FirstOrDefault(delegate(OntologyRecommendationRecord item)
            {
                return item.CompanyId == companyId && item.RecommendationId == recommendationId;
            });
            string fingerprint = EvidenceFingerprint(finding);
            // Only the newest rejection matters here. Accepted, deferred or other decisions are
            // never searched, so they do not lift a suppression.
            OntologyRecommendationDecisionRecord rejection = LatestDecision(companyId, recommendationId, "rejected");
            bool suppressed = rejection != null && !IsMateriallyNew(rejection, finding, fingerprint);
            if (suppressed)
            {
                // A suppressed recommendation that already exists is marked rejected and
                // annotated. One that does not exist yet is simply not created.
                if (record != null)
                {
                    record.Status = "rejected";
                    record.Attributes["suppressedReason"] = "Rejected advice is remembered until material new evidence appears.";
                }
                continue;
            }
            // CreatedUtc is set only on first creation. Later passes keep the original creation
            // time while refreshing everything else.
            if (record == null)
            {
                record = new OntologyRecommendationRecord
                {
                    RecommendationId = recommendationId,
                    CompanyId = companyId,
                    RecommendationType = finding.FindingType,
                    EntityScope = finding.EntityScope,
                    CreatedUtc = asOfUtc,
                    EvidenceIds = new List<string>(),
                    Attributes = new SortedDictionary<string, object>(StringComparer.Ordinal)
                };
            }
            // Missing or null attributes count as 0, which gives the log-scaled score terms a
            // value of 0.
            decimal exposure = DecimalAttribute(finding, "businessExposure");
            decimal materiality = DecimalAttribute(finding, "materiality");
            decimal effort = Effort(finding);
            decimal controlRisk = ControlRisk(finding);
            decimal score = PriorityScore(finding, exposure, materiality, effort, controlRisk);
            // Completed recommendations stay completed. Any other prior status, including rejected
            // or deferred when no longer suppressed, is reset to open.
            record.Status = record != null && record.Status == "completed" ? "completed" : "open";
            record.Priority = Priority(score);
            record.Confidence = finding.Confidence;
            // Blank IDs are dropped, and duplicates are removed with ordinal comparison and
            // ordinal ordering. A missing list yields an empty one.
            record.EvidenceIds = (finding.EvidenceIds ?? new List<string>()).Where(delegate(string item) { return !string.IsNullOrWhiteSpace(item); }).Distinct(StringComparer.Ordinal).OrderBy(delegate(string item) { return item; }, StringComparer.Ordinal).ToList();
            record.ExpiresUtc = asOfUtc.AddDays(90);
            record.Attributes["title"] = Title(finding);
            record.Attributes["problem"] = finding.FindingType + " is " + finding.Status + " for " + finding.EntityScope + ".";
            record.Attributes["rootCauseStatus"] = StringAttribute(finding, "rootCauseStatus", "unknown");
            record.Attributes["businessImpact"] = exposure;
            record.Attributes["recommendedAction"] = Action(finding);
            record.Attributes["priorityScore"] = score;
            record.Attributes["urgency"] = Urgency(finding);
            record.Attributes["estimatedEffort"] = effort;
            // Stored as a range from 0 to materiality, clamped so a negative materiality gives [0,
            // 0].
            record.Attributes["estimatedBenefitRange"] = new List<decimal> { 0m, Math.Max(0m, materiality) };
            record.Attributes["responsibleRole"] = ResponsibleRole(finding);
            // Stored as an ISO 8601 round-trip string, 3, 14, 30 or 60 days out depending on the
            // priority just assigned.
            record.Attributes["targetDate"] = TargetDate(asOfUtc, record.Priority).ToString("o", CultureInfo.InvariantCulture);
            // This text is the key MeasureOutcome looks up in the context's OutcomeMetrics.
            record.Attributes["successMetric"] = finding.FindingType.Replace("metric_change:", string.Empty);
            record.Attributes["successDirection"] = SuccessDirection(finding);
            record.Attributes["dependencies"] = new List<string> { "Current source evidence", "Role permission", "Human approval for any connector write" };
            record.Attributes["risks"] = new List<string> { "The finding may be correlated rather than causal", "Validate current TelroNex state before action" };
            // RecordDecision copies this value and businessImpact into the audit record.
            // IsMateriallyNew later compares against that copy.
            record.Attributes["evidenceFingerprint"] = fingerprint;
            record.Attributes["findingId"] = finding.FindingId;
            record.Attributes["calculationVersion"] = Version;
            record.Attributes["actionClass"] = "read_only_analysis";
            record.Attributes["requiresApproval"] = true;
            // Contains uses the list's default equality, so a record found earlier in the list is
            // not added a second time.
            if (!context.Recommendations.Contains(record)) context.Recommendations.Add(record);
            if (context.Store != null) context.Store.UpsertRecommendation(record);
            results.Add(record);
        }
        // Highest priority first (critical, high, medium, low), with ties broken by ordinal
        // recommendation ID for a stable order.
        return results.OrderByDescending(delegate(OntologyRecommendationRecord item) { return PriorityRank(item.Priority); }).ThenBy(delegate(OntologyRecommendationRecord item) { return item.RecommendationId; }, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Appends an audit record and sets the recommendation's status to the normalised decision.
    /// Decisions, like accepted or cancelled, are not restricted by the current status.
    /// </summary>
    public void RecordDecision(string recommendationId, string decision, string actor, string reason)
    {
        if (string.IsNullOrWhiteSpace(recommendationId)) throw new ArgumentException("Recommendation ID is required.", "recommendationId");
        if (string.IsNullOrWhiteSpace(actor)) throw new ArgumentException("Actor is required.", "actor");
        // Case and surrounding whitespace are ignored, so " Rejected " is stored as "rejected",
        // which is the value Recalculate searches for.
        string normalized = (decision ?? string.Empty).Trim().ToLowerInvariant();
        if (!new[] { "accepted", "rejected", "deferred", "completed", "cancelled" }.Contains(normalized)) throw new ArgumentException("Unsupported recommendation decision.", "decision");
        // Looked up by ID alone, across all companies. The company on the audit record is taken
        // from the recommendation found.
        OntologyRecommendationRecord record = context.Recommendations.FirstOrDefault(delegate(OntologyRecommendationRecord item) { return item.RecommendationId == recommendationId; });
        if (record == null) throw new InvalidOperationException("Recommendation was not found.");
        // An injectable clock keeps decision times and IDs reproducible in tests. It must return
        // UTC, as DateTime.UtcNow does.
        DateTime now = context.Clock == null ? DateTime.UtcNow : context.Clock();
        if (now.Kind != DateTimeKind.Utc) throw new InvalidOperationException("Recommendation decision clock must return UTC.");
        // Including the clock ticks in the ID gives repeated identical decisions distinct IDs.
        // Reading evidenceFingerprint and businessImpact by indexer requires Recalculate to have
        // set them first, otherwise the dictionary throws KeyNotFoundException.
        OntologyRecommendationDecisionRecord audit = new OntologyRecommendationDecisionRecord
        {
            DecisionId = OntologyForecastEngine.StableId("decision", record.CompanyId, recommendationId, normalized, actor, now.Ticks.ToString(CultureInfo.InvariantCulture)),
            CompanyId = record.CompanyId,
            RecommendationId = recommendationId,
            Decision = normalized,
            DecidedBy = actor,
            DecidedUtc = now,
            Reason = reason,
            Attributes = new SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                { "evidenceFingerprint", Convert.ToString(record.Attributes["evidenceFingerprint"], CultureInfo.InvariantCulture) },
                { "businessImpact", record.Attributes["businessImpact"] },
                { "calculationVersion", Version }
            }
        };
        // The in-memory list and the status are updated before the store calls. A failing store
        // write leaves memory already changed.
        context.Decisions.Add(audit);
        record.Status = normalized;
        record.Attributes["lastDecisionId"] = audit.DecisionId;
        record.Attributes["lastDecisionReason"] = reason ?? string.Empty;
        if (context.Store != null)
        {
            context.Store.UpsertRecommendation(record);
            context.Store.AppendRecommendationDecision(audit);
        }
    }

    /// <summary>
    /// Compares the current value of the recommendation's success metric with a baseline captured
    /// at the first successful measurement.
    /// </summary>
    public void MeasureOutcome(string recommendationId, DateTime asOfUtc)
    {
        if (asOfUtc.Kind != DateTimeKind.Utc) throw new ArgumentException("asOfUtc must be UTC.", "asOfUtc");
        OntologyRecommendationRecord record = context.Recommendations.FirstOrDefault(delegate(OntologyRecommendationRecord item) { return item.RecommendationId == recommendationId; });
        if (record == null) throw new InvalidOperationException("Recommendation was not found.");
        string metric = Convert.ToString(record.Attributes["successMetric"], CultureInfo.InvariantCulture);
        decimal current;
        // With no current value, only the status and time are set and the method returns before
        // the store write. No baseline is captured.
        if (!context.OutcomeMetrics.TryGetValue(metric, out current))
        {
            record.Attributes["outcomeStatus"] = "unavailable";
            record.Attributes["outcomeMeasuredUtc"] = asOfUtc.ToString("o", CultureInfo.InvariantCulture);
            return;
        }
        // The first measurement stores the current value as its own baseline, so its change is 0
        // and its status is no_change. For example, a baseline of 40 followed by a later value of
        // 32 gives a change of -8 and the status measured.
        decimal baseline = record.Attributes.ContainsKey("outcomeBaseline") ? Convert.ToDecimal(record.Attributes["outcomeBaseline"], CultureInfo.InvariantCulture) : current;
        if (!record.Attributes.ContainsKey("outcomeBaseline")) record.Attributes["outcomeBaseline"] = current;
        decimal change = current - baseline;
        record.Attributes["outcomeValue"] = current;
        record.Attributes["outcomeChange"] = change;
        record.Attributes["outcomeMeasuredUtc"] = asOfUtc.ToString("o", CultureInfo.InvariantCulture);
        record.Attributes["outcomeStatus"] = change == 0m ? "no_change" : "measured";
        // Success is judged only for completed recommendations. With direction decrease, the -8
        // change above counts as achieved; a change of 0 never does.
        if (record.Status == "completed")
        {
            string direction = Convert.ToString(record.Attributes["successDirection"], CultureInfo.InvariantCulture);
            record.Attributes["successAchieved"] = direction == "increase" ? change > 0m : change < 0m;
        }
        if (context.Store != null) context.Store.UpsertRecommendation(record);
    }

    /// <summary>
    /// Picks the newest matching decision by DecidedUtc, or null when none exists.
    /// </summary>
    private OntologyRecommendationDecisionRecord LatestDecision(string companyId, string recommendationId, string decision)
    {
        return context.Decisions.Where(delegate(OntologyRecommendationDecisionRecord item) { return item.CompanyId == companyId && item.RecommendationId == recommendationId && item.Decision == decision; }).OrderByDescending(delegate(OntologyRecommendationDecisionRecord item) { return item.DecidedUtc; }).FirstOrDefault();
    }

    /// <summary>
    /// An unchanged fingerprint always keeps the suppression. If it changed, the current exposure
    /// must reach at least 100 and at least 120% of the impact recorded at rejection. For example,
    /// a previous impact of 500 needs 600 or more, and a previous impact of 0 needs 100.
    /// </summary>
    private static bool IsMateriallyNew(OntologyRecommendationDecisionRecord rejection, OntologyFindingRecord finding, string fingerprint)
    {
        object raw;
        string previous = rejection.Attributes != null && rejection.Attributes.TryGetValue("evidenceFingerprint", out raw) ? Convert.ToString(raw, CultureInfo.InvariantCulture) : string.Empty;
        if (string.Equals(previous, fingerprint, StringComparison.Ordinal)) return false;
        decimal previousImpact = rejection.Attributes != null && rejection.Attributes.ContainsKey("businessImpact") ? Convert.ToDecimal(rejection.Attributes["businessImpact"], CultureInfo.InvariantCulture) : 0m;
        decimal currentImpact = DecimalAttribute(finding, "businessExposure");
        return currentImpact >= Math.Max(100m, previousImpact * 1.2m);
    }

    /// <summary>
    /// Weighted blend clamped to 0–100. Worked example: high severity (75), exposure 10,000 (impact
    /// 80), confidence 0.8 (80), status new (90), materiality 1,000 (loss 45), effort 35 and
    /// control risk 30. This gives 15+16+12+18+6.75+3.25+3.5 = 74.5, which Priority maps to high.
    /// </summary>
    private static decimal PriorityScore(OntologyFindingRecord finding, decimal exposure, decimal materiality, decimal effort, decimal controlRisk)
    {
        decimal severity = finding.Severity == "critical" ? 100m : finding.Severity == "high" ? 75m : finding.Severity == "medium" ? 50m : 25m;
        // Impact is 20 points per power of ten and reaches its cap of 100 at an exposure of
        // 100,000. Exposures of 1 or less score 0.
        decimal impact = Math.Min(100m, (decimal)Math.Log10((double)Math.Max(1m, exposure)) * 20m);
        decimal confidence = (decimal)Math.Max(0d, Math.Min(1d, finding.Confidence)) * 100m;
        decimal urgency = finding.Status == "worsening" || finding.Status == "new" ? 90m : finding.Status == "persistent" ? 65m : 40m;
        decimal loss = Math.Min(100m, (decimal)Math.Log10((double)Math.Max(1m, materiality)) * 15m);
        return Math.Max(0m, Math.Min(100m, severity * 0.20m + impact * 0.20m + confidence * 0.15m + urgency * 0.20m + loss * 0.15m + (100m - effort) * 0.05m + (100m - controlRisk) * 0.05m));
    }

    /// <summary>
    /// The thresholds are inclusive: exactly 80 is critical and exactly 60 is high.
    /// </summary>
    private static string Priority(decimal score) { return score >= 80m ? "critical" : score >= 60m ? "high" : score >= 40m ? "medium" : "low"; }
    private static int PriorityRank(string value) { return value == "critical" ? 4 : value == "high" ? 3 : value == "medium" ? 2 : 1; }
    /// <summary>
    /// Case-insensitive substring tests on the finding type, so any type containing those letters
    /// gets the higher effort or control-risk value. Higher values lower the score.
    /// </summary>
    private static decimal Effort(OntologyFindingRecord finding) { return finding.FindingType.IndexOf("tax", StringComparison.OrdinalIgnoreCase) >= 0 || finding.FindingType.IndexOf("gl", StringComparison.OrdinalIgnoreCase) >= 0 ? 70m : 35m; }
    private static decimal ControlRisk(OntologyFindingRecord finding) { return finding.FindingType.IndexOf("cash", StringComparison.OrdinalIgnoreCase) >= 0 || finding.FindingType.IndexOf("tax", StringComparison.OrdinalIgnoreCase) >= 0 ? 85m : 30m; }
    private static string Urgency(OntologyFindingRecord finding) { return finding.Status == "worsening" || finding.Status == "new" ? "immediate_review" : "planned_review"; }
    private static DateTime TargetDate(DateTime asOfUtc, string priority) { return asOfUtc.AddDays(priority == "critical" ? 3 : priority == "high" ? 14 : priority == "medium" ? 30 : 60); }
    private static string ResponsibleRole(OntologyFindingRecord finding) { return finding.FindingType.IndexOf("tax", StringComparison.OrdinalIgnoreCase) >= 0 || finding.FindingType.IndexOf("gl", StringComparison.OrdinalIgnoreCase) >= 0 ? "controller" : finding.Severity == "critical" ? "executive" : "manager"; }
    private static string Title(OntologyFindingRecord finding) { return "Review " + finding.FindingType.Replace("metric_change:", string.Empty) + " for " + finding.EntityScope; }
    private static string Action(OntologyFindingRecord finding) { return "Review the cited TelroNex evidence, confirm the cause, and approve a supported action only after current-state validation."; }

    /// <summary>
    /// Types mentioning risk, overdue, pressure, exception, delay or cost are improved by a fall.
    /// Every other metric is treated as improving when it rises.
    /// </summary>
    private static string SuccessDirection(OntologyFindingRecord finding)
    {
        string metricText = finding.FindingType.Replace("metric_change:", string.Empty);
        return metricText.IndexOf("risk", StringComparison.OrdinalIgnoreCase) >= 0 || metricText.IndexOf("overdue", StringComparison.OrdinalIgnoreCase) >= 0 || metricText.IndexOf("pressure", StringComparison.OrdinalIgnoreCase) >= 0 || metricText.IndexOf("exception", StringComparison.OrdinalIgnoreCase) >= 0 || metricText.IndexOf("delay", StringComparison.OrdinalIgnoreCase) >= 0 || metricText.IndexOf("cost", StringComparison.OrdinalIgnoreCase) >= 0 ? "decrease" : "increase";
    }
    /// <summary>
    /// Sorted evidence IDs, plus status and severity, are passed to StableId. A change in cited
    /// evidence, status or severity therefore changes the fingerprint, while reordering the IDs
    /// does not.
    /// </summary>
    private static string EvidenceFingerprint(OntologyFindingRecord finding) { return OntologyForecastEngine.StableId(((finding.EvidenceIds ?? new List<string>()).OrderBy(delegate(string item) { return item; }, StringComparer.Ordinal)).Concat(new[] { finding.Status, finding.Severity }).ToArray()); }
    /// <summary>
    /// Conversion uses the invariant culture. A value that cannot be converted to decimal throws
    /// instead of defaulting to 0.
    /// </summary>
    private static decimal DecimalAttribute(OntologyFindingRecord finding, string name) { object raw; return finding.Attributes != null && finding.Attributes.TryGetValue(name, out raw) && raw != null ? Convert.ToDecimal(raw, CultureInfo.InvariantCulture) : 0m; }
    private static string StringAttribute(OntologyFindingRecord finding, string name, string fallback) { object raw; return finding.Attributes != null && finding.Attributes.TryGetValue(name, out raw) && raw != null ? Convert.ToString(raw, CultureInfo.InvariantCulture) : fallback; }
}
