/*
 * Builds a fixed catalogue of finance, cash, general-ledger, project and tax metric definitions,
 * and turns one caller input snapshot into one computed value per definition. Definitions
 * assembles the catalogue through per-family helpers and sorts it, and RegisterDefinitions hands
 * any code/version pair the engine lacks to the metric engine. Calculate validates the input and
 * clamps the window to the earlier of period end and as-of. It normalizes the facts once, then
 * asks the calculator for a raw result per definition and derives status, evidence status,
 * coverage, confidence, evidence IDs, attributes and an evidence query from it. The remaining
 * classes are data carriers for input facts, authorities, raw results and downstream finding and
 * health records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Stateless catalogue and orchestration: every call rebuilds the definitions, so nothing is cached
/// between calls to Definitions, RegisterDefinitions and Calculate.
/// </summary>
internal static class OntologyFinanceMetrics {
    /// <summary>
    /// Each version string is stamped as FormulaVersion on every definition of its family and
    /// reappears in each value's CalculationVersion and in the evidence query's version parameter;
    /// the einvoice, gst and sst codes all share TaxVersion.
    /// </summary>
    public const string ArVersion = "ar-finance-v7";
    public const string ApVersion = "ap-finance-v7";
    public const string CashVersion = "cash-finance-v10";
    public const string GlVersion = "gl-control-v7";
    public const string ProjectVersion = "project-finance-v7";
    public const string TaxVersion = "tax-compliance-v4";

    /// <summary>
    /// Returns a new list on every call, so callers may mutate it without affecting later calls.
    /// </summary>
    public static IList<OntologyMetricDefinition> Definitions() {
        var values = new List<OntologyMetricDefinition>();
        AddAr(values); AddAp(values); AddCash(values); AddGl(values); AddProject(values); AddTax(values);
        // Ordinal sort on MetricCode, then FormulaVersion, makes the order independent of the Add
        // calls; for example "ap.due_30d" sorts before "ap.due_7d" because '3' precedes '7'.
        values.Sort(CompareDefinitions);
        return values;
    }

    /// <summary>
    /// Registration is skipped per code/version pair already known to the engine, so repeated calls
    /// add nothing new, while a changed version constant would register alongside the old pair
    /// rather than replace it.
    /// </summary>
    public static void RegisterDefinitions() {
        foreach (var definition in Definitions()) {
            if (!OntologyMetricEngine.IsRegistered(definition.MetricCode, definition.FormulaVersion)) OntologyMetricEngine.Register(definition);
        }
    }

    /// <summary>
    /// The only entry point that produces values; every definition yields exactly one value,
    /// including those whose result has no value, which come back as "unavailable" with zero
    /// confidence.
    /// </summary>
    public static IList<OntologyMetricValue> Calculate(OntologyFinanceInput input) {
        if (input == null) throw new ArgumentNullException("input");
        // Whitespace-only text counts as missing and throws ArgumentException naming the field;
        // CompanyId, EntityScope and RefreshRunId are later percent-escaped into the evidence
        // query.
        RequireText(input.CompanyId, "input.CompanyId"); RequireText(input.EntityScope, "input.EntityScope");
        RequireText(input.BaseCurrency, "input.BaseCurrency"); RequireText(input.AsOfUtc, "input.AsOfUtc");
        RequireText(input.ObservedUtc, "input.ObservedUtc"); RequireText(input.RefreshRunId, "input.RefreshRunId");
        // All four timestamps arrive as text and are parsed into UTC values here, before any
        // ordering check is made.
        var periodStart = FinanceMetricCalculator.Utc(input.PeriodStartUtc, "input.PeriodStartUtc");
        var periodEnd = FinanceMetricCalculator.Utc(input.PeriodEndUtc, "input.PeriodEndUtc");
        var asOf = FinanceMetricCalculator.Utc(input.AsOfUtc, "input.AsOfUtc");
        var observed = FinanceMetricCalculator.Utc(input.ObservedUtc, "input.ObservedUtc");
        // An empty window (end equal to start) is allowed; only a reversed window or an as-of
        // before the start is rejected.
        if (periodEnd < periodStart) throw new ArgumentException("Metric period end precedes period start.", "input");
        if (asOf < periodStart) throw new ArgumentException("Metric as-of precedes period start.", "input");
        // The effective end is the earlier of period end and as-of: for a period Jan 1–Jan 31, an
        // as-of of Jan 20 gives Jan 20, while an as-of of Feb 5 gives Jan 31, so no metric sees
        // facts past the as-of time.
        var effectiveEnd = periodEnd <= asOf ? periodEnd : asOf;
        // Facts are normalized once against the effective end and the same set is shared by every
        // definition in the loop below.
        var facts = FinanceMetricCalculator.NormalizeFacts(input, effectiveEnd);
        var values = new List<OntologyMetricValue>();
        foreach (var definition in Definitions()) {
            // The effective end is passed as both period end and as-of, so the calculator never
            // sees the requested values, which survive only in the attributes.
            var result = FinanceMetricCalculator.Calculate(definition.MetricCode, input, facts, periodStart, effectiveEnd, effectiveEnd);
            // Negative sample sizes clamp to zero, and the expected size defaults to the sample
            // size and never falls below it: sample 8 with expected 10 gives 10, expected 5 gives
            // 8, and a null expected gives 8.
            int sampleSize = Math.Max(0, result.SampleSize);
            int expectedSampleSize = Math.Max(sampleSize, result.ExpectedSampleSize.GetValueOrDefault(sampleSize));
            double coverage = OntologyMath.Coverage(sampleSize, expectedSampleSize);
            string status = RuntimeStatus(result, definition, coverage);
            // A missing value forces "unavailable" whatever the result reported; otherwise the
            // result's own evidence status wins unless blank, in which case it is derived from the
            // runtime status.
            string evidenceStatus = result.Value.HasValue
                ? (String.IsNullOrWhiteSpace(result.EvidenceStatus) ? DefaultEvidenceStatus(status) : result.EvidenceStatus)
                : "unavailable";
            // The status factor is computed before confidence so that status "unavailable" yields
            // a zero factor; a missing value skips the call entirely and confidence is 0.0.
            double statusFactor = StatusConfidenceFactor(status, evidenceStatus);
            // Primitive observation count is not independent evidence. Do not reward
            // repeated evidence IDs merely by enlarging a denominator.
            double confidence = result.Value.HasValue ? OntologyMath.Confidence(sampleSize, coverage, 1.0, statusFactor) : 0.0;
            // Evidence IDs combine fact evidence with IDs carried in result attributes,
            // deduplicated and ordinally sorted.
            var evidenceIds = ResultEvidenceIds(result);
            // Ordinal sorted keys give a stable attribute order; requested as-of and period end
            // are kept here because the value's own period end and as-of hold the effective end.
            var attributes = new SortedDictionary<string, object>(StringComparer.Ordinal) {
                {"evidenceIds", evidenceIds}, {"expectedSampleSize", expectedSampleSize}, {"formula", Convert.ToString(definition.Definition["formula"], CultureInfo.InvariantCulture)}, {"grain", definition.Grain},
                {"observedUtc", observed.ToString("o", CultureInfo.InvariantCulture)}, {"refreshRunId", input.RefreshRunId}, {"runtimeStatusAuthority", "metric-result-v2"}, {"requestedAsOfUtc", asOf.ToString("o", CultureInfo.InvariantCulture)}, {"requestedPeriodEndUtc", periodEnd.ToString("o", CultureInfo.InvariantCulture)}, {"effectiveEndUtc", effectiveEnd.ToString("o", CultureInfo.InvariantCulture)}, {"resultClassification", status}
            };
            if (!String.IsNullOrWhiteSpace(result.Reason)) attributes["reason"] = result.Reason;
            // Result attributes are copied last, so a result key with the same name as a fixed
            // key, such as "formula" or "reason", replaces it.
            foreach (var pair in result.Attributes) attributes[pair.Key] = pair.Value;
            // PeriodEndUtc and AsOfUtc are both set to the effective end, and the evidence query
            // is built with the same three timestamps passed to the calculator.
            values.Add(new OntologyMetricValue {
                MetricCode = definition.MetricCode, CompanyId = input.CompanyId, EntityScope = input.EntityScope, PeriodStartUtc = periodStart, PeriodEndUtc = effectiveEnd, AsOfUtc = effectiveEnd,
                Value = result.Value, Unit = definition.Unit, CalculationVersion = definition.FormulaVersion, SampleSize = sampleSize, Coverage = coverage, Confidence = confidence,
                Status = status, EvidenceStatus = evidenceStatus,
                EvidenceQuery = BuildEvidenceQuery(input, definition.MetricCode, definition.FormulaVersion, periodStart, effectiveEnd, effectiveEnd),
                Attributes = attributes
            });
        }
        // Ordering by MetricCode alone is enough because every code in the catalogue is distinct
        // and each definition produces one value.
        values.Sort(CompareValues);
        return values;
    }

    /// <summary>
    /// Receivables family: every entry shares ArVersion and the customer/document/as-of grain;
    /// "exact" amounts, "calculated" ratios and cycles, and "estimated" collection forecasts set
    /// each definition's default ResultStatus.
    /// </summary>
    static void AddAr(IList<OntologyMetricDefinition> values) {
        Add(values, "ar.total_outstanding", "base-currency", "exact", ArVersion, "company/customer/document/base-currency/as-of", "sum authoritative open AR document base amount as-of");
        Add(values, "ar.overdue_ratio", "ratio", "calculated", ArVersion, "company/customer/document/base-currency/as-of", "overdue authoritative open AR amount / total authoritative open AR amount");
        Add(values, "ar.over_30_days", "base-currency", "exact", ArVersion, "company/customer/document/base-currency/as-of", "open AR amount more than 30 calendar days past due as-of");
        Add(values, "ar.over_60_days", "base-currency", "exact", ArVersion, "company/customer/document/base-currency/as-of", "open AR amount more than 60 calendar days past due as-of");
        Add(values, "ar.over_90_days", "base-currency", "exact", ArVersion, "company/customer/document/base-currency/as-of", "open AR amount more than 90 calendar days past due as-of");
        Add(values, "ar.expected_collection_7d", "base-currency", "estimated", ArVersion, "company/customer/document/base-currency/as-of", "open collectible amount expected within 7 days using entity payment behavior, due date, visible credits/disputes, and deterioration");
        Add(values, "ar.expected_collection_30d", "base-currency", "estimated", ArVersion, "company/customer/document/base-currency/as-of", "open collectible amount expected within 30 days using entity payment behavior, due date, visible credits/disputes, and deterioration");
        Add(values, "ar.unallocated_receipts", "base-currency", "exact", ArVersion, "company/customer/document/base-currency/as-of", "signed authoritative unallocated receipts and deposits less linked refunds");
        Add(values, "ar.collection_cycle", "days", "calculated", ArVersion, "company/customer/document/base-currency/as-of", "median individually validated authoritative linked customer payment date minus invoice date, with invalid observations reducing coverage");
    }
    /// <summary>
    /// Payables family mirroring the receivables set, with due-within-window buckets in place of
    /// past-due buckets and supplier in place of customer in the grain.
    /// </summary>
    static void AddAp(IList<OntologyMetricDefinition> values) {
        Add(values, "ap.total_outstanding", "base-currency", "exact", ApVersion, "company/supplier/document/base-currency/as-of", "sum authoritative open AP document base amount as-of");
        Add(values, "ap.overdue_ratio", "ratio", "calculated", ApVersion, "company/supplier/document/base-currency/as-of", "overdue authoritative open AP amount / total authoritative open AP amount");
        Add(values, "ap.due_7d", "base-currency", "exact", ApVersion, "company/supplier/document/base-currency/as-of", "open AP amount due on or before as-of plus 7 calendar days");
        Add(values, "ap.due_30d", "base-currency", "exact", ApVersion, "company/supplier/document/base-currency/as-of", "open AP amount due on or before as-of plus 30 calendar days");
        Add(values, "ap.unallocated_payments", "base-currency", "exact", ApVersion, "company/supplier/document/base-currency/as-of", "signed authoritative unallocated payments and deposits less linked refunds");
        Add(values, "ap.payment_cycle", "days", "calculated", ApVersion, "company/supplier/document/base-currency/as-of", "median individually validated authoritative linked supplier payment date minus invoice date, with invalid observations reducing coverage");
    }
    /// <summary>
    /// Cash family; the pressure formula combines the expected payments, expected receipts and
    /// known balance metrics of the same family, and the conversion-cycle formula refers to an
    /// upstream inventory-days metric.
    /// </summary>
    static void AddCash(IList<OntologyMetricDefinition> values) {
        Add(values, "cash.known_bank_cash_balance", "base-currency", "exact", CashVersion, "company/base-currency/as-of/forecast-window", "latest authoritative base-currency balance for each known bank/cash account");
        Add(values, "cash.expected_receipts", "base-currency", "estimated", CashVersion, "company/base-currency/as-of/forecast-window", "30-day entity-specific expected AR collections plus conflict-checked, economic-effect-deduplicated approved receipt commitments");
        Add(values, "cash.expected_payments", "base-currency", "estimated", CashVersion, "company/base-currency/as-of/forecast-window", "30-day entity-specific expected AP payments plus conflict-checked, economic-effect-deduplicated approved payment commitments");
        Add(values, "cash.working_capital_pressure", "base-currency", "estimated", CashVersion, "company/base-currency/as-of/forecast-window", "expected 30-day payments minus receipts minus known bank/cash balance");
        Add(values, "cash.cash_conversion_cycle", "days", "calculated", CashVersion, "company/base-currency/as-of/forecast-window", "current approved upstream inventory-days metric plus AR collection cycle minus AP payment cycle, propagating weakest status and coverage");
    }
    /// <summary>
    /// General-ledger family; all entries are counts, ratios or a balance trend at the
    /// account/document/actor period grain, and Add gives this family the review-only policy text.
    /// </summary>
    static void AddGl(IList<OntologyMetricDefinition> values) {
        Add(values, "gl.account_balance_trend", "base-currency", "calculated", GlVersion, "company/account/document/actor/base-currency/period", "authoritative closing account balance snapshot minus authoritative opening account balance snapshot");
        Add(values, "gl.unusual_posting_amount_count", "count", "calculated", GlVersion, "company/account/document/actor/base-currency/period", "posting count above median absolute amount plus three median absolute deviations");
        Add(values, "gl.unusual_posting_frequency_count", "count", "calculated", GlVersion, "company/account/document/actor/base-currency/period", "account-day groups above an account-specific historical P90 threshold when at least ten account-day observations exist");
        Add(values, "gl.unexpected_combination_count", "count", "calculated", GlVersion, "company/account/document/actor/base-currency/period", "postings explicitly marked unexpected by an authoritative account-party/document rule");
        Add(values, "gl.suspense_persistence_count", "count", "calculated", GlVersion, "company/account/document/actor/base-currency/period", "all unresolved suspense/temporary postings older than 30 days as-of, using only reversal/resolution evidence on or after the original and through effective end");
        Add(values, "gl.duplicate_pattern_count", "count", "calculated", GlVersion, "company/account/document/actor/base-currency/period", "extra postings sharing account, document date, reference, and signed amount");
        Add(values, "gl.late_posting_count", "count", "calculated", GlVersion, "company/account/document/actor/base-currency/period", "postings recorded more than seven days after document date");
        Add(values, "gl.backdated_entry_count", "count", "calculated", GlVersion, "company/account/document/actor/base-currency/period", "postings in-period with document date before the metric period");
        Add(values, "gl.journal_concentration", "ratio", "calculated", GlVersion, "company/account/document/actor/base-currency/period", "largest actor absolute posting amount / total absolute posting amount");
        Add(values, "gl.reversal_rate", "ratio", "calculated", GlVersion, "company/account/document/actor/base-currency/period", "in-period verified reversal postings / all in-period GL postings, with originals resolved from history through effective end");
    }
    /// <summary>
    /// Project family at the project/customer/supplier/item/account grain; margin is the one ratio
    /// and is the only entry whose formula text mentions becoming estimated.
    /// </summary>
    static void AddProject(IList<OntologyMetricDefinition> values) {
        Add(values, "project.revenue", "base-currency", "exact", ProjectVersion, "company/project/customer/supplier/item/account/base-currency/period", "signed project revenue including explicit unassigned project-required transactions");
        Add(values, "project.direct_cost", "base-currency", "exact", ProjectVersion, "company/project/customer/supplier/item/account/base-currency/period", "verified signed project direct cost");
        Add(values, "project.margin", "ratio", "calculated", ProjectVersion, "company/project/customer/supplier/item/account/base-currency/period", "covered project revenue less verified direct cost / covered project revenue; estimated when cost coverage is incomplete");
        Add(values, "project.purchases", "base-currency", "exact", ProjectVersion, "company/project/customer/supplier/item/account/base-currency/period", "signed project purchase amount");
        Add(values, "project.stock_usage", "base-currency", "exact", ProjectVersion, "company/project/customer/supplier/item/account/base-currency/period", "verified signed project stock usage cost");
        Add(values, "project.ar_outstanding", "base-currency", "exact", ProjectVersion, "company/project/customer/supplier/item/account/base-currency/period", "authoritative open AR assigned to project");
        Add(values, "project.ap_outstanding", "base-currency", "exact", ProjectVersion, "company/project/customer/supplier/item/account/base-currency/period", "authoritative open AP assigned to project");
        Add(values, "project.unassigned_usage", "base-currency", "exact", ProjectVersion, "company/project/customer/supplier/item/account/base-currency/period", "known absolute amount of project-required transactions with no assignment, assessed across all required candidates with failures reducing coverage");
    }
    /// <summary>
    /// Tax family; the einvoice, gst and sst codes are grouped here and versioned with TaxVersion,
    /// though Add derives their family from their own prefixes.
    /// </summary>
    static void AddTax(IList<OntologyMetricDefinition> values) {
        Add(values, "tax.code_usage_count", "count", "exact", TaxVersion, "company/tax-code/tax-entity/document/processor/period", "distinct observed tax codes on authoritative tax documents");
        Add(values, "tax.code_inconsistency_count", "count", "calculated", TaxVersion, "company/tax-code/tax-entity/document/processor/period", "documents with explicit inconsistent tax-code treatment or missing expected tax code");
        Add(values, "tax.entity_completeness", "ratio", "calculated", TaxVersion, "company/tax-code/tax-entity/document/processor/period", "parties with observed tax entity / parties assessed by authoritative tax setup evidence");
        Add(values, "tax.taxable_document_exception_count", "count", "calculated", TaxVersion, "company/tax-code/tax-entity/document/processor/period", "tax-expected documents without an observed tax code");
        Add(values, "einvoice.submission_count", "count", "exact", TaxVersion, "company/tax-code/tax-entity/document/processor/period", "authoritative e-Invoice submitted statuses");
        Add(values, "einvoice.rejection_count", "count", "exact", TaxVersion, "company/tax-code/tax-entity/document/processor/period", "authoritative e-Invoice rejected statuses");
        Add(values, "einvoice.cancellation_count", "count", "exact", TaxVersion, "company/tax-code/tax-entity/document/processor/period", "authoritative e-Invoice cancelled statuses");
        // Boolean-unit metrics whose formula text describes a value of one only when the stated
        // proof exists.
        Add(values, "gst.processor_proven", "boolean", "exact", TaxVersion, "company/tax-code/tax-entity/document/processor/period", "one only when a completed GST processor record has verified source proof");
        Add(values, "gst.payment_proven", "boolean", "exact", TaxVersion, "company/tax-code/tax-entity/document/processor/period", "one only when a GST payment record has verified source proof");
        Add(values, "sst.processor_proven", "boolean", "exact", TaxVersion, "company/tax-code/tax-entity/document/processor/period", "one only when a completed SST processor record has verified source proof");
        Add(values, "sst.payment_proven", "boolean", "exact", TaxVersion, "company/tax-code/tax-entity/document/processor/period", "one only when an SST payment record has verified source proof");
    }
    /// <summary>
    /// Every code must contain a '.', because the family is the prefix before the first dot; a code
    /// without one makes IndexOf return -1 and Substring throw.
    /// </summary>
    static void Add(IList<OntologyMetricDefinition> values, string code, string unit, string status, string version, string grain, string formula) {
        string family = code.Substring(0, code.IndexOf('.'));
        // DisplayName only swaps dots for spaces ("ar.over_30_days" becomes "ar over_30_days"),
        // and required evidence is named from the family, e.g. "local-ar-fact".
        values.Add(new OntologyMetricDefinition {
            MetricCode = code, DisplayName = code.Replace('.', ' '), Grain = grain, Unit = unit, FormulaVersion = version,
            MinimumSampleSize = 1, RequiredEvidence = new List<string> {"local-" + family + "-fact"}, ResultStatus = status,
            Definition = new SortedDictionary<string, object>(StringComparer.Ordinal) {
                {"formula", formula}, {"asOfPolicy", "caller-supplied UTC; no formula reads the current clock"},
                {"comparability", "money requires explicit company base currency; no FX, bank truth, tax rule, or missing amount is inferred"},
                {"reviewPolicy", family == "gl" ? "unusual evidence requests review and is never fraud evidence" : (family == "tax" || family == "einvoice" ? "compliance alert only; never a legal conclusion" : "evidence-backed metric")},
                {"signedEffects", "cancelled/voided records are excluded; signed linked credits, refunds, reversals, and adjustments contribute once"}
            }
        });
    }
    /// <summary>
    /// Fixes the namespace to the local finance namespace and takes company, scope and refresh run
    /// from the input.
    /// </summary>
    internal static string BuildEvidenceQuery(OntologyFinanceInput input, string metricCode, string formulaVersion, DateTime periodStartUtc, DateTime periodEndUtc, DateTime asOfUtc) {
        return BuildEvidenceQuery("local://ontology/finance", input.CompanyId, input.EntityScope, metricCode, formulaVersion, periodStartUtc, periodEndUtc, asOfUtc, input.RefreshRunId);
    }
    /// <summary>
    /// Only query parameter values are percent-escaped; namespace and metric code are concatenated
    /// as given. Timestamps use the round-trip "o" format, so their colons are escaped as %3A, and
    /// a null argument would make EscapeDataString throw.
    /// </summary>
    internal static string BuildEvidenceQuery(string evidenceNamespace, string companyId, string entityScope, string metricCode, string formulaVersion, DateTime periodStartUtc, DateTime periodEndUtc, DateTime asOfUtc, string refreshRunId) {
        return evidenceNamespace + "/" + metricCode +
            "?companyId=" + Uri.EscapeDataString(companyId) +
            "&scope=" + Uri.EscapeDataString(entityScope) +
            "&periodStart=" + Uri.EscapeDataString(periodStartUtc.ToString("o", CultureInfo.InvariantCulture)) +
            "&periodEnd=" + Uri.EscapeDataString(periodEndUtc.ToString("o", CultureInfo.InvariantCulture)) +
            "&asOf=" + Uri.EscapeDataString(asOfUtc.ToString("o", CultureInfo.InvariantCulture)) +
            "&version=" + Uri.EscapeDataString(formulaVersion) +
            "&refreshRunId=" + Uri.EscapeDataString(refreshRunId);
    }
    /// <summary>
    /// Precedence: no value gives "unavailable", then the result's Status, then its Classification,
    /// then coverage below 1.0 gives "partial", and only a fully covered, unclassified result takes
    /// the definition's default, e.g. "exact".
    /// </summary>
    static string RuntimeStatus(FinanceMetricResult result, OntologyMetricDefinition definition, double coverage) {
        if (!result.Value.HasValue) return "unavailable";
        if (!String.IsNullOrWhiteSpace(result.Status)) return result.Status;
        if (!String.IsNullOrWhiteSpace(result.Classification)) return result.Classification;
        if (coverage < 1.0) return "partial";
        return definition.ResultStatus;
    }
    /// <summary>
    /// Maps a runtime status to a default evidence status; "exact" becomes "verified", "estimated"
    /// becomes "provisional", and "calculated" or any unrecognized status falls through to
    /// "reconciled".
    /// </summary>
    static string DefaultEvidenceStatus(string resultStatus) {
        if (resultStatus == "unavailable") return "unavailable";
        if (resultStatus == "partial") return "partial";
        if (resultStatus == "requires_review") return "requires_review";
        if (resultStatus == "exact") return "verified";
        if (resultStatus == "estimated") return "provisional";
        return "reconciled";
    }
    /// <summary>
    /// Status is checked before evidence status, so evidence status matters only for statuses not
    /// named here: "exact" with "verified" gives 1.0, and "calculated" with "reconciled" gives
    /// 0.95.
    /// </summary>
    static double StatusConfidenceFactor(string status, string evidenceStatus) {
        if (status == "unavailable") return 0.0;
        if (status == "partial") return 0.65;
        if (status == "requires_review") return 0.75;
        if (status == "estimated") return 0.70;
        if (evidenceStatus == "verified") return 1.0;
        return 0.95;
    }
    /// <summary>
    /// Starts from the calculator's fact evidence, then adds IDs from three known attribute keys;
    /// values that are not string sequences are skipped, blank IDs are dropped, and the SortedSet
    /// removes duplicates.
    /// </summary>
    static IList<string> ResultEvidenceIds(FinanceMetricResult result) {
        var ids = new SortedSet<string>(FinanceMetricCalculator.EvidenceIds(result.Facts), StringComparer.Ordinal);
        foreach (var key in new[] {"sourceAuthorityEvidenceIds", "inventoryDaysEvidenceIds", "linkedEffectEvidenceIds"}) {
            object value;
            if (!result.Attributes.TryGetValue(key, out value)) continue;
            var values = value as IEnumerable<string>;
            if (values == null) continue;
            foreach (var id in values) if (!String.IsNullOrWhiteSpace(id)) ids.Add(id);
        }
        return new List<string>(ids);
    }
    /// <summary>
    /// Ordinal code order, with FormulaVersion breaking ties when the same code appears under two
    /// versions.
    /// </summary>
    static int CompareDefinitions(OntologyMetricDefinition left, OntologyMetricDefinition right) {
        int value = StringComparer.Ordinal.Compare(left.MetricCode, right.MetricCode);
        return value == 0 ? StringComparer.Ordinal.Compare(left.FormulaVersion, right.FormulaVersion) : value;
    }
    /// <summary>
    /// Compares by code only; used for values, whose codes are already distinct.
    /// </summary>
    static int CompareValues(OntologyMetricValue left, OntologyMetricValue right) {
        return StringComparer.Ordinal.Compare(left.MetricCode, right.MetricCode);
    }
    /// <summary>
    /// Throws with the supplied name as the parameter name, so the message points to the offending
    /// input field.
    /// </summary>
    static void RequireText(string value, string name) { if (String.IsNullOrWhiteSpace(value)) throw new ArgumentException("A non-empty value is required.", name); }
}

/// <summary>
/// Caller snapshot for Calculate; timestamps are held as text and parsed into UTC there, and the
/// facts, source authorities and inventory-days authority travel with it to the calculator.
/// </summary>
internal sealed class OntologyFinanceInput {
    public string CompanyId, EntityScope, BaseCurrency, PeriodStartUtc, PeriodEndUtc, AsOfUtc, ObservedUtc, RefreshRunId;
    public int ExpectedSampleSize;
    public decimal? InventoryDays;
    public bool PayrollCommitmentsAvailable, LoanCommitmentsAvailable, TaxCommitmentsAvailable, ExternalBankCommitmentsAvailable, ProjectAccountingEnabled;
    public IList<OntologyFinanceFact> Facts;
    public IList<OntologySourceAuthority> SourceAuthorities;
    public OntologyMetricAuthority InventoryDaysAuthority;
}

/// <summary>
/// One source's completeness and authority flags, with its snapshot time and supporting evidence
/// IDs, carried in the input's SourceAuthorities list.
/// </summary>
internal sealed class OntologySourceAuthority {
    public string CompanyId, SourceCode;
    public bool Complete, Authoritative;
    public DateTime SnapshotUtc;
    public IList<string> EvidenceIds;
}

/// <summary>
/// An upstream metric result with its own scope, period, sample, coverage, status and evidence,
/// supplied through the input's InventoryDaysAuthority field.
/// </summary>
internal sealed class OntologyMetricAuthority {
    public string CompanyId, MetricCode, EntityScope, EvidenceNamespace, EvidenceQuery, RefreshRunId, Unit, CalculationVersion, Status;
    public decimal? Value;
    public DateTime PeriodStartUtc, PeriodEndUtc, AsOfUtc;
    public int SampleSize, ExpectedSampleSize;
    public double Coverage;
    public bool Authoritative;
    public IList<string> EvidenceIds;
}

/// <summary>
/// One raw finance observation; dates stay as text and amounts are nullable decimals, so a missing
/// amount is distinguishable from zero.
/// </summary>
internal sealed class OntologyFinanceFact {
    public string FactId, CompanyId, Type, EntityId, ItemId, ProjectId, AccountNo, DocumentType, DocumentId, LinkedDocumentId;
    public string Reference, ActorId, Currency, BaseCurrency, TaxCode, TaxEntityId, EinvoiceStatus, ProcessorType, ProcessorStatus, PaymentStatus, ReversalOfFactId, BalanceSnapshotRole, ResolutionOfFactId, EconomicEffectId, OpenAmountBasis, DetailId, CoveredRevenueDocumentId, CoveredRevenueDetailId;
    public string DateUtc, InvoiceDateUtc, DueDateUtc, PaymentDateUtc, DocumentDateUtc, PostingDateUtc, ApprovedCommitmentDateUtc;
    public decimal? BaseAmount, OpenAmount, AllocatedAmount, VisibleCreditAdjustmentAmount, DisputedAmount;
    public bool Authoritative, Linked, Approved, CostVerified, ProjectRequired, ExpectedCombination, CombinationAuthority, SuspenseAccount, TaxExpected, TaxCodeConsistent, TaxCodeConsistencyObserved, TaxAuthorityObserved;
    public bool ProofVerified, LinkedOpenEffectsComplete, CoverageAuthority, BalanceAuthority, ResolutionAuthority, Cancelled, Voided;
    public IList<string> EvidenceIds;
}

/// <summary>
/// Raw per-metric output from the calculator; Facts and Attributes start as empty collections,
/// which Calculate and ResultEvidenceIds enumerate and query without null checks.
/// </summary>
internal sealed class FinanceMetricResult {
    public decimal? Value;
    public int SampleSize;
    public int? ExpectedSampleSize;
    public string Reason, EvidenceStatus, Classification, Status;
    public IList<OntologyFinanceFact> Facts = new List<OntologyFinanceFact>();
    public IDictionary<string, object> Attributes = new SortedDictionary<string, object>(StringComparer.Ordinal);
}

/// <summary>
/// Outcome of an open-amount authority check: validity, counts of economic effects, copies and
/// documents, per-key amounts and the facts behind any conflicts.
/// </summary>
internal sealed class OpenAmountAuthorityResult {
    public bool IsValid;
    public int EconomicEffectCount, EquivalentCopyCount, ComparableDocumentCount, ExpectedDocumentCount;
    public string Reason;
    public IDictionary<string, decimal> Amounts = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
    public IList<OntologyFinanceFact> EvidenceFacts = new List<OntologyFinanceFact>();
    public List<OntologyFinanceFact> ConflictFacts = new List<OntologyFinanceFact>();
    public IList<string> ConflictingEconomicEffectIds = new List<string>();
    public IDictionary<string, string> OpenAmountBasisAuthority = new SortedDictionary<string, string>(StringComparer.Ordinal);
}

/// <summary>
/// A stored metric value with a business exposure figure, used as current input to finding
/// requests.
/// </summary>
internal sealed class OntologyMetricSnapshot {
    public string MetricCode, EntityScope, Status, CalculationVersion;
    public DateTime PeriodStartUtc, PeriodEndUtc;
    public decimal? Value;
    public double Coverage, Confidence;
    public int SampleSize;
    public decimal BusinessExposure;
    public IList<string> EvidenceIds = new List<string>();
}

/// <summary>
/// A possible root cause with its own status, confidence and whether a document chain proves it.
/// </summary>
internal sealed class OntologyRootCauseCandidate {
    public string Candidate, Status;
    public double Confidence;
    public bool ProvenByDocumentChain;
    public IList<string> EvidenceIds = new List<string>();
}

/// <summary>
/// Finding request with defaults of six samples, a 0.05 relative change (5%) and an exposure of
/// 100; list fields start empty rather than null.
/// </summary>
internal sealed class OntologyFindingRequest {
    public string CompanyId;
    public DateTime AsOfUtc;
    public int MinimumSampleSize = 6;
    public decimal MinimumRelativeChange = 0.05m, MinimumExposure = 100m;
    public IList<OntologyMetricSnapshot> Current = new List<OntologyMetricSnapshot>();
    public IList<OntologyBaselineRecord> Baselines = new List<OntologyBaselineRecord>();
    public IList<OntologyFindingRecord> PreviousFindings = new List<OntologyFindingRecord>();
    public IList<OntologyRootCauseCandidate> RootCauseCandidates = new List<OntologyRootCauseCandidate>();
}

/// <summary>
/// One metric's contribution to a health score: raw value, transformed score, weight and coverage.
/// </summary>
internal sealed class OntologyHealthComponent {
    public string MetricCode, Status, CalculationVersion;
    public decimal? RawValue, TransformedScore;
    public decimal Weight;
    public double Coverage;
}

/// <summary>
/// A category health score built from weighted components, with its own status, coverage,
/// confidence and an improvement suggestion.
/// </summary>
internal sealed class OntologyHealthScore {
    public string Category;
    public decimal? Score;
    public string Status, CalculationVersion, RecommendedImprovement;
    public double Coverage, Confidence;
    public IList<OntologyHealthComponent> Components = new List<OntologyHealthComponent>();
}
