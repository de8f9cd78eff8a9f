/*
 * Computes receivable, payable and cash metrics from a list of finance facts as of one instant,
 * and returns each as a FinanceMetricResult holding either a value or an unavailable reason, plus
 * population counts, statuses and provenance attributes. NormalizeFacts filters raw input down to
 * one company, one scope and one copy per identity, and Calculate then routes a metric code to the
 * AR, AP or cash branch by its prefix. Metrics over open documents first go through
 * ResolveOpenAmounts, which settles one base-currency open amount per document. Cash forecasts
 * chain ExpectedOpen, ApplyOpenAuthority, AddCommitments and MarkCashCoverage, passing data
 * forward through each result's Attributes dictionary, so that order matters. FactIdentity sets
 * the ordering and dedup key everywhere, which keeps output lists stable whatever order the input
 * arrives in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Declares no fields. All state travels through the arguments and through the FinanceMetricResult
/// objects and their Attributes dictionaries that the methods build and pass along.
/// </summary>
internal static class FinanceMetricCalculator
{
    /// <summary>
    /// Returns the input facts that survive, in CompareFacts order. It skips null, cancelled or
    /// voided facts, facts for another company, facts outside EntityScope, facts dated after
    /// asOfUtc and later copies of an identity already kept.
    /// </summary>
    public static List<OntologyFinanceFact> NormalizeFacts(OntologyFinanceInput input, DateTime asOfUtc)
    {
        var normalized = new List<OntologyFinanceFact>();
        // Ordinal set of FactIdentity keys, used to drop repeated facts; a fact with an explicit
        // FactId is matched on that id alone.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // A null fact list yields an empty list rather than an exception.
        if (input.Facts == null) return normalized;
        var ordered = new List<OntologyFinanceFact>(System.Linq.Enumerable.Where(input.Facts, value => value != null));
        // Sorting before dedup makes the kept copy independent of input order. Facts with the same
        // identity sit next to each other and are ranked by Type and then DocumentId, and the
        // first of them wins.
        ordered.Sort(CompareFacts);
        foreach (var fact in ordered)
        {
            if (fact.Cancelled || fact.Voided)
                continue;
            if (!string.Equals(fact.CompanyId, input.CompanyId, StringComparison.Ordinal))
                continue;
            if (!AppliesScope(fact, input.EntityScope))
                continue;
            // FactUtc throws ArgumentException when the chosen date is missing or unparseable, so
            // one such fact stops the whole normalization.
            var factUtc = FactUtc(fact);
            // Only strictly later facts are dropped; a fact stamped exactly at asOfUtc is kept.
            if (factUtc > asOfUtc)
                continue;
            var identity = FactIdentity(fact);
            // HashSet.Add returns false for an identity already seen, so only the first sorted
            // copy is added.
            if (!seen.Add(identity))
                continue;
            normalized.Add(fact);
        }
        return normalized;
    }

    /// <summary>
    /// Routes on the ordinal, case-sensitive prefix of code. Any code that does not start with
    /// "ar.", "ap." or "cash." goes to FinanceControlMetricCalculator with the same arguments.
    /// </summary>
    public static FinanceMetricResult Calculate(string code, OntologyFinanceInput input, IList<OntologyFinanceFact> facts, DateTime periodStartUtc, DateTime periodEndUtc, DateTime asOfUtc)
    {
        if (code.StartsWith("ar.", StringComparison.Ordinal)) return CalculateAr(code, input, facts, periodStartUtc, periodEndUtc, asOfUtc);
        if (code.StartsWith("ap.", StringComparison.Ordinal)) return CalculateAp(code, input, facts, periodStartUtc, periodEndUtc, asOfUtc);
        if (code.StartsWith("cash.", StringComparison.Ordinal)) return CalculateCash(code, input, facts, periodStartUtc, periodEndUtc, asOfUtc);
        return FinanceControlMetricCalculator.Calculate(code, input, facts, periodStartUtc, periodEndUtc, asOfUtc);
    }

    /// <summary>
    /// Parses value with the invariant culture. A timestamp without an offset is taken as UTC, and
    /// one with an offset is shifted to UTC. On failure it throws ArgumentException with name as
    /// the parameter name, which callers use to tell which field was bad.
    /// </summary>
    public static DateTime Utc(string value, string name)
    {
        DateTime parsed;
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
            throw new ArgumentException("A valid UTC timestamp is required.", name);
        // With AdjustToUniversal the parsed Kind is already Utc, so this call returns the value
        // unchanged.
        return parsed.ToUniversalTime();
    }

    /// <summary>
    /// The date that places a fact in time. A "gl-posting" fact that has a posting date uses that
    /// date; every other fact uses DateUtc, and both paths throw if the chosen string does not
    /// parse.
    /// </summary>
    public static DateTime FactUtc(OntologyFinanceFact fact)
    {
        if (string.Equals(fact.Type, "gl-posting", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(fact.PostingDateUtc))
            return Utc(fact.PostingDateUtc, "fact.PostingDateUtc");
        return Utc(fact.DateUtc, "fact.DateUtc");
    }

    public static bool InPeriod(OntologyFinanceFact fact, DateTime startUtc, DateTime endUtc, DateTime asOfUtc)
    {
        var value = FactUtc(fact);
        // Both period bounds are inclusive, and asOfUtc caps the window as well, so a period
        // ending after asOfUtc is cut short at asOfUtc.
        return value >= startUtc && value <= endUtc && value <= asOfUtc;
    }

    /// <summary>
    /// Collects the evidence ids of all facts into one ordinal, sorted, duplicate-free list,
    /// skipping null facts, null id lists and blank ids. A null input gives an empty list.
    /// </summary>
    public static IList<string> EvidenceIds(IList<OntologyFinanceFact> facts)
    {
        var ids = new SortedSet<string>(StringComparer.Ordinal);
        if (facts == null) return new List<string>(ids);
        foreach (var fact in facts)
            if (fact != null && fact.EvidenceIds != null) foreach (var id in fact.EvidenceIds) if (!string.IsNullOrWhiteSpace(id)) ids.Add(id);
        return new List<string>(ids);
    }

    /// <summary>
    /// Stable text key for a fact. A non-blank FactId is used as it stands. Without one, a
    /// "fallback:" key is built from the fact's fields, canonical dates and amounts, a flag string
    /// and its sorted evidence ids, so two facts get the same key only when all of these agree.
    /// </summary>
    internal static string FactIdentity(OntologyFinanceFact fact)
    {
        // Gives null a fixed key so ordering and grouping code can run over lists that still hold
        // nulls.
        if (fact == null) return "fallback:null";
        // With an explicit FactId nothing else is compared, so two facts sharing a FactId dedup to
        // one even when their amounts differ.
        if (!string.IsNullOrWhiteSpace(fact.FactId)) return fact.FactId;
        // Field order is part of the key. Adding, removing or reordering an AppendIdentity call
        // changes every fallback identity, and with it sort order and dedup results.
        var builder = new System.Text.StringBuilder("fallback:");
        AppendIdentity(builder, fact.CompanyId); AppendIdentity(builder, fact.Type); AppendIdentity(builder, fact.EntityId);
        AppendIdentity(builder, fact.ItemId); AppendIdentity(builder, fact.ProjectId); AppendIdentity(builder, fact.AccountNo);
        AppendIdentity(builder, fact.DocumentType); AppendIdentity(builder, fact.DocumentId); AppendIdentity(builder, fact.LinkedDocumentId);
        AppendIdentity(builder, fact.Reference); AppendIdentity(builder, fact.ActorId); AppendIdentity(builder, fact.Currency);
        AppendIdentity(builder, fact.BaseCurrency); AppendIdentity(builder, fact.TaxCode); AppendIdentity(builder, fact.TaxEntityId);
        AppendIdentity(builder, fact.EinvoiceStatus); AppendIdentity(builder, fact.ProcessorType); AppendIdentity(builder, fact.ProcessorStatus);
        AppendIdentity(builder, fact.PaymentStatus); AppendIdentity(builder, fact.ReversalOfFactId); AppendIdentity(builder, fact.BalanceSnapshotRole);
        AppendIdentity(builder, fact.ResolutionOfFactId); AppendIdentity(builder, fact.EconomicEffectId); AppendIdentity(builder, fact.OpenAmountBasis);
        AppendIdentity(builder, fact.DetailId);
        AppendIdentity(builder, fact.CoveredRevenueDocumentId);
        AppendIdentity(builder, fact.CoveredRevenueDetailId);
        // Dates are canonicalized first, so the same instant written in two formats or offsets
        // yields the same key.
        AppendIdentity(builder, CanonicalIdentityDate(fact.DateUtc)); AppendIdentity(builder, CanonicalIdentityDate(fact.InvoiceDateUtc));
        AppendIdentity(builder, CanonicalIdentityDate(fact.DueDateUtc)); AppendIdentity(builder, CanonicalIdentityDate(fact.PaymentDateUtc));
        AppendIdentity(builder, CanonicalIdentityDate(fact.DocumentDateUtc)); AppendIdentity(builder, CanonicalIdentityDate(fact.PostingDateUtc));
        AppendIdentity(builder, CanonicalIdentityDate(fact.ApprovedCommitmentDateUtc));
        // Nullable amounts become invariant G29 text, and a missing amount becomes an empty field.
        AppendIdentity(builder, IdentityDecimal(fact.BaseAmount)); AppendIdentity(builder, IdentityDecimal(fact.OpenAmount)); AppendIdentity(builder, IdentityDecimal(fact.AllocatedAmount));
        AppendIdentity(builder, IdentityDecimal(fact.VisibleCreditAdjustmentAmount));
        AppendIdentity(builder, IdentityDecimal(fact.DisputedAmount));
        // All boolean flags are folded into one field, so facts that differ only in a flag still
        // get different keys.
        AppendIdentity(builder, IdentityBooleans(fact));
        // Null ids are dropped and the rest sorted ordinally, so evidence order in the source does
        // not change the key. Blank but non-null ids are kept.
        var evidence = fact.EvidenceIds == null ? Enumerable.Empty<string>() : Enumerable.Where(fact.EvidenceIds, item => item != null).OrderBy(item => item, StringComparer.Ordinal);
        foreach (var item in evidence) AppendIdentity(builder, item);
        return builder.ToString();
    }

    /// <summary>
    /// Writes length, colon, text and semicolon. The length prefix keeps the key unambiguous:
    /// fields "ab" and "c" give "2:ab;1:c;" while "a" and "bc" give "1:a;2:bc;". A null and an
    /// empty string both write "0:;".
    /// </summary>
    private static void AppendIdentity(System.Text.StringBuilder target, string value)
    {
        var text = value ?? string.Empty;
        target.Append(text.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(text).Append(';');
    }

    /// <summary>
    /// Blank gives an empty field. A parseable date gives its UTC round-trip ("o") text. An
    /// unparseable one is kept trimmed rather than rejected, so building the identity never throws
    /// on a bad date.
    /// </summary>
    private static string CanonicalIdentityDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        DateTime parsed;
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)
            ? parsed.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)
            : value.Trim();
    }

    private static string IdentityDecimal(decimal? value)
    {
        // G29 drops trailing zeros, so 1.50m and 1.5m both write "1.5" and equal amounts at
        // different scales share an identity.
        return value.HasValue ? value.Value.ToString("G29", CultureInfo.InvariantCulture) : string.Empty;
    }

    /// <summary>
    /// Writes one '0' or '1' per flag in a fixed order, 19 characters in all. The order must stay
    /// fixed for keys to stay comparable.
    /// </summary>
    private static string IdentityBooleans(OntologyFinanceFact fact)
    {
        var flags = new[] { fact.Authoritative, fact.Linked, fact.Approved, fact.CostVerified, fact.ProjectRequired, fact.ExpectedCombination, fact.CombinationAuthority, fact.SuspenseAccount, fact.TaxExpected, fact.TaxCodeConsistent, fact.TaxCodeConsistencyObserved, fact.TaxAuthorityObserved, fact.ProofVerified, fact.LinkedOpenEffectsComplete, fact.CoverageAuthority, fact.BalanceAuthority, fact.ResolutionAuthority, fact.Cancelled, fact.Voided };
        return string.Concat(flags.Select(item => item ? "1" : "0"));
    }

    /// <summary>
    /// Builds a result with no value and all three status fields set to "unavailable". SampleSize
    /// is the fact count, and Facts is a new list holding the given facts, or an empty list when
    /// facts is null.
    /// </summary>
    internal static FinanceMetricResult Unavailable(string reason, IList<OntologyFinanceFact> facts)
    {
        return new FinanceMetricResult { Value = null, SampleSize = facts == null ? 0 : facts.Count, Facts = facts == null ? new List<OntologyFinanceFact>() : new List<OntologyFinanceFact>(facts), Reason = reason, Status = "unavailable", Classification = "unavailable", EvidenceStatus = "unavailable" };
    }

    /// <summary>
    /// Builds a valued result whose Facts is a new list of the given facts. Status, EvidenceStatus
    /// and the population are left for the caller to set.
    /// </summary>
    internal static FinanceMetricResult Result(decimal value, IList<OntologyFinanceFact> facts)
    {
        return new FinanceMetricResult { Value = value, SampleSize = facts == null ? 0 : facts.Count, Facts = facts == null ? new List<OntologyFinanceFact>() : new List<OntologyFinanceFact>(facts) };
    }

    /// <summary>
    /// Sets the observed and expected counts with two rules: neither is below zero, and expected is
    /// never below observed. For example, observed 3 and expected 2 store 3 and 3, and observed -1
    /// and expected 4 store 0 and 4.
    /// </summary>
    internal static void SetPopulation(FinanceMetricResult result, int observed, int expected)
    {
        result.SampleSize = Math.Max(0, observed);
        result.ExpectedSampleSize = Math.Max(result.SampleSize, expected);
    }

    /// <summary>
    /// A valued result whose expected population equals the fact count, marked "exact". It is used
    /// where every fact in scope contributed.
    /// </summary>
    internal static FinanceMetricResult ExactPopulation(decimal value, IList<OntologyFinanceFact> facts)
    {
        var result = Result(value, facts);
        SetPopulation(result, facts == null ? 0 : facts.Count, facts == null ? 0 : facts.Count);
        result.Status = "exact";
        return result;
    }

    /// <summary>
    /// Gives each open document one base-currency open amount. A "net-after-linked-effects" row is
    /// used as stated. A "gross-before-linked-effects" row is reduced by linked allocations and
    /// adjusted by linked credit adjustments whose type carries the given prefix. IsValid is set
    /// only when there are no conflicting effect copies, no unauthorised effects and no negative
    /// result; even when invalid, the counts and Amounts gathered so far are kept for reporting.
    /// </summary>
    internal static OpenAmountAuthorityResult ResolveOpenAmounts(IList<OntologyFinanceFact> open, IList<OntologyFinanceFact> facts, string baseCurrency, string prefix)
    {
        var result = new OpenAmountAuthorityResult();
        // The open rows go in first, so even an early failure reports the documents that were
        // checked.
        result.EvidenceFacts = open.OrderBy(FactIdentity, StringComparer.Ordinal).ToList();
        // Counts documents, not rows. A blank DocumentId counts once per row through its fact
        // identity, so rows with ids A, A and blank give 2.
        result.ExpectedDocumentCount = open.Select(value => string.IsNullOrWhiteSpace(value.DocumentId) ? "missing:" + FactIdentity(value) : value.DocumentId)
            .Distinct(StringComparer.Ordinal).Count();
        string reason;
        // All open rows must be authoritative, in the base currency and carry a non-negative
        // OpenAmount. Otherwise the result returns at once with no amounts.
        if (!ValidMoney(open, baseCurrency, true, out reason)) { result.Reason = reason; return result; }

        var gross = new HashSet<string>(StringComparer.Ordinal);
        var documents = new HashSet<string>(StringComparer.Ordinal);
        var netEffectDocuments = new List<OntologyFinanceFact>();
        foreach (var row in open)
        {
            // Effects are matched by LinkedDocumentId, so a row with no DocumentId cannot be
            // reconciled.
            if (string.IsNullOrWhiteSpace(row.DocumentId)) { result.Reason = "Open document identity is required for linked amount authority."; return result; }
            // Two open rows for one document would make it ambiguous which amount effects apply
            // to.
            if (!documents.Add(row.DocumentId)) { result.Reason = "Open document identity must be unique within the metric scope."; return result; }
            // The basis is recorded before it is checked, so a failure result still shows the
            // bases seen up to the failing row.
            result.OpenAmountBasisAuthority[row.DocumentId] = row.OpenAmountBasis;
            // Net rows are used as they stand. Gross rows need LinkedOpenEffectsComplete, since a
            // gross amount with only part of its effects would be misstated. Any other basis,
            // including a missing one, fails the whole set.
            if (string.Equals(row.OpenAmountBasis, "net-after-linked-effects", StringComparison.Ordinal)) netEffectDocuments.Add(row);
            else if (string.Equals(row.OpenAmountBasis, "gross-before-linked-effects", StringComparison.Ordinal) && row.LinkedOpenEffectsComplete) gross.Add(row.DocumentId);
            else { result.Reason = "Open amount authority must declare complete net-after-linked-effects or gross-before-linked-effects evidence."; return result; }
        }
        // OpenAmount.Value is safe here because ValidMoney already required it on every open row.
        foreach (var row in netEffectDocuments) result.Amounts.Add(row.DocumentId, row.OpenAmount.Value);
        result.ComparableDocumentCount = result.Amounts.Count;
        // Candidate effects are linked facts of type prefix+"allocation" or
        // prefix+"credit-adjustment" that point at a gross document. They are not filtered by
        // period, so every such effect in the fact list counts.
        var evidenceFacts = facts.Where(value => value.Linked && gross.Contains(value.LinkedDocumentId ?? string.Empty) && (string.Equals(value.Type, prefix + "allocation", StringComparison.Ordinal) || string.Equals(value.Type, prefix + "credit-adjustment", StringComparison.Ordinal))).OrderBy(FactIdentity, StringComparer.Ordinal).ToList();
        foreach (var value in evidenceFacts) result.EvidenceFacts.Add(value);
        var acceptedEffects = new List<OntologyFinanceFact>();
        var equivalentEffects = new List<OntologyFinanceFact>();
        // Groups effects by economic effect id, falling back to fact identity. Several facts for
        // one real-world effect are then applied once rather than once per copy.
        foreach (var group in evidenceFacts.GroupBy(EconomicEffectIdentity, StringComparer.Ordinal).OrderBy(value => value.Key, StringComparer.Ordinal)) {
            // The first copy by identity is the one whose amount is applied.
            var copies = group.OrderBy(FactIdentity, StringComparer.Ordinal).ToList(); var representative = copies[0];
            // Despite its name, allEquivalent is true when at least one copy differs from the
            // representative; that case is treated as a conflict.
            bool allEquivalent = copies.Skip(1).Any(value => !EquivalentEconomicEffectIdentity(representative, value));
            // A conflicting group contributes no amount, and all its copies are kept as conflict
            // evidence. An agreeing group contributes its representative once, and its extra
            // copies are counted as duplicates.
            if (allEquivalent) { result.ConflictingEconomicEffectIds.Add(group.Key); result.ConflictFacts.AddRange(copies); }
            else { acceptedEffects.Add(representative); equivalentEffects.AddRange(copies); result.EconomicEffectCount++; result.EquivalentCopyCount += copies.Count - 1; }
        }
        result.ConflictingEconomicEffectIds = result.ConflictingEconomicEffectIds.OrderBy(value => value, StringComparer.Ordinal).ToList();
        result.ConflictFacts = result.ConflictFacts.OrderBy(FactIdentity, StringComparer.Ordinal).ToList();
        // Documents touched by any conflicting copy; their amounts are left unset.
        var conflictDocuments = new HashSet<string>(result.ConflictFacts.Where(value => !string.IsNullOrWhiteSpace(value.LinkedDocumentId)).Select(value => value.LinkedDocumentId), StringComparer.Ordinal);
        string overflow = null;
        foreach (var document in open.Where(value => gross.Contains(value.DocumentId)))
        {
            // No amount is computed for a conflicted document. The conflict already makes the
            // whole result invalid below.
            if (conflictDocuments.Contains(document.DocumentId)) continue;
            var effects = equivalentEffects.Where(value => string.Equals(value.LinkedDocumentId, document.DocumentId, StringComparison.Ordinal)).ToList();
            // Checks every copy, not only the representative, because equivalence ignores evidence
            // and each copy must carry its own evidence id. A failing document records the reason
            // and is skipped, while the loop still computes the other documents.
            if (effects.Any(value => !(value.Authoritative && string.Equals(value.BaseCurrency, baseCurrency, StringComparison.Ordinal) && value.BaseAmount.HasValue && value.EvidenceIds != null && value.EvidenceIds.Any(id => !string.IsNullOrWhiteSpace(id))))) { overflow = "Linked open effects require authoritative base-currency amount and evidence identity."; continue; }
            var remaining = document.OpenAmount.Value;
            foreach (var effect in acceptedEffects.Where(value => string.Equals(value.LinkedDocumentId, document.DocumentId, StringComparison.Ordinal)).OrderBy(FactIdentity, StringComparer.Ordinal))
            {
                // An allocation always reduces the balance by its absolute amount, whatever its
                // sign. A credit adjustment is added with its sign. For example, gross 100 with an
                // allocation of -30 and a credit adjustment of -20 leaves 100 - 30 - 20 = 50.
                remaining = string.Equals(effect.Type, prefix + "allocation", StringComparison.Ordinal) ? remaining - Math.Abs(effect.BaseAmount.Value) : remaining + effect.BaseAmount.Value;
            }
            // A balance pushed below zero is not clamped; the document is left out and the set
            // becomes invalid.
            if (remaining < 0m) { overflow = "Linked effects reduce an open amount below zero."; continue; }
            result.Amounts.Add(document.DocumentId, remaining);
        }
        result.ComparableDocumentCount = result.Amounts.Count;
        // A conflict is reported ahead of an authority or overflow problem when both happen.
        if (result.ConflictFacts.Count > 0) { result.Reason = "Economic effect identity '" + string.Join(",", result.ConflictingEconomicEffectIds.ToArray()) + "' has conflicting linked open facts; open amount was not allocated."; return result; }
        if (!string.IsNullOrWhiteSpace(overflow)) { result.Reason = overflow; return result; }
        result.IsValid = true; return result;
    }

    /// <summary>
    /// Checks facts in list order and reports the first failure: not authoritative, then a base
    /// currency that differs ordinally from baseCurrency (no conversion is tried), then a missing
    /// amount, then, for open amounts only, a negative one. An empty list passes.
    /// </summary>
    internal static bool ValidMoney(IList<OntologyFinanceFact> facts, string baseCurrency, bool useOpenAmount, out string reason)
    {
        foreach (var fact in facts)
        {
            if (!fact.Authoritative) { reason = "Authoritative source amount evidence is incomplete."; return false; }
            if (!string.Equals(fact.BaseCurrency, baseCurrency, StringComparison.Ordinal)) { reason = "Base-currency authority is missing or incompatible; no FX conversion was inferred."; return false; }
            // useOpenAmount picks OpenAmount for document balances and BaseAmount for
            // transaction-style facts such as receipts or bank balances.
            var amount = useOpenAmount ? fact.OpenAmount : fact.BaseAmount;
            if (!amount.HasValue) { reason = "Required base amount is missing; missing money was not treated as zero."; return false; }
            if (useOpenAmount && amount.Value < 0m) { reason = "Open amount cannot be negative without an explicit signed adjustment fact."; return false; }
        }
        reason = null; return true;
    }

    /// <summary>
    /// Handles "ar." codes. Payment-cycle and unallocated-receipt metrics work on their own fact
    /// types; every other code needs the "ar-open-invoice" facts reconciled by ResolveOpenAmounts
    /// before it is computed.
    /// </summary>
    private static FinanceMetricResult CalculateAr(string code, OntologyFinanceInput input, IList<OntologyFinanceFact> facts, DateTime startUtc, DateTime endUtc, DateTime asOfUtc)
    {
        var open = OfType(facts, "ar-open-invoice");
        // The collection cycle does not depend on open invoices, so it is answered before the
        // open-document checks.
        if (code == "ar.collection_cycle") return PaymentCycle(facts, "ar-payment-history", startUtc, endUtc, asOfUtc);
        if (code == "ar.unallocated_receipts")
        {
            // Receipts, deposits and refunds dated inside the period and not after asOfUtc.
            var receipts = TypesInPeriod(facts, startUtc, endUtc, asOfUtc, "ar-unallocated-receipt", "ar-deposit", "ar-refund");
            if (receipts.Count == 0) return Unavailable("No AR receipt, deposit, or refund evidence is available for the period.", receipts);
            string reason;
            if (!ValidMoney(receipts, input.BaseCurrency, false, out reason)) return Unavailable(reason, receipts);
            // Any unlinked refund blocks the whole metric rather than being left out.
            if (receipts.Any(value => value.Type == "ar-refund" && !value.Linked)) return Unavailable("AR refunds require verified linkage before reducing unallocated receipts.", receipts);
            // Sums signed base amounts, so negative amounts lower the total. Every selected fact
            // contributed, so the population is exact.
            var total = Result(receipts.Sum(value => value.BaseAmount.Value), receipts); SetPopulation(total, receipts.Count, receipts.Count); total.Status = "exact"; return total;
        }
        // Every metric below needs at least one open invoice.
        if (open.Count == 0) return Unavailable("No authoritative open AR documents are available as-of.", open);
        // Any open-amount failure makes every open-based AR metric unavailable, carrying the
        // reconciliation attributes.
        var openAmounts = ResolveOpenAmounts(open, facts, input.BaseCurrency, "ar-"); if (!openAmounts.IsValid) return OpenAmountUnavailable(openAmounts);
        if (code == "ar.total_outstanding") return ApplyOpenAuthority(ExactPopulation(openAmounts.Amounts.Values.Sum(), open), openAmounts);
        // Overdue means due strictly before asOfUtc. With total 200, of which 50 is overdue, the
        // ratio is 0.25. A zero total gives an unavailable result, never a division. A missing or
        // unparseable due date throws ArgumentException. On this valid path every open document
        // has an entry in Amounts, so the lookup always finds a key.
        if (code == "ar.overdue_ratio") { var total = openAmounts.Amounts.Values.Sum(); var overdue = open.Where(value => Utc(value.DueDateUtc, "fact.DueDateUtc") < asOfUtc).Sum(value => openAmounts.Amounts[value.DocumentId]); var ratio = total == 0m ? Unavailable("AR overdue ratio is undefined when total outstanding is zero.", open) : Result(overdue / total, open); SetPopulation(ratio, open.Count, open.Count); ratio.Status = ratio.Value.HasValue ? "calculated" : "unavailable"; return ApplyOpenAuthority(ratio, openAmounts); }
        // Ageing buckets hold amounts more than 30, 60 or 90 days past due; see Ageing for the
        // strict comparison.
        if (code == "ar.over_30_days") return ApplyOpenAuthority(Ageing(open, openAmounts.Amounts, asOfUtc, 30), openAmounts);
        if (code == "ar.over_60_days") return ApplyOpenAuthority(Ageing(open, openAmounts.Amounts, asOfUtc, 60), openAmounts);
        if (code == "ar.over_90_days") return ApplyOpenAuthority(Ageing(open, openAmounts.Amounts, asOfUtc, 90), openAmounts);
        // Forecasts collections over 7 or 30 days from entity payment history, with disputed
        // amounts deducted (receivable = true).
        if (code == "ar.expected_collection_7d") return ApplyOpenAuthority(ExpectedOpen(input, facts, open, openAmounts.Amounts, "ar-payment-history", 7, asOfUtc, true), openAmounts);
        if (code == "ar.expected_collection_30d") return ApplyOpenAuthority(ExpectedOpen(input, facts, open, openAmounts.Amounts, "ar-payment-history", 30, asOfUtc, true), openAmounts);
        // An unrecognised "ar." code throws only when open-amount resolution succeeds; before that
        // point it returns one of the unavailable results above.
        throw new InvalidOperationException("Unsupported AR metric " + code + ".");
    }

    /// <summary>
    /// Handles "ap." codes. It has the same structure as CalculateAr but uses "ap-" fact types and
    /// offers due-date windows instead of ageing buckets.
    /// </summary>
    private static FinanceMetricResult CalculateAp(string code, OntologyFinanceInput input, IList<OntologyFinanceFact> facts, DateTime startUtc, DateTime endUtc, DateTime asOfUtc)
    {
        var open = OfType(facts, "ap-open-invoice");
        if (code == "ap.payment_cycle") return PaymentCycle(facts, "ap-payment-history", startUtc, endUtc, asOfUtc);
        if (code == "ap.unallocated_payments")
        {
            var payments = TypesInPeriod(facts, startUtc, endUtc, asOfUtc, "ap-unallocated-payment", "ap-deposit", "ap-refund");
            if (payments.Count == 0) return Unavailable("No AP payment, deposit, or refund evidence is available for the period.", payments);
            string reason;
            if (!ValidMoney(payments, input.BaseCurrency, false, out reason)) return Unavailable(reason, payments);
            if (payments.Any(value => value.Type == "ap-refund" && !value.Linked)) return Unavailable("AP refunds require verified linkage before reducing unallocated payments.", payments);
            var total = Result(payments.Sum(value => value.BaseAmount.Value), payments); SetPopulation(total, payments.Count, payments.Count); total.Status = "exact"; return total;
        }
        if (open.Count == 0) return Unavailable("No authoritative open AP documents are available as-of.", open);
        var openAmounts = ResolveOpenAmounts(open, facts, input.BaseCurrency, "ap-"); if (!openAmounts.IsValid) return OpenAmountUnavailable(openAmounts);
        if (code == "ap.total_outstanding") return ApplyOpenAuthority(ExactPopulation(openAmounts.Amounts.Values.Sum(), open), openAmounts);
        if (code == "ap.overdue_ratio") { var total = openAmounts.Amounts.Values.Sum(); var overdue = open.Where(value => Utc(value.DueDateUtc, "fact.DueDateUtc") < asOfUtc).Sum(value => openAmounts.Amounts[value.DocumentId]); var ratio = total == 0m ? Unavailable("AP overdue ratio is undefined when total outstanding is zero.", open) : Result(overdue / total, open); SetPopulation(ratio, open.Count, open.Count); ratio.Status = ratio.Value.HasValue ? "calculated" : "unavailable"; return ApplyOpenAuthority(ratio, openAmounts); }
        // Due windows sum open amounts due on or before asOfUtc plus 7 or 30 days, which includes
        // documents already overdue.
        if (code == "ap.due_7d") return ApplyOpenAuthority(DueWindow(open, openAmounts.Amounts, asOfUtc, 7), openAmounts);
        if (code == "ap.due_30d") return ApplyOpenAuthority(DueWindow(open, openAmounts.Amounts, asOfUtc, 30), openAmounts);
        throw new InvalidOperationException("Unsupported AP metric " + code + ".");
    }

    /// <summary>
    /// Handles "cash." codes. Apart from the bank balance, every code first builds both 30-day
    /// forecasts: expected receipts from AR and expected payments from AP, each topped up with
    /// approved commitments and then checked for source coverage.
    /// </summary>
    private static FinanceMetricResult CalculateCash(string code, OntologyFinanceInput input, IList<OntologyFinanceFact> facts, DateTime startUtc, DateTime endUtc, DateTime asOfUtc)
    {
        if (code == "cash.known_bank_cash_balance") return KnownCash(input, facts, asOfUtc);
        var open = OfType(facts, "ar-open-invoice");
        var payables = OfType(facts, "ap-open-invoice");
        // With no open documents of a type, ResolveOpenAmounts is valid but empty. ExpectedOpen
        // then reports unavailable, and approved commitments alone can still give a value.
        var receiptOpen = ResolveOpenAmounts(open, facts, input.BaseCurrency, "ar-");
        var paymentOpen = ResolveOpenAmounts(payables, facts, input.BaseCurrency, "ap-");
        // Receivables deduct disputed amounts from each document before weighting.
        var receipts = receiptOpen.IsValid ? ApplyOpenAuthority(ExpectedOpen(input, facts, open, receiptOpen.Amounts, "ar-payment-history", 30, asOfUtc, true), receiptOpen) : OpenAmountUnavailable(receiptOpen);
        // Payables pass receivable = false, so disputed amounts stay in the payment forecast.
        var payments = paymentOpen.IsValid ? ApplyOpenAuthority(ExpectedOpen(input, facts, payables, paymentOpen.Amounts, "ap-payment-history", 30, asOfUtc, false), paymentOpen) : OpenAmountUnavailable(paymentOpen);
        // Must follow ApplyOpenAuthority. AddCommitments reads the "openAmounts",
        // "forecastContributions" and "economicEffectConflictCount" attributes that the earlier
        // steps set on the result.
        receipts = AddCommitments(receipts, input, facts, "approved-receipt-commitment", asOfUtc, 30);
        payments = AddCommitments(payments, input, facts, "approved-payment-commitment", asOfUtc, 30);
        // Runs last so the four outside sources are added on top of the population that the
        // commitments left behind.
        MarkCashCoverage(receipts, input, asOfUtc); MarkCashCoverage(payments, input, asOfUtc);
        if (code == "cash.expected_receipts") return receipts;
        if (code == "cash.expected_payments") return payments;
        // Inventory days plus collection cycle minus payment cycle. For example, 45 + 30 - 40 = 35
        // days.
        if (code == "cash.cash_conversion_cycle")
        {
            var collection = PaymentCycle(facts, "ar-payment-history", startUtc, endUtc, asOfUtc);
            var payment = PaymentCycle(facts, "ap-payment-history", startUtc, endUtc, asOfUtc);
            string inventoryStatus;
            string inventoryFailure;
            var inventory = input.InventoryDaysAuthority;
            // Inventory authority is checked first, so its failure reason is reported even when AR
            // or AP behaviour is missing too.
            var inventoryAccepted = TryInventoryAuthority(input, inventory, startUtc, endUtc, asOfUtc, out inventoryStatus, out inventoryFailure);
            if (!inventoryAccepted)
                return CashConversionUnavailable(input, startUtc, endUtc, asOfUtc, inventoryFailure, collection, payment, inventory, inventoryStatus, inventoryFailure, false);
            // Both cycles need a median; a partial cycle with some valid observations still has a
            // value and is accepted here.
            if (!collection.Value.HasValue || !payment.Value.HasValue)
                return CashConversionUnavailable(input, startUtc, endUtc, asOfUtc, "AR or AP behavior is unavailable for cash conversion cycle.", collection, payment, inventory, inventoryStatus, null, true);
            // Provenance lists only the cycle facts; the inventory authority is described through
            // attributes instead.
            var facts2 = OrderedFacts(collection.Facts.Concat(payment.Facts));
            var result = Result(inventory.Value.Value + collection.Value.Value - payment.Value.Value, facts2);
            // Observed and expected populations add up the three components, with RequiredExpected
            // flooring each expected count at 1.
            SetPopulation(result, collection.SampleSize + payment.SampleSize + inventory.SampleSize, RequiredExpected(collection) + RequiredExpected(payment) + RequiredInventoryExpected(inventory));
            // Status goes with the weakest component: partial, then estimated, then calculated,
            // with a matching evidence status.
            var partial = inventoryStatus == "partial" || collection.Status == "partial" || payment.Status == "partial";
            var estimated = inventoryStatus == "estimated" || collection.Status == "estimated" || payment.Status == "estimated";
            result.Status = partial ? "partial" : estimated ? "estimated" : "calculated";
            result.EvidenceStatus = partial ? "partial" : estimated ? "provisional" : "reconciled";
            if (partial) result.Reason = "Cash conversion cycle includes a partially covered inventory, collection-cycle, or payment-cycle component.";
            AddCashConversionAttributes(result, input, startUtc, endUtc, asOfUtc, collection, payment, inventory, inventoryStatus, inventoryFailure, true);
            return result;
        }
        if (code == "cash.working_capital_pressure")
        {
            // Known bank cash is the third input alongside the two forecasts built above.
            var cash = KnownCash(input, facts, asOfUtc);
            var pressureFacts = receipts.Facts.Concat(payments.Facts).Concat(cash.Facts).ToList();
            // If any of the three components lacks a value, the result is unavailable, but it
            // still records each component's sample and expected counts so the gap can be traced.
            if (!receipts.Value.HasValue || !payments.Value.HasValue || !cash.Value.HasValue)
            { var unavailable = Unavailable("Expected receipts, expected payments, and authoritative bank cash are all required.", pressureFacts.Distinct().ToList()); SetPopulation(unavailable, receipts.SampleSize + payments.SampleSize + cash.SampleSize, RequiredExpected(receipts) + RequiredExpected(payments) + RequiredExpected(cash)); unavailable.Attributes["provenanceFactCount"] = unavailable.Facts.Count; unavailable.Attributes["componentSampleSizes"] = new System.Collections.Generic.SortedDictionary<string, int>(StringComparer.Ordinal) { { "receipts", receipts.SampleSize }, { "payments", payments.SampleSize }, { "cash", cash.SampleSize } }; unavailable.Attributes["componentExpectedSampleSizes"] = new System.Collections.Generic.SortedDictionary<string, int>(StringComparer.Ordinal) { { "receipts", RequiredExpected(receipts) }, { "payments", RequiredExpected(payments) }, { "cash", RequiredExpected(cash) } }; return unavailable; }
            // Expected payments minus expected receipts minus known cash. For example, 500 - 300 -
            // 100 gives 100, and a positive value means outflows exceed what is expected or on
            // hand.
            var result = Result(payments.Value.Value - receipts.Value.Value - cash.Value.Value, pressureFacts);
            // Never better than "estimated", because both forecasts are probabilistic.
            result.Status = receipts.Status == "partial" || payments.Status == "partial" ? "partial" : "estimated";
            SetPopulation(result, receipts.SampleSize + payments.SampleSize + cash.SampleSize, RequiredExpected(receipts) + RequiredExpected(payments) + RequiredExpected(cash));
            return result;
        }
        throw new InvalidOperationException("Unsupported cash metric " + code + ".");
    }

    /// <summary>
    /// Sums the open amounts of documents more than days past due. The population is all open
    /// documents, so the result is exact even when none qualify and the value is 0.
    /// </summary>
    private static FinanceMetricResult Ageing(IList<OntologyFinanceFact> open, System.Collections.Generic.IDictionary<string, decimal> amounts, DateTime asOfUtc, int days)
    {
        // The comparison is strict and uses fractional days: a document due exactly 30 days before
        // asOfUtc is not in the 30-day bucket, one due 30.5 days before is, and a future due date
        // gives a negative gap and never counts.
        var selected = open.Where(value => (asOfUtc - Utc(value.DueDateUtc, "fact.DueDateUtc")).TotalDays > days).ToList();
        var result = Result(selected.Sum(value => amounts[value.DocumentId]), open);
        SetPopulation(result, open.Count, open.Count);
        result.Status = "exact";
        return result;
    }

    /// <summary>
    /// Sums the open amounts of documents due on or before asOfUtc plus days, overdue ones
    /// included. The population is all open documents.
    /// </summary>
    private static FinanceMetricResult DueWindow(IList<OntologyFinanceFact> open, System.Collections.Generic.IDictionary<string, decimal> amounts, DateTime asOfUtc, int days)
    {
        var limit = asOfUtc.AddDays(days);
        var selected = open.Where(value => Utc(value.DueDateUtc, "fact.DueDateUtc") <= limit).ToList();
        var result = Result(selected.Sum(value => amounts[value.DocumentId]), open);
        SetPopulation(result, open.Count, open.Count);
        result.Status = "exact";
        return result;
    }

    /// <summary>
    /// Builds the unavailable cash conversion result, with population and component attributes
    /// still filled in so the failing component can be seen.
    /// </summary>
    private static FinanceMetricResult CashConversionUnavailable(OntologyFinanceInput input, DateTime periodStartUtc, DateTime periodEndUtc, DateTime asOfUtc, string reason, FinanceMetricResult collection, FinanceMetricResult payment, OntologyMetricAuthority inventory, string inventoryStatus, string inventoryReason, bool inventoryAccepted)
    {
        var facts = OrderedFacts(collection.Facts.Concat(payment.Facts));
        var result = Unavailable(reason, facts);
        // A null inventory authority counts as zero observations, and a negative sample size is
        // clamped to zero.
        var inventorySampleSize = inventory == null ? 0 : Math.Max(0, inventory.SampleSize);
        var inventoryExpected = RequiredInventoryExpected(inventory);
        SetPopulation(result, collection.SampleSize + payment.SampleSize + inventorySampleSize, RequiredExpected(collection) + RequiredExpected(payment) + inventoryExpected);
        AddCashConversionAttributes(result, input, periodStartUtc, periodEndUtc, asOfUtc, collection, payment, inventory, inventoryStatus, inventoryReason, inventoryAccepted);
        // Set after AddCashConversionAttributes, overriding the weakest status worked out from the
        // components, because the metric as a whole has no value.
        result.Attributes["weakestComponentStatus"] = "unavailable";
        return result;
    }

    /// <summary>
    /// Writes the per-component provenance for the cash conversion cycle: inventory authority
    /// fields, cycle statuses, evidence ids, sample sizes, coverages and evidence queries, keyed by
    /// component name in ordinal sorted dictionaries. Every field falls back to an empty or
    /// "unavailable" value when inventory is null.
    /// </summary>
    private static void AddCashConversionAttributes(FinanceMetricResult result, OntologyFinanceInput input, DateTime periodStartUtc, DateTime periodEndUtc, DateTime asOfUtc, FinanceMetricResult collection, FinanceMetricResult payment, OntologyMetricAuthority inventory, string inventoryStatus, string inventoryReason, bool inventoryAccepted)
    {
        var evidenceIds = inventory != null && inventory.EvidenceIds != null ? inventory.EvidenceIds.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToList() : new List<string>();
        var inventorySampleSize = inventory == null ? 0 : Math.Max(0, inventory.SampleSize);
        var inventoryExpected = RequiredInventoryExpected(inventory);
        var inventoryCoverage = inventory == null ? 0d : inventory.Coverage;
        // A rejected authority is reported as "unavailable" whatever status it claims.
        var inventoryStatusName = inventoryAccepted ? inventoryStatus : "unavailable";
        result.Attributes["inventoryDaysEvidenceIds"] = new List<string>(evidenceIds);
        // When the authority was rejected, its evidence ids are repeated here so consumers can
        // tell supplied evidence from used evidence.
        result.Attributes["rejectedInventoryEvidenceIds"] = inventoryAccepted ? new List<string>() : new List<string>(evidenceIds);
        result.Attributes["inventoryDaysVersion"] = inventory == null ? string.Empty : inventory.CalculationVersion;
        result.Attributes["inventoryDaysEvidenceNamespace"] = inventory == null ? string.Empty : inventory.EvidenceNamespace ?? string.Empty;
        result.Attributes["inventoryDaysEvidenceQuery"] = inventory == null ? string.Empty : inventory.EvidenceQuery ?? string.Empty;
        result.Attributes["inventoryDaysEntityScope"] = inventory == null ? string.Empty : inventory.EntityScope ?? string.Empty;
        result.Attributes["inventoryDaysRefreshRunId"] = inventory == null ? string.Empty : inventory.RefreshRunId ?? string.Empty;
        result.Attributes["inventoryDaysStatus"] = inventory == null ? "unavailable" : inventory.Status ?? "unavailable";
        result.Attributes["inventoryDaysCoverage"] = inventoryCoverage;
        result.Attributes["inventoryDaysAuthoritative"] = inventory != null && inventory.Authoritative;
        // AuthorityUtc treats an unspecified-kind value as UTC, so an unset date prints as the
        // minimum DateTime rather than throwing.
        result.Attributes["inventoryDaysPeriodStartUtc"] = inventory == null ? string.Empty : AuthorityUtc(inventory.PeriodStartUtc).ToString("o", CultureInfo.InvariantCulture);
        result.Attributes["inventoryDaysPeriodEndUtc"] = inventory == null ? string.Empty : AuthorityUtc(inventory.PeriodEndUtc).ToString("o", CultureInfo.InvariantCulture);
        result.Attributes["inventoryDaysAsOfUtc"] = inventory == null ? string.Empty : AuthorityUtc(inventory.AsOfUtc).ToString("o", CultureInfo.InvariantCulture);
        result.Attributes["inventoryAuthorityAccepted"] = inventoryAccepted;
        result.Attributes["inventoryAuthorityReason"] = inventoryReason ?? string.Empty;
        result.Attributes["collectionCycleStatus"] = collection.Status ?? "unavailable";
        result.Attributes["paymentCycleStatus"] = payment.Status ?? "unavailable";
        result.Attributes["collectionCycleEvidenceIds"] = EvidenceIds(collection.Facts);
        result.Attributes["paymentCycleEvidenceIds"] = EvidenceIds(payment.Facts);
        result.Attributes["componentStatuses"] = new System.Collections.Generic.SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            { "collectionCycle", collection.Status ?? "unavailable" },
            { "inventoryDays", inventoryStatusName },
            { "paymentCycle", payment.Status ?? "unavailable" }
        };
        result.Attributes["componentEvidenceStatuses"] = new System.Collections.Generic.SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            { "collectionCycle", collection.EvidenceStatus ?? "unavailable" },
            { "inventoryDays", inventoryAccepted ? InventoryEvidenceStatus(inventoryStatus) : "unavailable" },
            { "paymentCycle", payment.EvidenceStatus ?? "unavailable" }
        };
        result.Attributes["componentSampleSizes"] = new System.Collections.Generic.SortedDictionary<string, int>(StringComparer.Ordinal)
        {
            { "collectionCycle", collection.SampleSize },
            { "inventoryDays", inventorySampleSize },
            { "paymentCycle", payment.SampleSize }
        };
        result.Attributes["componentExpectedSampleSizes"] = new System.Collections.Generic.SortedDictionary<string, int>(StringComparer.Ordinal)
        {
            { "collectionCycle", RequiredExpected(collection) },
            { "inventoryDays", inventoryExpected },
            { "paymentCycle", RequiredExpected(payment) }
        };
        // Coverage denominators come from RequiredExpected and RequiredInventoryExpected, which
        // are never below 1.
        result.Attributes["componentCoverages"] = new System.Collections.Generic.SortedDictionary<string, double>(StringComparer.Ordinal)
        {
            { "collectionCycle", OntologyMath.Coverage(collection.SampleSize, RequiredExpected(collection)) },
            { "inventoryDays", OntologyMath.Coverage(inventorySampleSize, inventoryExpected) },
            { "paymentCycle", OntologyMath.Coverage(payment.SampleSize, RequiredExpected(payment)) }
        };
        // The AR and AP queries are rebuilt from the input and period with fixed calculation
        // labels, while the inventory query is copied from the authority as supplied.
        result.Attributes["componentEvidenceQueries"] = new System.Collections.Generic.SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            { "collectionCycle", OntologyFinanceMetrics.BuildEvidenceQuery(input, "ar.collection_cycle", "ar-finance-v7", periodStartUtc, periodEndUtc, asOfUtc) },
            { "inventoryDays", inventory == null ? string.Empty : inventory.EvidenceQuery ?? string.Empty },
            { "paymentCycle", OntologyFinanceMetrics.BuildEvidenceQuery(input, "ap.payment_cycle", "ap-finance-v7", periodStartUtc, periodEndUtc, asOfUtc) }
        };
        result.Attributes["provenanceFactCount"] = OrderedFacts(collection.Facts.Concat(payment.Facts)).Count;
        result.Attributes["weakestComponentStatus"] = WeakestStatus(inventoryStatusName, collection.Status, payment.Status);
    }

    /// <summary>
    /// Expected population used for sums and coverage. It is the larger of SampleSize and
    /// ExpectedSampleSize (or SampleSize alone when ExpectedSampleSize is null), but at least 1.
    /// For example, an empty unavailable component with no expected count gives 1.
    /// </summary>
    private static int RequiredExpected(FinanceMetricResult result) { return Math.Max(1, Math.Max(result.SampleSize, result.ExpectedSampleSize.GetValueOrDefault(result.SampleSize))); }
    /// <summary>
    /// Inventory counterpart: a null authority gives 1; otherwise the larger of its sample and
    /// expected sizes, but at least 1.
    /// </summary>
    private static int RequiredInventoryExpected(OntologyMetricAuthority inventory) { return inventory == null ? 1 : Math.Max(1, Math.Max(0, Math.Max(inventory.SampleSize, inventory.ExpectedSampleSize))); }
    /// <summary>
    /// Maps an accepted inventory status to an evidence status: "partial" stays partial,
    /// "estimated" becomes provisional, anything else is reconciled.
    /// </summary>
    private static string InventoryEvidenceStatus(string status) { return status == "partial" ? "partial" : status == "estimated" ? "provisional" : "reconciled"; }

    /// <summary>
    /// Ranks statuses from worst to best: unavailable (including blank and "requires_review"), then
    /// partial, then estimated. Any other value, "exact" among them, ranks as calculated.
    /// </summary>
    private static string WeakestStatus(params string[] statuses)
    {
        if (statuses.Any(value => string.IsNullOrWhiteSpace(value) || value == "unavailable" || value == "requires_review")) return "unavailable";
        if (statuses.Any(value => value == "partial")) return "partial";
        if (statuses.Any(value => value == "estimated")) return "estimated";
        return "calculated";
    }

    /// <summary>
    /// Median days from invoice to payment for linked payment-history facts of the given type
    /// inside the period. Facts without authority, linkage or valid dates are excluded one by one
    /// and listed with reasons rather than failing the metric.
    /// </summary>
    private static FinanceMetricResult PaymentCycle(IList<OntologyFinanceFact> facts, string type, DateTime startUtc, DateTime endUtc, DateTime asOfUtc)
    {
        // Period selection uses FactUtc, not the invoice or payment date, to decide which
        // observations belong to the period.
        var selected = OfType(facts, type).Where(value => InPeriod(value, startUtc, endUtc, asOfUtc)).ToList();
        if (selected.Count == 0) return Unavailable("No linked payment behavior is available for the period.", selected);
        var days = new List<decimal>(); var valid = new List<OntologyFinanceFact>();
        var invalidReasons = new System.Collections.Generic.SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var fact in selected)
        {
            // Reasons are keyed by fact identity, so the failure list stays sorted and stable.
            var identity = FactIdentity(fact);
            if (!fact.Authoritative || !fact.Linked) { invalidReasons[identity] = "Payment behavior requires authoritative invoice-payment linkage."; continue; }
            DateTime invoice;
            DateTime payment;
            // Unlike ExpectedOpen, a bad date here excludes only that observation and does not
            // throw.
            try {
                invoice = RequiredDate(fact.InvoiceDateUtc, "fact.InvoiceDateUtc");
                payment = RequiredDate(fact.PaymentDateUtc, "fact.PaymentDateUtc");
            } catch (ArgumentException) {
                invalidReasons[identity] = "Payment behavior requires valid invoice and payment dates.";
                continue;
            }
            // A payment before its invoice is excluded rather than counted as negative days.
            if (payment < invoice) { invalidReasons[identity] = "Payment date precedes invoice date."; continue; }
            // Whole and fractional days are kept; 36 hours adds 1.5.
            days.Add((decimal)(payment - invoice).TotalDays); valid.Add(fact);
        }
        // The value is OntologyMath.Median over the valid day counts. Facts holds every selected
        // observation, excluded ones included, for provenance.
        var result = valid.Count == 0
            ? Unavailable("No payment behavior observation has complete linkage and date authority.", selected)
            : Result(OntologyMath.Median(days), selected);
        // Observed is the valid count and expected is the selected count. For example, 8 valid of
        // 10 selected gives 8 of 10.
        SetPopulation(result, valid.Count, selected.Count);
        // calculated when nothing was excluded, partial when some but not all were, unavailable
        // when none were valid.
        result.Status = invalidReasons.Count == 0 ? "calculated" : valid.Count > 0 ? "partial" : "unavailable";
        result.EvidenceStatus = invalidReasons.Count == 0 ? "reconciled" : valid.Count > 0 ? "partial" : "unavailable";
        if (invalidReasons.Count > 0 && valid.Count > 0)
            result.Reason = "Some payment behavior observations were excluded because linkage or date authority was incomplete.";
        result.Attributes["validPaymentBehaviorCount"] = valid.Count;
        result.Attributes["invalidPaymentBehaviorCount"] = invalidReasons.Count;
        result.Attributes["invalidPaymentBehaviorFactIds"] = invalidReasons.Keys.OrderBy(value => value, StringComparer.Ordinal).ToList();
        result.Attributes["paymentBehaviorFailureReasons"] = invalidReasons;
        result.Attributes["provenanceFactCount"] = selected.Count;
        return result;
    }

    /// <summary>
    /// Probability-weighted amount of open documents expected to settle in the window (asOfUtc,
    /// asOfUtc + windowDays], based on each document entity's own history. Documents whose entity
    /// has no usable history are left out, which makes the result partial.
    /// </summary>
    private static FinanceMetricResult ExpectedOpen(OntologyFinanceInput input, IList<OntologyFinanceFact> facts, IList<OntologyFinanceFact> open, System.Collections.Generic.IDictionary<string, decimal> openAmounts, string behaviorType, int windowDays, DateTime asOfUtc, bool receivable)
    {
        if (open.Count == 0) return Unavailable("No open documents are available for expected cash timing.", open);
        var byEntity = new Dictionary<string, List<OntologyFinanceFact>>(StringComparer.Ordinal);
        // History is not limited to the metric period: all authoritative, linked behaviour facts
        // of the type are used.
        foreach (var value in OfType(facts, behaviorType))
        {
            if (!value.Authoritative || !value.Linked) continue;
            List<OntologyFinanceFact> values;
            // A null EntityId is grouped under an empty key, so documents and history with no
            // entity still match each other.
            if (!byEntity.TryGetValue(value.EntityId ?? string.Empty, out values)) { values = new List<OntologyFinanceFact>(); byEntity.Add(value.EntityId ?? string.Empty, values); }
            values.Add(value);
        }
        var expected = 0m; var modeled = 0;
        var evidence = new List<OntologyFinanceFact>();
        var contributions = new System.Collections.Generic.SortedDictionary<string, decimal>(StringComparer.Ordinal);
        var limit = asOfUtc.AddDays(windowDays);
        foreach (var document in open.OrderBy(FactIdentity, StringComparer.Ordinal))
        {
            List<OntologyFinanceFact> behavior;
            // A document is modeled only when its entity has history; no default timing is
            // assumed.
            if (!byEntity.TryGetValue(document.EntityId ?? string.Empty, out behavior) || behavior.Count == 0) continue;
            var allDays = new List<decimal>(); var recentDays = new List<decimal>();
            foreach (var value in behavior)
            {
                // Any behaviour fact with a missing or unparseable invoice or payment date throws
                // ArgumentException here and stops the whole forecast.
                var invoice = RequiredDate(value.InvoiceDateUtc, "fact.InvoiceDateUtc");
                var payment = RequiredDate(value.PaymentDateUtc, "fact.PaymentDateUtc");
                var days2 = (decimal)(payment - invoice).TotalDays;
                // Negative durations are dropped from both samples.
                if (days2 < 0m) continue;
                allDays.Add(days2);
                // Recent history covers behaviour whose fact date is within 90 days before
                // asOfUtc.
                if (FactUtc(value) >= asOfUtc.AddDays(-90)) recentDays.Add(days2);
            }
            // All history may have been dropped as negative, in which case the document is not
            // modeled.
            if (allDays.Count == 0) continue;
            var due = RequiredDate(document.DueDateUtc, "fact.DueDateUtc");
            // Replayed delays are counted from the document's invoice date, which must parse or
            // the call throws.
            var zero = Utc(document.InvoiceDateUtc, "fact.InvoiceDateUtc");
            // Lag moves the replayed delays later when recent payment is slower than usual, never
            // earlier. A recent median of 40 days against an overall median of 30 gives a lag of
            // 10; a faster recent median gives 0.
            var lag = recentDays.Count == 0 ? 0m : Math.Max(0m, OntologyMath.Median(recentDays) - OntologyMath.Median(allDays));
            var late = 0;
            foreach (var days2 in allDays)
            {
                // Each past delay plus lag is replayed from this invoice date. A predicted date
                // before the due date is moved to the due date.
                var expectedAt = zero.AddDays((double)(days2 + lag));
                if (due > expectedAt) expectedAt = due;
                // Counts replays that land after asOfUtc and no later than the window limit;
                // predictions already past do not count.
                if (expectedAt > asOfUtc && expectedAt <= limit) late++;
            }
            // Smoothed share of replays inside the window. With 3 observations and 1 inside, (1 +
            // 0.5) / (3 + 1) = 0.375, so no document gets probability 0 or 1.
            var probability = (late + 0.5m) / (allDays.Count + 1m);
            var amount = openAmounts[document.DocumentId];
            // Receivables deduct the disputed amount, treating a negative or missing dispute as
            // zero, and the amount is then floored at zero.
            if (receivable) amount -= Math.Max(0m, document.DisputedAmount ?? 0m);
            amount = Math.Max(0m, amount);
            var contribution = amount * probability;
            // For example, an open 1000 at 0.375 contributes 375. Contributions are kept per
            // document for AddCommitments to offset against.
            expected += contribution; contributions[document.DocumentId] = contribution; modeled++; evidence.Add(document); evidence.AddRange(behavior);
        }
        // With no modeled document, the result is unavailable with zero observed against the
        // distinct open document count, and it lists the open and behaviour facts as provenance.
        if (modeled == 0) { var unavailable = Unavailable("Entity-specific actual payment behavior is unavailable; timing was not guessed.", OrderedFacts(open.Concat(OfType(facts, behaviorType)))); SetPopulation(unavailable, 0, open.Select(value => value.DocumentId).Distinct(StringComparer.Ordinal).Count()); unavailable.Attributes["modeledDocumentCount"] = 0; unavailable.Attributes["openDocumentCount"] = open.Count; unavailable.Attributes["provenanceFactCount"] = unavailable.Facts.Count; return unavailable; }
        // Observed counts modeled documents and expected counts open rows. Fewer modeled than open
        // gives a "partial" result.
        var result = Result(expected, evidence.Distinct().ToList()); SetPopulation(result, modeled, open.Count); result.Status = modeled < open.Count ? "partial" : "estimated";
        result.Attributes["modeledDocumentCount"] = modeled; result.Attributes["openDocumentCount"] = open.Count;
        result.Attributes["forecastWindowDays"] = windowDays;
        // AddCommitments reads these two attributes back, so their keys and dictionary types have
        // to stay in step with it.
        result.Attributes["forecastContributions"] = contributions;
        result.Attributes["openAmounts"] = new System.Collections.Generic.SortedDictionary<string, decimal>(openAmounts, StringComparer.Ordinal);
        if (modeled < open.Count) { result.EvidenceStatus = "partial"; result.Attributes["missingBehaviorDocumentCount"] = open.Count - modeled; }
        return result;
    }

    /// <summary>
    /// Adds approved commitments of the given type due within days of asOfUtc to a forecast result.
    /// A commitment linked to a document adds only what exceeds that document's existing forecast,
    /// capped at the document's open amount. Unlinked commitments add in full. A conflicting
    /// commitment group replaces the whole result with an unavailable one.
    /// </summary>
    private static FinanceMetricResult AddCommitments(FinanceMetricResult result, OntologyFinanceInput input, IList<OntologyFinanceFact> facts, string type, DateTime asOfUtc, int days)
    {
        var hadValue = result.Value.HasValue;
        var priorReason = result.Reason;
        var expected = result.Value.GetValueOrDefault();
        // A conflict flagged earlier by ApplyOpenAuthority blocks any value below, even when
        // commitments are valid.
        var hadGlobalConflict = result.Attributes.ContainsKey("economicEffectConflictCount") && Convert.ToInt32(result.Attributes["economicEffectConflictCount"], CultureInfo.InvariantCulture) > 0;
        var values = OfType(facts, type);
        var limit = asOfUtc.AddDays(days);
        // These are the dictionaries ExpectedOpen and ApplyOpenAuthority stored on the result, and
        // they are read back here. Results without them use empty dictionaries.
        var contributions = result.Attributes.ContainsKey("forecastContributions")
            ? (System.Collections.Generic.IDictionary<string, decimal>)result.Attributes["forecastContributions"]
            : new System.Collections.Generic.SortedDictionary<string, decimal>(StringComparer.Ordinal);
        var openAmounts = result.Attributes.ContainsKey("openAmounts")
            ? (System.Collections.Generic.IDictionary<string, decimal>)result.Attributes["openAmounts"]
            : new System.Collections.Generic.SortedDictionary<string, decimal>(StringComparer.Ordinal);
        var candidates = new System.Collections.Generic.SortedDictionary<string, System.Collections.Generic.IList<OntologyFinanceFact>>(StringComparer.Ordinal);
        var conflicts = new List<IGrouping<string, OntologyFinanceFact>>();
        var comparableEvidence = new List<OntologyFinanceFact>();
        var duplicateCount = 0;
        // Groups commitments by economic effect so copies of one commitment are counted once.
        var groupedValues = OfType(values, type).GroupBy(EconomicEffectIdentity, StringComparer.Ordinal).OrderBy(value => value.Key, StringComparer.Ordinal).ToList();
        foreach (var group in groupedValues) {
            // A group counts only if at least one copy is approved with a commitment date on or
            // before the limit. There is no lower bound, so commitments dated before asOfUtc are
            // included. An unparseable non-blank date throws.
            if (!group.Any(value => value.Approved && !string.IsNullOrWhiteSpace(value.ApprovedCommitmentDateUtc) && RequiredDate(value.ApprovedCommitmentDateUtc, "fact.ApprovedCommitmentDateUtc") <= limit)) continue;
            var copies = group.OrderBy(FactIdentity, StringComparer.Ordinal).ToList(); var representative = copies[0];
            // Copies that disagree with the first by identity mark the whole group as a conflict.
            if (copies.Skip(1).Any(value => !EquivalentEconomicEffectIdentity(representative, value))) { conflicts.Add(group); continue; }
            // The number of extra copies is recorded as the duplicate count.
            candidates[group.Key] = copies; comparableEvidence.AddRange(copies); duplicateCount += copies.Count - 1;
        }
        var validCandidates = new List<OntologyFinanceFact>();
        var invalidReasons = new System.Collections.Generic.SortedDictionary<string, string>(StringComparer.Ordinal);
        var invalidEvidence = new List<OntologyFinanceFact>();
        // Each group is checked as a whole; a valid group contributes only its first copy.
        foreach (var candidate in candidates)
        {
            var reason = CommitmentEffectAuthorityReason(candidate.Value, input.BaseCurrency, openAmounts);
            if (string.IsNullOrWhiteSpace(reason)) validCandidates.Add(candidate.Value[0]);
            else { invalidReasons[candidate.Key] = reason; invalidEvidence.AddRange(candidate.Value); }
        }
        // Any conflict discards the forecast value. The result still reports the base population
        // plus valid commitments against base plus all groups, and merges all evidence for
        // provenance.
        if (conflicts.Count > 0) {
            var conflictFacts = conflicts.SelectMany(value => value).OrderBy(FactIdentity, StringComparer.Ordinal).ToList();
            var conflicted = Unavailable("Economic effect identity has conflicting commitment facts; the affected forecast was not allocated.", result.Facts.Concat(comparableEvidence).Concat(conflictFacts).Distinct().ToList());
            var preConflictSampleSize = result.SampleSize;
            var preConflictExpected = result.ExpectedSampleSize.GetValueOrDefault(result.SampleSize);
            SetPopulation(conflicted, preConflictSampleSize + validCandidates.Count, preConflictExpected + candidates.Count + conflicts.Count);
            conflicted.Attributes["conflictingEconomicEffectIds"] = string.Join(",", conflicts.Select(value => value.Key).OrderBy(value => value, StringComparer.Ordinal).ToArray());
            conflicted.Attributes["conflictingEconomicEffectEvidenceIds"] = EvidenceIds(conflictFacts);
            conflicted.Attributes["economicEffectConflictCount"] = conflicts.Count;
            conflicted.Attributes["equivalentEconomicEffectCopyCount"] = duplicateCount;
            conflicted.Attributes["commitmentEvidenceFactCount"] = comparableEvidence.Count + conflictFacts.Count;
            conflicted.Attributes["preConflictSampleSize"] = preConflictSampleSize;
            conflicted.Attributes["preConflictExpectedSampleSize"] = preConflictExpected;
            conflicted.Attributes["economicEffectPopulationCount"] = candidates.Count + conflicts.Count;
            conflicted.Attributes["comparableEconomicEffectCount"] = validCandidates.Count;
            conflicted.Attributes["approvedCommitmentCount"] = validCandidates.Count;
            conflicted.Attributes["duplicateCommitmentCount"] = duplicateCount;
            conflicted.Attributes["conflictingCopyCount"] = conflictFacts.Count;
            conflicted.Attributes["conflictingLinkedDocumentCount"] = conflictFacts.Where(value => !string.IsNullOrWhiteSpace(value.LinkedDocumentId)).Select(value => value.LinkedDocumentId).Distinct(StringComparer.Ordinal).Count();
            conflicted.Attributes["provenanceFactCount"] = conflicted.Facts.Count;
            AddInvalidCommitmentAttributes(conflicted, invalidReasons, invalidEvidence);
            return conflicted;
        }
        var documentComponent = 0m;
        var equivalentDocumentComponent = 0m;
        var documentGroups = OrderedFacts(validCandidates.Where(value => !string.IsNullOrWhiteSpace(value.LinkedDocumentId)))
            .GroupBy(value => value.LinkedDocumentId, StringComparer.Ordinal)
            .OrderBy(value => value.Key, StringComparer.Ordinal)
            .ToList();
        // For each linked document, the component is max(0, min(reported, open) - already
        // forecast). With open 1000, forecast 375 and commitment 600, it adds 225 (total 600). A
        // commitment of 1200 adds 625, so the total stops at 1000.
        foreach (var group in documentGroups)
        {
            // The key is present because CommitmentEffectAuthorityReason rejected any linked
            // commitment whose document has no open amount.
            var amount = openAmounts[group.Key];
            // Sums representatives only, with negative amounts counted as zero.
            var documentReported = group.Sum(value => Math.Max(0m, value.BaseAmount.Value));
            var alreadyAdded = contributions.TryGetValue(group.Key, out var contribution) ? contribution : 0m;
            var component = Math.Max(0m, Math.Min(documentReported, amount) - alreadyAdded);
            documentComponent += component;
            equivalentDocumentComponent += component;
        }
        // Commitments without a source document add their positive amounts in full, since there is
        // no forecast to offset.
        var indirectComponent = OrderedFacts(validCandidates).Where(value => string.IsNullOrWhiteSpace(value.LinkedDocumentId))
            .Sum(value => Math.Max(0m, value.BaseAmount.Value));
        // The value exists only with no base conflict and with either a base forecast or at least
        // one valid commitment. A missing base forecast counts as 0.
        result.Value = !hadGlobalConflict && (hadValue || validCandidates.Count > 0) ? expected + documentComponent + indirectComponent : (decimal?)null;
        result.Facts = OrderedFacts(result.Facts.Concat(comparableEvidence));
        // Adds valid commitments to the observed count and all non-conflicting groups to the
        // expected count.
        SetPopulation(result, result.SampleSize + validCandidates.Count, result.ExpectedSampleSize.GetValueOrDefault(result.SampleSize) + candidates.Count);
        result.Attributes["approvedCommitmentCount"] = validCandidates.Count;
        result.Attributes["invalidCommitmentCount"] = invalidReasons.Count;
        result.Attributes["duplicateCommitmentCount"] = (decimal)duplicateCount;
        result.Attributes["equivalentEconomicEffectCopyCount"] = duplicateCount;
        result.Attributes["commitmentEvidenceFactCount"] = comparableEvidence.Count;
        result.Attributes["economicEffectPopulationCount"] = candidates.Count;
        result.Attributes["comparableEconomicEffectCount"] = validCandidates.Count;
        result.Attributes["linkedCommitmentReplacementAmount"] = equivalentDocumentComponent;
        result.Attributes["linkedCommitmentDocumentCount"] = documentGroups.Count;
        result.Attributes["provenanceFactCount"] = result.Facts.Count;
        result.Attributes["blockingBaseConflict"] = hadGlobalConflict;
        AddInvalidCommitmentAttributes(result, invalidReasons, invalidEvidence);
        // With no value, the base reason is restored. Otherwise invalid commitments or a missing
        // base forecast make the result partial; if neither applies, the base status is kept.
        if (!result.Value.HasValue) { result.Status = "unavailable"; result.EvidenceStatus = "unavailable"; result.Reason = priorReason; }
        else if (invalidReasons.Count > 0 || !hadValue)
        {
            result.Status = "partial";
            result.EvidenceStatus = "partial";
            result.Reason = invalidReasons.Count > 0 ? "Some approved commitment effects were excluded because their authority or source-document linkage was incomplete." : "Entity behavior forecast was unavailable; approved commitments provide only a partial safe forecast.";
        }
        return result;
    }

    /// <summary>
    /// Returns the first failing rule across all copies, or null when valid: authority, base
    /// currency, base amount, a non-blank evidence id, and an open balance for a linked source
    /// document.
    /// </summary>
    private static string CommitmentEffectAuthorityReason(IList<OntologyFinanceFact> copies, string baseCurrency, System.Collections.Generic.IDictionary<string, decimal> openAmounts)
    {
        if (copies.Any(value => !value.Authoritative)) return "Commitment effect lacks authoritative source evidence.";
        if (copies.Any(value => !string.Equals(value.BaseCurrency, baseCurrency, StringComparison.Ordinal))) return "Commitment effect base currency does not match company base currency.";
        if (copies.Any(value => !value.BaseAmount.HasValue)) return "Commitment effect base amount is missing.";
        if (copies.Any(value => value.EvidenceIds == null || !value.EvidenceIds.Any(id => !string.IsNullOrWhiteSpace(id)))) return "Commitment effect evidence identity is missing.";
        var first = copies[0];
        // Checking the first copy is enough, because equivalent copies share LinkedDocumentId.
        if (!string.IsNullOrWhiteSpace(first.LinkedDocumentId) && !openAmounts.ContainsKey(first.LinkedDocumentId)) return "Linked commitment source document has no authoritative open balance.";
        return null;
    }

    /// <summary>
    /// Records the rejected commitment groups with reasons and evidence ids, sorted ordinally.
    /// </summary>
    private static void AddInvalidCommitmentAttributes(FinanceMetricResult result, System.Collections.Generic.IDictionary<string, string> invalidReasons, IList<OntologyFinanceFact> invalidEvidence)
    {
        result.Attributes["invalidCommitmentCount"] = invalidReasons.Count;
        result.Attributes["invalidCommitmentEffectIds"] = invalidReasons.Keys.OrderBy(value => value, StringComparer.Ordinal).ToList();
        result.Attributes["invalidCommitmentEvidenceIds"] = EvidenceIds(invalidEvidence);
        result.Attributes["invalidCommitmentReasons"] = new System.Collections.Generic.SortedDictionary<string, string>(invalidReasons, StringComparer.Ordinal);
    }

    /// <summary>
    /// True when two copies describe the same economic effect: equal flags, identity fields, base
    /// amount (including whether one is present), currency and dates. Other fields are not
    /// compared, such as FactId, OpenAmount and Reference.
    /// </summary>
    private static bool EquivalentEconomicEffectIdentity(OntologyFinanceFact left, OntologyFinanceFact right)
    {
        // Source evidence is deliberately not compared here.
        return left.Authoritative == right.Authoritative && left.Approved == right.Approved && left.Linked == right.Linked
            && string.Equals(left.CompanyId, right.CompanyId, StringComparison.Ordinal) && string.Equals(left.Type, right.Type, StringComparison.Ordinal)
            && string.Equals(left.EconomicEffectId, right.EconomicEffectId, StringComparison.Ordinal) && string.Equals(left.EntityId, right.EntityId, StringComparison.Ordinal)
            && string.Equals(left.ProjectId, right.ProjectId, StringComparison.Ordinal) && string.Equals(left.ItemId, right.ItemId, StringComparison.Ordinal)
            && string.Equals(left.AccountNo, right.AccountNo, StringComparison.Ordinal) && string.Equals(left.DocumentType, right.DocumentType, StringComparison.Ordinal)
            && string.Equals(left.DocumentId, right.DocumentId, StringComparison.Ordinal) && string.Equals(left.LinkedDocumentId, right.LinkedDocumentId, StringComparison.Ordinal)
            && left.BaseAmount.GetValueOrDefault() == right.BaseAmount.GetValueOrDefault() && left.BaseAmount.HasValue == right.BaseAmount.HasValue
            && string.Equals(left.BaseCurrency, right.BaseCurrency, StringComparison.Ordinal)
            && OptionalDateEqual(left.DateUtc, right.DateUtc) && OptionalDateEqual(left.InvoiceDateUtc, right.InvoiceDateUtc)
            && OptionalDateEqual(left.DueDateUtc, right.DueDateUtc) && OptionalDateEqual(left.PaymentDateUtc, right.PaymentDateUtc)
            && OptionalDateEqual(left.DocumentDateUtc, right.DocumentDateUtc) && OptionalDateEqual(left.PostingDateUtc, right.PostingDateUtc)
            && OptionalDateEqual(left.ApprovedCommitmentDateUtc, right.ApprovedCommitmentDateUtc);
    }

    private static bool OptionalDateEqual(string left, string right)
    {
        // Two blank dates are equal and one blank date is not; otherwise both are compared as UTC
        // instants, and an unparseable value throws ArgumentException.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return string.IsNullOrWhiteSpace(left) && string.IsNullOrWhiteSpace(right);
        return Utc(left, "fact.dateUtc") == Utc(right, "fact.dateUtc");
    }

    private static string EconomicEffectIdentity(OntologyFinanceFact fact)
    {
        // Without an EconomicEffectId, each fact falls back to its own identity and forms a group
        // of one.
        return string.IsNullOrWhiteSpace(fact.EconomicEffectId) ? FactIdentity(fact) : fact.EconomicEffectId;
    }

    /// <summary>
    /// Drops nulls, removes repeated entries using the fact type's equality, and orders by
    /// identity. Used wherever fact lists from several components are merged.
    /// </summary>
    internal static List<OntologyFinanceFact> OrderedFacts(IEnumerable<OntologyFinanceFact> facts)
    { return Enumerable.Where(facts, value => value != null).Distinct().OrderBy(FactIdentity, StringComparer.Ordinal).ToList(); }

    /// <summary>
    /// Sums, per bank account, the base amount of its latest balance fact. Every balance fact must
    /// pass ValidMoney, so one bad fact makes the whole metric unavailable.
    /// </summary>
    private static FinanceMetricResult KnownCash(OntologyFinanceInput input, IList<OntologyFinanceFact> facts, DateTime asOfUtc)
    {
        var balances = OfType(facts, "bank-cash-balance");
        if (balances.Count == 0) return Unavailable("No bank/cash balance evidence is available; bank truth was not inferred.", balances);
        string reason;
        if (!ValidMoney(balances, input.BaseCurrency, false, out reason)) return Unavailable(reason, balances);
        // A null AccountNo is grouped with empty. Balances with the same latest date are ordered
        // by identity, so the pick does not depend on input order.
        var latest = balances.GroupBy(value => value.AccountNo ?? string.Empty, StringComparer.Ordinal)
            .Select(group => group.OrderByDescending(FactUtc).ThenBy(FactIdentity, StringComparer.Ordinal).First()).ToList();
        var result = Result(latest.Sum(value => value.BaseAmount.Value), latest); SetPopulation(result, latest.Count, latest.Count); result.Status = "exact"; result.Attributes["accountCount"] = latest.Count; return result;
    }

    /// <summary>
    /// Checks four outside sources (payroll, loans, tax, external bank) for current, complete
    /// authority and adds them to the population. Any source that is missing leaves the forecast
    /// partial or unavailable.
    /// </summary>
    private static void MarkCashCoverage(FinanceMetricResult result, OntologyFinanceInput input, DateTime effectiveEndUtc)
    {
        var missing = new List<string>();
        var evidence = new SortedSet<string>(StringComparer.Ordinal);
        var sourceCount = 0;
        foreach (var code in new[] { "payroll", "loans", "tax", "external-bank" })
        {
            // Picks the company's latest snapshot at or before the end for each source. If that
            // snapshot fails a check, older snapshots are not tried.
            var found = input.SourceAuthorities == null ? null : input.SourceAuthorities.Where(value => value != null && string.Equals(value.CompanyId, input.CompanyId, StringComparison.Ordinal) && string.Equals(value.SourceCode, code, StringComparison.Ordinal) && AuthorityUtc(value.SnapshotUtc) <= effectiveEndUtc).OrderByDescending(value => AuthorityUtc(value.SnapshotUtc)).FirstOrDefault();
            // A snapshot counts only if it is authoritative, complete, within 31 days before the
            // end and has a non-blank evidence id.
            var authoritative = found != null && found.Authoritative && found.Complete && AuthorityUtc(found.SnapshotUtc) >= effectiveEndUtc.AddDays(-31) && found.EvidenceIds != null && found.EvidenceIds.Any(value => !string.IsNullOrWhiteSpace(value));
            if (authoritative) { sourceCount++; foreach (var value in found.EvidenceIds) if (!string.IsNullOrWhiteSpace(value)) evidence.Add(value); }
            else missing.Add(code);
        }
        // Each call adds 4 to the expected population and one observation per source that passed.
        SetPopulation(result, result.SampleSize + sourceCount, result.ExpectedSampleSize.GetValueOrDefault(result.SampleSize) + 4);
        // Missing sources are listed by code; a valued result becomes partial and an unvalued one
        // unavailable.
        if (missing.Count > 0) { result.EvidenceStatus = result.Value.HasValue ? "partial" : "unavailable"; result.Status = result.Value.HasValue ? "partial" : "unavailable"; result.Attributes["missingCommitmentSources"] = string.Join(",", missing.ToArray()); result.Attributes["bankTruthInferred"] = false; }
        else if (result.Value.HasValue && result.Status != "partial") result.Status = "estimated";
        result.Attributes["sourceAuthorityEvidenceIds"] = new List<string>(evidence);
    }


    /// <summary>
    /// Turns a failed reconciliation into an unavailable result that carries the open rows and
    /// conflicting copies as facts. Its population is reconciled documents against distinct
    /// documents.
    /// </summary>
    internal static FinanceMetricResult OpenAmountUnavailable(OpenAmountAuthorityResult authority)
    {
        var result = Unavailable(authority.Reason, authority.EvidenceFacts.Concat(authority.ConflictFacts).Distinct().OrderBy(FactIdentity, StringComparer.Ordinal).ToList());
        result = ApplyOpenAuthority(result, authority);
        // Runs after ApplyOpenAuthority so the document-count population is the final one.
        SetPopulation(result, authority.ComparableDocumentCount, authority.ExpectedDocumentCount);
        return result;
    }

    /// <summary>
    /// Merges reconciliation evidence into the result's facts and records the open amounts, basis
    /// per document, effect counts and, when present, conflict details as attributes.
    /// </summary>
    internal static FinanceMetricResult ApplyOpenAuthority(FinanceMetricResult result, OpenAmountAuthorityResult authority)
    {
        // Picks the linked allocation and credit-adjustment facts for reporting their evidence
        // ids; matching on the type suffix covers both the AR and AP prefixes.
        var linkedFacts = authority.EvidenceFacts.Where(value => value.Linked && (value.Type.EndsWith("-allocation", StringComparison.Ordinal) || value.Type.EndsWith("-credit-adjustment", StringComparison.Ordinal)))
            .OrderBy(FactIdentity, StringComparer.Ordinal).ToList();
        result.Facts = OrderedFacts(result.Facts.Concat(authority.EvidenceFacts).Concat(authority.ConflictFacts));
        result.Attributes["openAmountBasisAuthority"] = authority.OpenAmountBasisAuthority;
        result.Attributes["linkedEffectEvidenceIds"] = EvidenceIds(linkedFacts);
        result.Attributes["linkedEffectDuplicateCount"] = authority.EquivalentCopyCount;
        result.Attributes["linkedEffectEconomicEffectCount"] = authority.EconomicEffectCount;
        result.Attributes["linkedEffectEvidenceFactCount"] = linkedFacts.Count;
        result.Attributes["openAmounts"] = new System.Collections.Generic.SortedDictionary<string, decimal>(authority.Amounts, StringComparer.Ordinal);
        result.Attributes["comparableDocumentCount"] = authority.ComparableDocumentCount;
        result.Attributes["economicDocumentCount"] = authority.ExpectedDocumentCount;
        result.Attributes["provenanceFactCount"] = result.Facts.Count;
        // Conflict attributes are written only when conflicts exist. AddCommitments reads
        // economicEffectConflictCount from here to block its value.
        if (authority.ConflictFacts.Count > 0) {
            result.Attributes["conflictingEconomicEffectIds"] = string.Join(",", authority.ConflictingEconomicEffectIds.ToArray());
            result.Attributes["conflictingEconomicEffectEvidenceIds"] = EvidenceIds(authority.ConflictFacts);
            result.Attributes["economicEffectConflictCount"] = authority.ConflictingEconomicEffectIds.Count;
            result.Attributes["conflictingCopyCount"] = authority.ConflictFacts.Count;
        }
        return result;
    }
    /// <summary>
    /// Accepts an inventory-days authority only when it matches this company, metric, unit, period
    /// end, as-of, source identity, query and coverage. Returns the status it contributes, or false
    /// with a reason.
    /// </summary>
    private static bool TryInventoryAuthority(OntologyFinanceInput input, OntologyMetricAuthority value, DateTime startUtc, DateTime endUtc, DateTime asOfUtc, out string resultStatus, out string reason)
    {
        resultStatus = "unavailable";
        reason = "Authoritative inventory-days metric evidence is unavailable; cash conversion cycle was not inferred.";
        // The authority may start on or before startUtc but must end exactly at endUtc and be as
        // of exactly asOfUtc. Sample sizes must be positive, with sample not above expected.
        if (value == null || !string.Equals(value.CompanyId, input.CompanyId, StringComparison.Ordinal) || !string.Equals(value.MetricCode, "item.inventory_days", StringComparison.Ordinal) || !string.Equals(value.Unit, "days", StringComparison.Ordinal) || !value.Value.HasValue || !value.Authoritative || string.IsNullOrWhiteSpace(value.CalculationVersion) || string.IsNullOrWhiteSpace(value.Status) || value.PeriodStartUtc == default(DateTime) || value.PeriodEndUtc == default(DateTime) || value.AsOfUtc == default(DateTime) || AuthorityUtc(value.PeriodStartUtc) > startUtc || AuthorityUtc(value.PeriodEndUtc) != endUtc || AuthorityUtc(value.AsOfUtc) != asOfUtc || value.EvidenceIds == null || !value.EvidenceIds.Any(item => !string.IsNullOrWhiteSpace(item)) || value.SampleSize <= 0 || value.ExpectedSampleSize <= 0 || value.SampleSize > value.ExpectedSampleSize)
            return false;
        if (string.IsNullOrWhiteSpace(value.EntityScope) || string.IsNullOrWhiteSpace(value.EvidenceNamespace) || string.IsNullOrWhiteSpace(value.EvidenceQuery) || string.IsNullOrWhiteSpace(value.RefreshRunId))
        {
            reason = "Inventory-days upstream source identity is incomplete.";
            return false;
        }
        // Only one fixed evidence namespace is accepted.
        if (!string.Equals(value.EvidenceNamespace, "local://ontology/commercial", StringComparison.Ordinal))
        {
            reason = "Inventory-days upstream evidence namespace is not approved.";
            return false;
        }
        // The claimed query must equal the one rebuilt from the authority's own identity fields.
        var expectedQuery = OntologyFinanceMetrics.BuildEvidenceQuery(value.EvidenceNamespace, value.CompanyId, value.EntityScope, value.MetricCode, value.CalculationVersion, AuthorityUtc(value.PeriodStartUtc), AuthorityUtc(value.PeriodEndUtc), AuthorityUtc(value.AsOfUtc), value.RefreshRunId);
        if (!string.Equals(value.EvidenceQuery, expectedQuery, StringComparison.Ordinal))
        {
            reason = "Inventory-days upstream evidence query does not match its claimed source identity.";
            return false;
        }
        var expectedCoverage = OntologyMath.Coverage(value.SampleSize, value.ExpectedSampleSize);
        // Coverage must agree with the counts within 1e-7 and lie in (0, 1].
        if (Math.Abs(value.Coverage - expectedCoverage) > 1e-7 || value.Coverage <= 0d || value.Coverage > 1d)
        {
            reason = "Inventory-days coverage authority is inconsistent or empty.";
            return false;
        }
        // Status is matched after trimming and lower-casing.
        var status = value.Status.Trim().ToLowerInvariant();
        // "exact" and "calculated" need full coverage and are both reported as calculated.
        if (status == "exact" || status == "calculated")
        {
            if (value.Coverage < 1d)
            {
                reason = "Exact or calculated inventory days require complete upstream coverage.";
                return false;
            }
            resultStatus = "calculated";
            reason = null;
            return true;
        }
        // "estimated" becomes partial when coverage is below 1.
        if (status == "estimated")
        {
            resultStatus = value.Coverage < 1d ? "partial" : "estimated";
            reason = null;
            return true;
        }
        // "partial" is accepted only with incomplete coverage; a partial status at full coverage
        // is rejected.
        if (status == "partial" && value.Coverage < 1d)
        {
            resultStatus = "partial";
            reason = null;
            return true;
        }
        reason = "Inventory-days status is unavailable or requires review.";
        return false;
    }

    /// <summary>
    /// A UTC value is returned as is, an unspecified kind is relabeled as UTC without shifting, and
    /// a local value is converted.
    /// </summary>
    private static DateTime AuthorityUtc(DateTime value)
    {
        if (value.Kind == DateTimeKind.Utc) return value;
        if (value.Kind == DateTimeKind.Unspecified) return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        return value.ToUniversalTime();
    }

    /// <summary>
    /// Facts of exactly the given type, ordered by identity.
    /// </summary>
    private static List<OntologyFinanceFact> OfType(IList<OntologyFinanceFact> facts, string type)
    { return facts.Where(value => string.Equals(value.Type, type, StringComparison.Ordinal)).OrderBy(FactIdentity, StringComparer.Ordinal).ToList(); }

    /// <summary>
    /// Facts of any listed type inside the period, capped at asOfUtc, ordered by identity.
    /// </summary>
    private static List<OntologyFinanceFact> TypesInPeriod(IList<OntologyFinanceFact> facts, DateTime startUtc, DateTime endUtc, DateTime asOfUtc, params string[] types)
    {
        var allowed = new HashSet<string>(types, StringComparer.Ordinal);
        return facts.Where(value => allowed.Contains(value.Type) && InPeriod(value, startUtc, endUtc, asOfUtc)).OrderBy(FactIdentity, StringComparer.Ordinal).ToList();
    }

    private static DateTime RequiredDate(string value, string name)
    { return Utc(value, name); }

    /// <summary>
    /// "company" matches all facts. "customer:", "supplier:" and "entity:" match EntityId,
    /// "project:" matches ProjectId and "account:" matches AccountNo. For example, "customer:C1"
    /// keeps facts with EntityId "C1".
    /// </summary>
    private static bool AppliesScope(OntologyFinanceFact fact, string scope)
    {
        if (string.Equals(scope, "company", StringComparison.Ordinal)) return true;
        // A scope with no colon, or with the colon first, keeps the whole scope as the value with
        // an empty kind.
        var separator = scope.IndexOf(':'); var kind = separator > 0 ? scope.Substring(0, separator) : string.Empty; var value = separator > 0 ? scope.Substring(separator + 1) : scope;
        if (kind == "customer" || kind == "supplier" || kind == "entity") return string.Equals(fact.EntityId, value, StringComparison.Ordinal);
        if (kind == "project") return string.Equals(fact.ProjectId, value, StringComparison.Ordinal);
        if (kind == "account") return string.Equals(fact.AccountNo, value, StringComparison.Ordinal);
        // An unknown kind or a bare value matches on either EntityId or ProjectId.
        return string.Equals(fact.EntityId, value, StringComparison.Ordinal) || string.Equals(fact.ProjectId, value, StringComparison.Ordinal);
    }

    /// <summary>
    /// Orders by identity, then Type, then DocumentId, all ordinal, so NormalizeFacts' dedup keeps
    /// the same copy every time.
    /// </summary>
    private static int CompareFacts(OntologyFinanceFact left, OntologyFinanceFact right)
    {
        var value = StringComparer.Ordinal.Compare(FactIdentity(left), FactIdentity(right)); if (value != 0) return value;
        value = StringComparer.Ordinal.Compare(left.Type, right.Type); if (value != 0) return value;
        return StringComparer.Ordinal.Compare(left.DocumentId, right.DocumentId);
    }
}
