/*
 * Computes finance and control metrics from a list of ontology facts for a reporting period and an
 * as-of cut-off. Calculate routes each metric code by prefix to a GL, project or tax family, and
 * every family repeats the same steps: select and order facts, check base-currency money through
 * FinanceMetricCalculator.ValidMoney, compute a value, record the population and attributes, then
 * set status through GlReview or Compliance. Any failed precondition returns an Unavailable result
 * that carries the facts it looked at, so evidence survives even without a number. Unknown codes
 * within a family, and unknown prefixes, throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class FinanceControlMetricCalculator
{
    /// <summary>
    /// Prefix matching is ordinal and case-sensitive, so "GL.reversal_rate" reaches the final throw
    /// instead of the GL branch; the einvoice, gst and sst prefixes all go to CalculateTax, which
    /// splits them again.
    /// </summary>
    public static FinanceMetricResult Calculate(string code, OntologyFinanceInput input, IList<OntologyFinanceFact> facts, DateTime periodStartUtc, DateTime periodEndUtc, DateTime asOfUtc)
    {
        if (code.StartsWith("gl.", StringComparison.Ordinal)) return CalculateGl(code, input, facts, periodStartUtc, periodEndUtc, asOfUtc);
        if (code.StartsWith("project.", StringComparison.Ordinal)) return CalculateProject(code, input, facts, periodStartUtc, periodEndUtc, asOfUtc);
        if (code.StartsWith("tax.", StringComparison.Ordinal) || code.StartsWith("einvoice.", StringComparison.Ordinal) || code.StartsWith("gst.", StringComparison.Ordinal) || code.StartsWith("sst.", StringComparison.Ordinal))
        {
            return CalculateTax(code, input, facts, periodStartUtc, periodEndUtc, asOfUtc);
        }
        throw new InvalidOperationException("Unsupported finance/control metric " + code + ".");
    }

    private static FinanceMetricResult CalculateGl(string code, OntologyFinanceInput input, IList<OntologyFinanceFact> facts, DateTime startUtc, DateTime endUtc, DateTime asOfUtc)
    {
        // Posting history is ordered by fact identity but not filtered by period, because reversal
        // originals and suspense items can predate the period; ordering by identity keeps the
        // evidence order the same across runs.
        var allPostings = facts.Where(value => value.Type == "gl-posting").OrderBy(FinanceMetricCalculator.FactIdentity, StringComparer.Ordinal).ToList();
        var postings = allPostings.Where(value => FinanceMetricCalculator.InPeriod(value, startUtc, endUtc, asOfUtc)).OrderBy(FinanceMetricCalculator.FactIdentity, StringComparer.Ordinal).ToList();
        // ToDictionary throws on a repeated fact identity, so duplicate posting IDs make every GL
        // code fail here, balance trend included, before any branch runs.
        var historicalById = allPostings.ToDictionary(FinanceMetricCalculator.FactIdentity, StringComparer.Ordinal);
        // Balance trend and suspense persistence are dispatched before the empty-period check
        // because they read snapshots or the full posting history, not the period postings.
        if (code == "gl.account_balance_trend") return BalanceTrend(input, facts, startUtc, endUtc);
        if (code == "gl.suspense_persistence_count") return SuspensePersistence(input, facts, allPostings, asOfUtc);
        // From here on every branch can rely on at least one period posting, which keeps the
        // division in the reversal-rate branch away from zero.
        if (postings.Count == 0) return FinanceMetricCalculator.Unavailable("No GL postings are available for the period.", postings);

        string moneyFailure;
        if (!FinanceMetricCalculator.ValidMoney(postings, input.BaseCurrency, false, out moneyFailure)) return FinanceMetricCalculator.Unavailable(moneyFailure, postings);

        if (code == "gl.unusual_posting_amount_count")
        {
            // Only period reversals that validate against the full history are taken;
            // IsValidReversal looks the original up in historicalById, so an original posted
            // before the period still counts.
            var reversalHistory = postings.Where(value => IsValidReversal(value, historicalById)).ToList();
            var excluded = new HashSet<string>(reversalHistory.Select(FinanceMetricCalculator.FactIdentity), StringComparer.Ordinal);
            // The IDs added here are the originals named by each valid reversal, so both halves of
            // a reversal pair drop out of the outlier population rather than inflating an
            // account's median.
            foreach (var invalidReversal in reversalHistory.Select(value => value.ReversalOfFactId)) excluded.Add(invalidReversal);
            // Distinct merges several reversals of the same original; these originals join the
            // evidence even when they lie outside the period.
            var reversals = reversalHistory.Select(value => historicalById[value.ReversalOfFactId]).Distinct().OrderBy(FinanceMetricCalculator.FactIdentity, StringComparer.Ordinal).ToList();
            var ordinaryPostings = postings.Where(value => !excluded.Contains(FinanceMetricCalculator.FactIdentity(value))).ToList();
            var outliers = new List<OntologyFinanceFact>();
            var thresholds = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
            // Accounts are judged separately, with postings lacking an account number pooled under
            // the empty key, so one large account cannot widen the threshold for a small one.
            foreach (var group in ordinaryPostings.GroupBy(value => value.AccountNo ?? string.Empty, StringComparer.Ordinal))
            {
                var amounts = group.Select(value => Math.Abs(value.BaseAmount.Value)).ToList();
                var median = OntologyMath.Median(amounts);
                var mad = OntologyMath.MedianAbsoluteDeviation(amounts);
                // The band is the larger of three MADs or 20% of the median. Example: median 100
                // and MAD 10 give 100 + max(30, 20) = 130; with MAD 2 the floor applies, 100 +
                // max(6, 20) = 120, and only absolute amounts above the threshold are outliers.
                var threshold = median + Math.Max(3m * mad, median * 0.20m);
                thresholds[group.Key] = threshold;
                outliers.AddRange(group.Where(value => Math.Abs(value.BaseAmount.Value) > threshold));
            }
            var result = FinanceMetricCalculator.Result(outliers.Count, FinanceMetricCalculator.OrderedFacts(postings.Concat(reversals)));
            // The population reported is every period posting, although the reversal pairs removed
            // above were not scored against a threshold.
            FinanceMetricCalculator.SetPopulation(result, postings.Count, postings.Count);
            result.Attributes["perAccountThresholds"] = thresholds;
            result.Attributes["periodPostingCount"] = postings.Count;
            result.Attributes["historicalOriginalCount"] = reversals.Count;
            result.Attributes["historicalOriginalEvidenceIds"] = FinanceMetricCalculator.EvidenceIds(reversals);
            result.Attributes["reversalAuthorityScope"] = "history-through-effective-end";
            return GlReview(result, outliers.Count > 0);
        }

        if (code == "gl.unusual_posting_frequency_count") return PostingFrequency(postings);

        if (code == "gl.unexpected_combination_count")
        {
            // Only postings carrying combination authority are judged; the rest are left out of
            // both the value and the population rather than counted as expected.
            var authoritative = postings.Where(value => value.CombinationAuthority).ToList();
            if (authoritative.Count == 0) return FinanceMetricCalculator.Unavailable("No authoritative account-party/document combination rules were observed.", postings);
            var values = authoritative.Where(value => !value.ExpectedCombination).ToList();
            var result = FinanceMetricCalculator.Result(values.Count, authoritative);
            FinanceMetricCalculator.SetPopulation(result, authoritative.Count, authoritative.Count);
            return GlReview(result, values.Count > 0);
        }

        if (code == "gl.duplicate_pattern_count")
        {
            // Postings match when account, document timestamp, reference and amount agree; posting
            // date and actor are not part of the key.
            var duplicateGroups = postings.GroupBy(DuplicateKey, StringComparer.Ordinal).Where(group => group.Count() > 1).ToList();
            var values = duplicateGroups.SelectMany(group => group).ToList();
            // Each group adds its size minus one, so three matching postings count as two
            // duplicates and the first of each group is treated as the legitimate one.
            var result = FinanceMetricCalculator.Result(duplicateGroups.Sum(group => group.Count() - 1), postings);
            FinanceMetricCalculator.SetPopulation(result, postings.Count, postings.Count);
            return GlReview(result, result.Value > 0);
        }

        if (code == "gl.late_posting_count")
        {
            // The gap is posting time minus document time and must exceed seven whole days.
            // Example: a document on day 1 posted on day 9 is late; one posted on day 8 (exactly 7
            // days) is not.
            var values = postings.Where(value => (PostingUtc(value) - DocumentUtc(value)).TotalDays > 7d).ToList();
            var result = FinanceMetricCalculator.Result(values.Count, postings);
            FinanceMetricCalculator.SetPopulation(result, postings.Count, postings.Count);
            return GlReview(result, values.Count > 0);
        }

        if (code == "gl.backdated_entry_count")
        {
            // A posting is backdated when its document date falls before the period start while
            // the posting itself lands on or after it.
            var values = postings.Where(value => DocumentUtc(value) < startUtc && PostingUtc(value) >= startUtc).ToList();
            var result = FinanceMetricCalculator.Result(values.Count, postings);
            FinanceMetricCalculator.SetPopulation(result, postings.Count, postings.Count);
            return GlReview(result, values.Count > 0);
        }

        if (code == "gl.journal_concentration")
        {
            var total = postings.Sum(value => Math.Abs(value.BaseAmount.Value));
            // A zero absolute total would make the share undefined, so it is reported as
            // unavailable rather than zero.
            if (total == 0m) return FinanceMetricCalculator.Unavailable("Journal concentration is undefined when absolute posting value is zero.", postings);
            // The value is the largest single actor's share of absolute posting value, with blank
            // actors pooled. Example: actor A 600 and actor B 400 give 600 / 1000 = 0.6.
            var maximum = postings.GroupBy(value => value.ActorId ?? string.Empty, StringComparer.Ordinal).Select(group => group.Sum(value => Math.Abs(value.BaseAmount.Value))).Max();
            var result = FinanceMetricCalculator.Result(maximum / total, postings);
            FinanceMetricCalculator.SetPopulation(result, postings.Count, postings.Count);
            // Concentration is passed with review false, so this branch is never flagged for
            // review whatever share it finds.
            return GlReview(result, false);
        }

        if (code == "gl.reversal_rate")
        {
            // Any posting that names an original counts as a reversal attempt; attempts that fail
            // IsValidReversal are tallied separately and still trigger review.
            var reversals = postings.Where(value => !string.IsNullOrWhiteSpace(value.ReversalOfFactId)).ToList();
            var validReversals = new List<OntologyFinanceFact>();
            var invalidReversals = 0;
            foreach (var reversal in reversals)
            {
                if (IsValidReversal(reversal, historicalById)) validReversals.Add(reversal);
                else invalidReversals++;
            }
            var originals = validReversals.Select(value => historicalById[value.ReversalOfFactId]).Distinct().OrderBy(FinanceMetricCalculator.FactIdentity, StringComparer.Ordinal).ToList();
            // The rate divides valid reversals by all period postings. Example: 2 valid reversals
            // among 10 postings give 0.2; originals from earlier periods join the evidence without
            // entering the denominator.
            var result = FinanceMetricCalculator.Result(validReversals.Count / (decimal)postings.Count, FinanceMetricCalculator.OrderedFacts(postings.Concat(originals)));
            FinanceMetricCalculator.SetPopulation(result, postings.Count, postings.Count);
            result.Attributes["reversalCount"] = validReversals.Count;
            result.Attributes["invalidReversalCount"] = invalidReversals;
            result.Attributes["periodPostingCount"] = postings.Count;
            result.Attributes["historicalAuthorityPostingCount"] = allPostings.Count;
            result.Attributes["historicalOriginalCount"] = originals.Count;
            result.Attributes["historicalOriginalEvidenceIds"] = FinanceMetricCalculator.EvidenceIds(originals);
            result.Attributes["reversalAuthorityScope"] = "history-through-effective-end";
            return GlReview(result, validReversals.Count > 0 || invalidReversals > 0);
        }

        throw new InvalidOperationException("Unsupported GL metric " + code + ".");
    }

    private static FinanceMetricResult BalanceTrend(OntologyFinanceInput input, IList<OntologyFinanceFact> facts, DateTime startUtc, DateTime endUtc)
    {
        // Snapshots are read from all facts with no period filter; the period applies through
        // exact timestamp matching further down.
        var snapshots = facts.Where(value => value.Type == "gl-balance-snapshot").OrderBy(FinanceMetricCalculator.FactIdentity, StringComparer.Ordinal).ToList();
        if (snapshots.Count == 0) return GlReview(FinanceMetricCalculator.Unavailable("Authoritative opening and closing GL balance snapshots are unavailable.", snapshots), false);
        string moneyFailure;
        if (!FinanceMetricCalculator.ValidMoney(snapshots, input.BaseCurrency, false, out moneyFailure)) return GlReview(FinanceMetricCalculator.Unavailable(moneyFailure, snapshots), false);
        // Every snapshot, not only those of the requested account, must carry balance authority
        // and at least one non-blank evidence ID, or the whole trend is unavailable.
        if (snapshots.Any(value => !value.BalanceAuthority || value.EvidenceIds == null || !value.EvidenceIds.Any(id => !string.IsNullOrWhiteSpace(id)))) return GlReview(FinanceMetricCalculator.Unavailable("GL balance snapshots require explicit balance authority and evidence IDs.", snapshots), false);
        var changes = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
        var evidence = new List<OntologyFinanceFact>();
        foreach (var group in snapshots.GroupBy(value => value.AccountNo ?? string.Empty, StringComparer.Ordinal).OrderBy(value => value.Key, StringComparer.Ordinal))
        {
            // Opening snapshots must be stamped exactly at the period start and closing ones
            // exactly at the period end; any other timestamp is ignored.
            var opening = group.Where(value => string.Equals(value.BalanceSnapshotRole, "opening", StringComparison.Ordinal) && FinanceMetricCalculator.FactUtc(value) == startUtc).ToList();
            var closing = group.Where(value => string.Equals(value.BalanceSnapshotRole, "closing", StringComparison.Ordinal) && FinanceMetricCalculator.FactUtc(value) == endUtc).ToList();
            // An account needs exactly one opening and one closing snapshot; none or duplicates
            // leave it out of the changes instead of choosing one.
            if (opening.Count != 1 || closing.Count != 1) continue;
            // The trend is closing minus opening. Example: opening 500 and closing 650 give a
            // change of 150.
            changes[group.Key] = closing[0].BaseAmount.Value - opening[0].BaseAmount.Value;
            evidence.Add(opening[0]);
            evidence.Add(closing[0]);
        }
        // Without an "account:" scope there is no single account to report, so per-account changes
        // are attached to an unavailable result instead of being summed.
        if (!input.EntityScope.StartsWith("account:", StringComparison.Ordinal))
        {
            var result = FinanceMetricCalculator.Unavailable("GL account balance trend requires account scope; snapshot-backed per-account evidence is provided without aggregation.", evidence);
            result.Attributes["perAccountTrends"] = changes;
            result.Attributes["balanceAuthority"] = "opening-closing-snapshots";
            return GlReview(result, false);
        }
        // The scope text after the prefix is the account number; "account:4000" selects account
        // "4000".
        var account = input.EntityScope.Substring("account:".Length);
        decimal change;
        if (!changes.TryGetValue(account, out change)) return GlReview(FinanceMetricCalculator.Unavailable("Complete authoritative opening and closing snapshots are unavailable for the requested account.", snapshots), false);
        var selected = evidence.Where(value => string.Equals(value.AccountNo, account, StringComparison.Ordinal)).ToList();
        var measured = FinanceMetricCalculator.Result(change, selected);
        // The population is the opening and closing snapshot pair, hence 2 of 2.
        FinanceMetricCalculator.SetPopulation(measured, 2, 2);
        // Setting Status first means GlReview, called with review false, keeps "calculated" here.
        measured.Status = "calculated";
        measured.Attributes["accountNo"] = account;
        measured.Attributes["balanceAuthority"] = "opening-closing-snapshots";
        return GlReview(measured, false);
    }

    private static FinanceMetricResult SuspensePersistence(OntologyFinanceInput input, IList<OntologyFinanceFact> facts, IList<OntologyFinanceFact> allPostings, DateTime asOfUtc)
    {
        // Suspense persistence works over all postings through as-of, since an old suspense item
        // matters regardless of the period.
        if (allPostings.Count == 0) return FinanceMetricCalculator.Unavailable("No GL posting evidence is available as-of.", allPostings);
        string moneyFailure;
        if (!FinanceMetricCalculator.ValidMoney(allPostings, input.BaseCurrency, false, out moneyFailure)) return FinanceMetricCalculator.Unavailable(moneyFailure, allPostings);
        var byId = allPostings.ToDictionary(FinanceMetricCalculator.FactIdentity, StringComparer.Ordinal);
        var reversals = allPostings.Where(value => IsValidReversal(value, byId)).ToList();
        // The set starts with originals closed by a valid reversal; temporally valid resolutions
        // are added below, so either way of clearing marks an item as resolved.
        var reversed = new HashSet<string>(reversals.Select(value => value.ReversalOfFactId), StringComparer.Ordinal);
        // A resolution must be authoritative, carry resolution authority and a non-blank evidence
        // ID, point at a known posting that sits in a suspense account, and share that posting's
        // account number.
        var resolutions = facts.Where(value => value.Type == "gl-suspense-resolution" && value.Authoritative && value.ResolutionAuthority && !string.IsNullOrWhiteSpace(value.ResolutionOfFactId) && value.EvidenceIds != null && value.EvidenceIds.Any(id => !string.IsNullOrWhiteSpace(id)) && byId.ContainsKey(value.ResolutionOfFactId) && byId[value.ResolutionOfFactId].SuspenseAccount && string.Equals(value.AccountNo, byId[value.ResolutionOfFactId].AccountNo, StringComparison.Ordinal)).OrderBy(FinanceMetricCalculator.FactIdentity, StringComparer.Ordinal).ToList();
        var temporalResolutions = resolutions.Where(value => FinanceMetricCalculator.FactUtc(value) >= PostingUtc(byId[value.ResolutionOfFactId])).ToList();
        // Resolutions dated before the posting they claim to resolve do not clear it, but they
        // stay in the evidence and are counted in an attribute.
        var invalidTemporalResolutions = resolutions.Where(value => FinanceMetricCalculator.FactUtc(value) < PostingUtc(byId[value.ResolutionOfFactId])).ToList();
        foreach (var resolution in temporalResolutions) reversed.Add(resolution.ResolutionOfFactId);
        // Reversal postings are not candidates themselves, so a reversal booked to a suspense
        // account is not reported as a new open item.
        var candidates = allPostings.Where(value => value.SuspenseAccount && string.IsNullOrWhiteSpace(value.ReversalOfFactId)).ToList();
        // An item counts only when more than 30 days old at as-of. Example: posted 31 days before
        // as-of and unresolved, it counts; posted exactly 30 days before, it does not.
        var unresolved = candidates.Where(value => !reversed.Contains(FinanceMetricCalculator.FactIdentity(value)) && (asOfUtc - PostingUtc(value)).TotalDays > 30d).ToList();
        // Evidence combines the full history with every reversal and resolution considered, with
        // duplicates removed.
        var evidence = allPostings.Concat(reversals).Concat(temporalResolutions).Concat(invalidTemporalResolutions).Distinct().ToList();
        var result = FinanceMetricCalculator.Result(unresolved.Count, evidence);
        FinanceMetricCalculator.SetPopulation(result, allPostings.Count, allPostings.Count);
        result.Attributes["suspenseCandidateCount"] = candidates.Count;
        result.Attributes["authoritativeResolutionCount"] = temporalResolutions.Count;
        result.Attributes["invalidTemporalResolutionCount"] = invalidTemporalResolutions.Count;
        result.Attributes["temporalAuthority"] = "resolution-on-or-after-original-through-effective-end";
        return GlReview(result, unresolved.Count > 0);
    }

    private static FinanceMetricResult PostingFrequency(IList<OntologyFinanceFact> postings)
    {
        var accountThresholds = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
        var sparseAccounts = new List<string>();
        var accountDays = 0;
        var sufficientAccountDays = 0;
        var outliers = 0;
        foreach (var account in postings.GroupBy(value => value.AccountNo ?? string.Empty, StringComparer.Ordinal).OrderBy(value => value.Key, StringComparer.Ordinal))
        {
            // Postings are bucketed by the UTC calendar day of posting, so the count per bucket is
            // postings on that account and day; days with no postings do not appear.
            var days = account.GroupBy(value => PostingUtc(value).Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), StringComparer.Ordinal).Select(group => new { Count = group.Count(), Facts = group.ToList() }).OrderBy(value => FinanceMetricCalculator.FactIdentity(value.Facts[0]), StringComparer.Ordinal).ToList();
            accountDays += days.Count;
            // An account with fewer than ten distinct posting days lacks a usable baseline and is
            // listed as sparse rather than scored.
            if (days.Count < 10)
            {
                sparseAccounts.Add(account.Key);
                continue;
            }
            sufficientAccountDays += days.Count;
            var counts = days.Select(value => (decimal)value.Count).OrderBy(value => value).ToList();
            // The threshold is twice the 90th percentile of daily counts, with a floor of 3.
            // Example: a percentile of 4 gives 8; a percentile of 1 gives max(3, 2) = 3.
            var threshold = Math.Max(3m, OntologyMath.Percentile(counts, 0.90m) * 2m);
            accountThresholds[account.Key] = threshold;
            outliers += days.Count(value => value.Count > threshold);
        }
        // When every account is sparse no value can be produced, but thresholds and the sparse
        // list are still returned.
        if (sufficientAccountDays == 0)
        {
            var unavailable = FinanceMetricCalculator.Unavailable("Account-specific posting frequency requires at least ten account-day observations.", postings);
            unavailable.Attributes["sparseAccounts"] = string.Join(",", sparseAccounts.ToArray());
            unavailable.Attributes["perAccountFrequencyThresholds"] = accountThresholds;
            return GlReview(unavailable, false);
        }
        var result = FinanceMetricCalculator.Result(outliers, postings);
        // The population reports account-days that were scored against account-days observed, so
        // sparse accounts show up as the gap.
        FinanceMetricCalculator.SetPopulation(result, sufficientAccountDays, accountDays);
        result.Attributes["minimumAccountDayHistory"] = 10;
        result.Attributes["sparseAccounts"] = string.Join(",", sparseAccounts.ToArray());
        result.Attributes["perAccountFrequencyThresholds"] = accountThresholds;
        result = GlReview(result, outliers > 0);
        // This runs after GlReview, so sparse accounts override its status: the result becomes
        // partial, and evidence stays requires_review only when an outlier was found.
        if (sparseAccounts.Count > 0)
        {
            result.Status = "partial";
            result.EvidenceStatus = outliers > 0 ? "requires_review" : "partial";
        }
        return result;
    }

    private static FinanceMetricResult CalculateProject(string code, OntologyFinanceInput input, IList<OntologyFinanceFact> facts, DateTime startUtc, DateTime endUtc, DateTime asOfUtc)
    {
        // An empty evidence list is returned because project facts are not looked at when the
        // feature is off.
        if (!input.ProjectAccountingEnabled) return FinanceMetricCalculator.Unavailable("Project accounting is not enabled for this company.", new List<OntologyFinanceFact>());

        // Project AR and AP facts are kept regardless of period because they describe open
        // balances; all other project facts must pass InPeriod.
        var projectFacts = facts.Where(value => value.Type.StartsWith("project-", StringComparison.Ordinal) && ((value.Type == "project-ar" || value.Type == "project-ap") || FinanceMetricCalculator.InPeriod(value, startUtc, endUtc, asOfUtc))).OrderBy(FinanceMetricCalculator.FactIdentity, StringComparer.Ordinal).ToList();
        if (projectFacts.Count == 0) return FinanceMetricCalculator.Unavailable("No project evidence is available for the period.", projectFacts);

        if (code == "project.margin") return ProjectMargin(input, projectFacts);

        // Codes outside this map get an empty type; margin and unassigned usage are handled before
        // the type is used, and any other code then throws below.
        string type = code == "project.revenue" ? "project-revenue"
            : code == "project.direct_cost" ? "project-direct-cost"
            : code == "project.purchases" ? "project-purchase"
            : code == "project.stock_usage" ? "project-stock-usage"
            : code == "project.ar_outstanding" ? "project-ar"
            : code == "project.ap_outstanding" ? "project-ap"
            : string.Empty;

        if (code == "project.unassigned_usage")
        {
            // Only facts marked as requiring a project are candidates; with none, the loop is
            // skipped and the result is a measured 0 with status exact.
            var candidates = projectFacts.Where(value => value.ProjectRequired).OrderBy(FinanceMetricCalculator.FactIdentity, StringComparer.Ordinal).ToList();
            var unassigned = 0m;
            var validCandidates = 0;
            var evidence = new List<OntologyFinanceFact>(candidates);
            var invalidReasons = new SortedDictionary<string, string>(StringComparer.Ordinal);
            var projectBackedProvenanceIds = new SortedSet<string>(StringComparer.Ordinal);
            var conflictingEffectIds = new SortedSet<string>(StringComparer.Ordinal);
            var conflictingEffectProvenanceIds = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var candidate in candidates)
            {
                var openAmountCandidate = candidate.Type == "project-ar" || candidate.Type == "project-ap";
                if (openAmountCandidate)
                {
                    var prefix = candidate.Type == "project-ar" ? "ar-" : "ap-";
                    // Each AR or AP candidate is resolved on its own against the full fact list,
                    // so one candidate with broken open-amount authority is excluded without
                    // voiding the others.
                    var resolution = FinanceMetricCalculator.ResolveOpenAmounts(new List<OntologyFinanceFact> { candidate }, facts, input.BaseCurrency, prefix);
                    evidence.AddRange(resolution.EvidenceFacts);
                    evidence.AddRange(resolution.ConflictFacts);
                    // Only linked evidence facts contribute IDs to the project-backed provenance
                    // list; conflict facts are tracked apart.
                    foreach (var id in FinanceMetricCalculator.EvidenceIds(resolution.EvidenceFacts.Where(value => value.Linked).ToList()))
                    {
                        projectBackedProvenanceIds.Add(id);
                    }
                    foreach (var id in resolution.ConflictingEconomicEffectIds) conflictingEffectIds.Add(id);
                    foreach (var id in FinanceMetricCalculator.EvidenceIds(resolution.ConflictFacts)) conflictingEffectProvenanceIds.Add(id);
                    if (!resolution.IsValid)
                    {
                        invalidReasons[FinanceMetricCalculator.FactIdentity(candidate)] = resolution.Reason;
                        continue;
                    }
                    // Open amounts are looked up by the candidate's document ID, and only
                    // candidates with a blank project ID add to the unassigned total, in absolute
                    // value.
                    if (string.IsNullOrWhiteSpace(candidate.ProjectId)) unassigned += Math.Abs(resolution.Amounts[candidate.DocumentId]);
                }
                else
                {
                    string amountFailure;
                    if (!FinanceMetricCalculator.ValidMoney(new List<OntologyFinanceFact> { candidate }, input.BaseCurrency, false, out amountFailure))
                    {
                        invalidReasons[FinanceMetricCalculator.FactIdentity(candidate)] = amountFailure;
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(candidate.ProjectId)) unassigned += Math.Abs(candidate.BaseAmount.Value);
                }
                // Valid candidates that do have a project are still counted, so they widen the
                // population without adding to the value.
                validCandidates++;
            }
            var evidenceValue2 = FinanceMetricCalculator.OrderedFacts(evidence);
            // The result is unavailable only when nothing was valid and at least one candidate
            // failed.
            var result = validCandidates == 0 && invalidReasons.Count > 0 ? FinanceMetricCalculator.Unavailable("No project-required candidate has complete amount/link authority.", evidenceValue2) : FinanceMetricCalculator.Result(unassigned, evidenceValue2);
            FinanceMetricCalculator.SetPopulation(result, validCandidates, candidates.Count);
            // Exact means no candidate failed; partial means some failed but at least one passed.
            // Example: 5 candidates with 1 failure give partial, with population 4 of 5.
            result.Status = invalidReasons.Count == 0 ? "exact" : validCandidates > 0 ? "partial" : "unavailable";
            result.EvidenceStatus = invalidReasons.Count == 0 ? "verified" : validCandidates > 0 ? "partial" : "unavailable";
            if (invalidReasons.Count > 0 && validCandidates > 0) result.Reason = "Some project-required candidates were excluded because amount or linkage authority was incomplete.";
            result.Attributes["validCandidateCount"] = validCandidates;
            result.Attributes["invalidCandidateCount"] = invalidReasons.Count;
            result.Attributes["invalidCandidateFactIds"] = invalidReasons.Keys.OrderBy(value => value, StringComparer.Ordinal).ToList();
            result.Attributes["candidateAuthorityFailureReasons"] = invalidReasons;
            result.Attributes["linkedEffectEvidenceIds"] = new List<string>(projectBackedProvenanceIds);
            result.Attributes["conflictingEconomicEffectIds"] = string.Join(",", conflictingEffectIds.ToArray());
            result.Attributes["conflictingEconomicEffectEvidenceIds"] = new List<string>(conflictingEffectProvenanceIds);
            result.Attributes["provenanceFactCount"] = evidenceValue2.Count;
            AddProjectRelationships(result, projectFacts);
            return result;
        }
        // This throw happens only after the feature and evidence checks, so an unsupported project
        // code can return unavailable instead of throwing.
        if (string.IsNullOrWhiteSpace(type)) throw new InvalidOperationException("Unsupported project metric " + code + ".");

        var selected = projectFacts.Where(value => value.Type == type).ToList();
        if (selected.Count == 0) return FinanceMetricCalculator.Unavailable("No " + type + " evidence is available for the period.", selected);
        // For cost-type metrics every selected fact must be cost-verified; a single unverified
        // fact makes the whole metric unavailable rather than counting it as zero.
        if ((type == "project-direct-cost" || type == "project-stock-usage") && selected.Any(value => !value.CostVerified)) return FinanceMetricCalculator.Unavailable("Project cost evidence is not verified; missing cost was not treated as zero.", selected);
        bool openAmounts = type == "project-ar" || type == "project-ap";
        OpenAmountAuthorityResult openResolution = null;
        decimal value0;
        if (openAmounts)
        {
            var prefix = type == "project-ar" ? "ar-" : "ap-";
            // All selected AR or AP facts are resolved together, so any invalid resolution returns
            // the open-amount unavailable result for the whole metric.
            openResolution = FinanceMetricCalculator.ResolveOpenAmounts(selected, facts, input.BaseCurrency, prefix);
            if (!openResolution.IsValid) return FinanceMetricCalculator.OpenAmountUnavailable(openResolution);
            value0 = openResolution.Amounts.Values.Sum();
        }
        else
        {
            string failure;
            if (!FinanceMetricCalculator.ValidMoney(selected, input.BaseCurrency, false, out failure)) return FinanceMetricCalculator.Unavailable(failure, selected);
            // Non-open metrics sum signed base amounts, unlike unassigned usage, which sums
            // absolute values.
            value0 = selected.Sum(value => value.BaseAmount.Value);
        }
        var outcome = FinanceMetricCalculator.ExactPopulation(value0, selected);
        // The open-amount authority is applied to the outcome only when AR or AP resolution took
        // place.
        if (openResolution != null) outcome = FinanceMetricCalculator.ApplyOpenAuthority(outcome, openResolution);
        AddProjectRelationships(outcome, projectFacts);
        return outcome;
    }

    private static FinanceMetricResult ProjectMargin(OntologyFinanceInput input, IList<OntologyFinanceFact> projectFacts)
    {
        var revenue = projectFacts.Where(value => value.Type == "project-revenue").ToList();
        var cost = projectFacts.Where(value => value.Type == "project-direct-cost").ToList();
        if (revenue.Count == 0) return FinanceMetricCalculator.Unavailable("No project revenue is available for margin.", revenue);
        string failure;
        if (!FinanceMetricCalculator.ValidMoney(revenue, input.BaseCurrency, false, out failure)) return FinanceMetricCalculator.Unavailable(failure, revenue);
        // Every cost fact must be cost-verified, carry coverage authority and be linked; missing
        // or partially authorised cost makes margin unavailable rather than treating cost as zero.
        if (cost.Count == 0 || cost.Any(value => !value.CostVerified || !value.CoverageAuthority || !value.Linked)) return FinanceMetricCalculator.Unavailable("Verified detail-linked project direct cost authority is unavailable; project profitability was not guessed.", revenue.Concat(cost).ToList());
        if (!FinanceMetricCalculator.ValidMoney(cost, input.BaseCurrency, false, out failure)) return FinanceMetricCalculator.Unavailable(failure, cost);
        // Revenue lines lacking a document or detail ID cannot be covered. Revenue facts sharing
        // the same project, document and detail map to one line key.
        var revenueByLine = revenue.Where(value => !string.IsNullOrWhiteSpace(value.DocumentId) && !string.IsNullOrWhiteSpace(value.DetailId)).GroupBy(value => RevenueKey(value.ProjectId, value.DocumentId, value.DetailId), StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var coveredKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in cost)
        {
            // The key combines the cost's own project ID with the revenue document and detail it
            // claims to cover, so cost can only cover revenue on the same project.
            var key = RevenueKey(value.ProjectId, value.CoveredRevenueDocumentId, value.CoveredRevenueDetailId);
            // A single cost fact that fails to resolve makes margin unavailable instead of being
            // dropped.
            if (!revenueByLine.ContainsKey(key)) return FinanceMetricCalculator.Unavailable("Project cost linkage does not resolve to an authoritative revenue document detail.", revenue.Concat(cost).ToList());
            coveredKeys.Add(key);
        }
        var coveredRevenueFacts = revenue.Where(value => coveredKeys.Contains(RevenueKey(value.ProjectId, value.DocumentId, value.DetailId))).ToList();
        var totalRevenue = revenue.Sum(value => value.BaseAmount.Value);
        var coveredRevenue = coveredRevenueFacts.Sum(value => value.BaseAmount.Value);
        // Margin divides by covered revenue, so zero covered revenue is reported as unavailable
        // rather than dividing.
        if (coveredRevenue == 0m) return FinanceMetricCalculator.Unavailable("No revenue has verified project cost coverage.", revenue.Concat(cost).ToList());
        var totalCost = cost.Sum(value => value.BaseAmount.Value);
        // Margin is (covered revenue - total cost) / covered revenue. Example: covered 1000 and
        // cost 700 give 0.3, while revenue with no linked cost is left out of the ratio.
        var result = FinanceMetricCalculator.Result((coveredRevenue - totalCost) / coveredRevenue, coveredRevenueFacts.Concat(cost).ToList());
        var coverage = totalRevenue == 0m ? 0m : coveredRevenue / totalRevenue;
        result.Attributes["costCoverage"] = coverage;
        result.Attributes["coveredRevenue"] = coveredRevenue;
        result.Attributes["totalRevenue"] = totalRevenue;
        // Coverage is covered revenue over total revenue. Example: 1000 covered of 1250 gives 0.8,
        // so the margin is estimated with partial evidence; only full coverage gives calculated
        // and reconciled.
        result.Status = coverage == 1m ? "calculated" : "estimated";
        result.EvidenceStatus = coverage == 1m ? "reconciled" : "partial";
        // The population counts covered revenue facts plus cost facts, against all revenue and
        // cost facts.
        FinanceMetricCalculator.SetPopulation(result, coveredRevenueFacts.Count + cost.Count, revenue.Count + cost.Count);
        AddProjectRelationships(result, projectFacts);
        return result;
    }

    private static string RevenueKey(string projectId, string documentId, string detailId)
    {
        // The unit-separator character keeps parts from merging, so "a"+"bc" and "ab"+"c" give
        // different keys; null parts become empty.
        return (projectId ?? string.Empty) + "\x1f" + (documentId ?? string.Empty) + "\x1f" + (detailId ?? string.Empty);
    }

    private static FinanceMetricResult CalculateTax(string code, OntologyFinanceInput input, IList<OntologyFinanceFact> facts, DateTime startUtc, DateTime endUtc, DateTime asOfUtc)
    {
        if (code.StartsWith("gst.", StringComparison.Ordinal) || code.StartsWith("sst.", StringComparison.Ordinal))
        {
            // GST and SST codes only check whether the latest processor or payment status is
            // proven; nothing else about filing is computed.
            var proof = ProcessorProof(code, facts, startUtc, endUtc, asOfUtc);
            proof.Attributes["interpretation"] = "Source-backed status only; no filing or payment truth is inferred.";
            return proof;
        }

        if (code.StartsWith("einvoice.", StringComparison.Ordinal))
        {
            // Only authoritative status facts inside the period are counted, and they also form
            // the population.
            var statuses = facts.Where(value => value.Type == "einvoice-status" && value.Authoritative && FinanceMetricCalculator.InPeriod(value, startUtc, endUtc, asOfUtc)).ToList();
            if (statuses.Count == 0) return FinanceMetricCalculator.Unavailable("No authoritative e-Invoice status evidence is available.", statuses);
            // Submission and rejection codes pick their status; every other einvoice code counts
            // cancellations. Status text is compared case-insensitively.
            string wanted = code == "einvoice.submission_count" ? "submitted" : code == "einvoice.rejection_count" ? "rejected" : "cancelled";
            var selected = statuses.Where(value => string.Equals(value.EinvoiceStatus, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            var measured = FinanceMetricCalculator.Result(selected.Count, selected);
            FinanceMetricCalculator.SetPopulation(measured, statuses.Count, statuses.Count);
            // Rejections and cancellations need review whenever any are found; submissions never
            // do.
            measured.Status = selected.Count > 0 && wanted != "submitted" ? "requires_review" : "exact";
            measured.EvidenceStatus = measured.Status == "requires_review" ? "requires_review" : "reconciled";
            return Compliance(measured);
        }

        if (code == "tax.entity_completeness")
        {
            // Each entity is judged on its latest authoritative tax-party fact, by fact time and
            // then by descending identity, so older facts for the same entity are ignored.
            var entities = facts.Where(value => value.Type == "tax-party" && value.Authoritative && value.TaxAuthorityObserved).GroupBy(value => value.EntityId ?? string.Empty, StringComparer.Ordinal).Select(group => group.OrderByDescending(FinanceMetricCalculator.FactUtc).ThenByDescending(FinanceMetricCalculator.FactIdentity, StringComparer.Ordinal).First()).OrderBy(value => value.EntityId, StringComparer.Ordinal).ToList();
            if (entities.Count == 0) return FinanceMetricCalculator.Unavailable("Authoritative party tax-entity evidence is incomplete.", entities);
            // The value is the share of entities with a tax entity ID. Example: 3 of 4 entities
            // give 0.75, which is below 1 and so requires review.
            var measured = FinanceMetricCalculator.Result(entities.Count(value => !string.IsNullOrWhiteSpace(value.TaxEntityId)) / (decimal)entities.Count, entities);
            FinanceMetricCalculator.SetPopulation(measured, entities.Count, entities.Count);
            measured.Status = measured.Value < 1m ? "requires_review" : "calculated";
            measured.EvidenceStatus = measured.Status == "requires_review" ? "requires_review" : "reconciled";
            return Compliance(measured);
        }

        var selectedTaxFacts = facts.Where(value => value.Type == "tax-document" && FinanceMetricCalculator.InPeriod(value, startUtc, endUtc, asOfUtc)).ToList();
        // A single in-period tax document that is not authoritative or lacks observed tax
        // authority makes every document-based tax metric unavailable.
        if (selectedTaxFacts.Count == 0 || selectedTaxFacts.Any(value => !value.Authoritative || !value.TaxAuthorityObserved)) return FinanceMetricCalculator.Unavailable("Authoritative tax document evidence is incomplete.", selectedTaxFacts);
        string moneyFailure;
        if (!FinanceMetricCalculator.ValidMoney(selectedTaxFacts, input.BaseCurrency, false, out moneyFailure)) return FinanceMetricCalculator.Unavailable(moneyFailure, selectedTaxFacts);

        if (code == "tax.code_usage_count")
        {
            // The value is the number of distinct non-blank tax codes used, compared ordinally, so
            // "SR" and "sr" count as two codes.
            var result = FinanceMetricCalculator.Result(selectedTaxFacts.Where(value => !string.IsNullOrWhiteSpace(value.TaxCode)).Select(value => value.TaxCode).Distinct(StringComparer.Ordinal).Count(), selectedTaxFacts);
            FinanceMetricCalculator.SetPopulation(result, selectedTaxFacts.Count, selectedTaxFacts.Count);
            result.Status = "exact";
            result.EvidenceStatus = "reconciled";
            return Compliance(result);
        }
        if (code == "tax.code_inconsistency_count")
        {
            // Consistency is judged only when every document observed it, so unassessed documents
            // are not counted as consistent.
            if (selectedTaxFacts.Any(value => !value.TaxCodeConsistencyObserved)) return FinanceMetricCalculator.Unavailable("Tax-code consistency authority was not observed for every assessed document.", selectedTaxFacts);
            // A document counts when it is flagged inconsistent or when tax was expected but no
            // code was given.
            var values = selectedTaxFacts.Where(value => !value.TaxCodeConsistent || (value.TaxExpected && string.IsNullOrWhiteSpace(value.TaxCode))).ToList();
            var result = FinanceMetricCalculator.Result(values.Count, selectedTaxFacts);
            FinanceMetricCalculator.SetPopulation(result, selectedTaxFacts.Count, selectedTaxFacts.Count);
            result.Status = values.Count > 0 ? "requires_review" : "calculated";
            result.EvidenceStatus = result.Status == "requires_review" ? "requires_review" : "reconciled";
            return Compliance(result);
        }
        if (code == "tax.taxable_document_exception_count")
        {
            var values = selectedTaxFacts.Where(value => value.TaxExpected && string.IsNullOrWhiteSpace(value.TaxCode)).ToList();
            // Evidence and population are only documents where tax was expected; with none, the
            // value is 0 from a population of 0.
            var result = FinanceMetricCalculator.Result(values.Count, selectedTaxFacts.Where(value => value.TaxExpected).ToList());
            FinanceMetricCalculator.SetPopulation(result, selectedTaxFacts.Count(value => value.TaxExpected), selectedTaxFacts.Count(value => value.TaxExpected));
            result.Status = values.Count > 0 ? "requires_review" : "calculated";
            result.EvidenceStatus = result.Status == "requires_review" ? "requires_review" : "reconciled";
            return Compliance(result);
        }
        throw new InvalidOperationException("Unsupported tax metric " + code + ".");
    }

    private static FinanceMetricResult ProcessorProof(string code, IList<OntologyFinanceFact> facts, DateTime startUtc, DateTime endUtc, DateTime asOfUtc)
    {
        var processor = code.StartsWith("gst.", StringComparison.Ordinal) ? "GST" : "SST";
        var paymentMetric = code.EndsWith("payment_proven", StringComparison.Ordinal);
        // The code suffix "payment_proven" selects payment status facts; every other code checks
        // processor status.
        var type = paymentMetric ? "tax-payment-status" : "tax-processor-status";
        // Status facts are not filtered by period, and the processor type is compared
        // case-insensitively.
        var statuses = facts.Where(value => value.Type == type && string.Equals(value.ProcessorType, processor, StringComparison.OrdinalIgnoreCase)).ToList();
        if (statuses.Count == 0) return FinanceMetricCalculator.Unavailable("No proven " + processor + " " + (paymentMetric ? "payment" : "processor") + " evidence is available.", statuses);
        // Only the latest fact decides, by fact time and then by descending identity, so an
        // earlier completed status does not outweigh a later incomplete one.
        var latest = statuses.OrderByDescending(FinanceMetricCalculator.FactUtc).ThenByDescending(FinanceMetricCalculator.FactIdentity, StringComparer.Ordinal).First();
        // Completion needs an authoritative, proof-verified latest fact whose status is "paid" or
        // "completed" for payment, or "completed" for processor status.
        var complete = latest.Authoritative && latest.ProofVerified && (paymentMetric
            ? string.Equals(latest.PaymentStatus, "paid", StringComparison.OrdinalIgnoreCase) || string.Equals(latest.PaymentStatus, "completed", StringComparison.OrdinalIgnoreCase)
            : string.Equals(latest.ProcessorStatus, "completed", StringComparison.OrdinalIgnoreCase));
        if (!complete) return FinanceMetricCalculator.Unavailable(processor + " latest status is not proven complete.", new List<OntologyFinanceFact> { latest });
        // A proven status is reported as the exact value 1, backed by the latest fact alone.
        var measured = FinanceMetricCalculator.ExactPopulation(1m, new List<OntologyFinanceFact> { latest });
        measured.Attributes["proofVerified"] = true;
        return measured;
    }

    private static FinanceMetricResult GlReview(FinanceMetricResult result, bool review)
    {
        // Review marks evidence requires_review; with no review, evidence becomes reconciled only
        // when a value exists, so unavailable results keep their own evidence status.
        if (review || result.Value.HasValue) result.EvidenceStatus = review ? "requires_review" : "reconciled";
        // Status changes only when a value exists: review forces requires_review, otherwise any
        // status already set (as balance trend does) is kept and a blank one becomes calculated.
        if (result.Value.HasValue) result.Status = review ? "requires_review" : string.IsNullOrWhiteSpace(result.Status) ? "calculated" : result.Status;
        result.Attributes["interpretation"] = "Unusual accounting evidence requests human review and is not evidence of fraud.";
        result.Attributes["reviewOnly"] = true;
        return result;
    }

    private static FinanceMetricResult Compliance(FinanceMetricResult result)
    {
        // Only the interpretation and review-only attributes are added; statuses set by the caller
        // stay as they are.
        result.Attributes["interpretation"] = "This is a source-backed compliance alert only and is not legal advice.";
        result.Attributes["reviewOnly"] = true;
        return result;
    }

    private static void AddProjectRelationships(FinanceMetricResult result, IList<OntologyFinanceFact> facts)
    {
        // Counts run over every project fact passed in, not only those behind the value, and blank
        // IDs are skipped.
        result.Attributes["projectCount"] = facts.Where(value => !string.IsNullOrWhiteSpace(value.ProjectId)).Select(value => value.ProjectId).Distinct(StringComparer.Ordinal).Count();
        result.Attributes["customerSupplierCount"] = facts.Where(value => !string.IsNullOrWhiteSpace(value.EntityId)).Select(value => value.EntityId).Distinct(StringComparer.Ordinal).Count();
        result.Attributes["itemCount"] = facts.Where(value => !string.IsNullOrWhiteSpace(value.ItemId)).Select(value => value.ItemId).Distinct(StringComparer.Ordinal).Count();
        result.Attributes["accountCount"] = facts.Where(value => !string.IsNullOrWhiteSpace(value.AccountNo)).Select(value => value.AccountNo).Distinct(StringComparer.Ordinal).Count();
    }

    private static bool IsValidReversal(OntologyFinanceFact reversal, IDictionary<string, OntologyFinanceFact> byId)
    {
        // A posting that names no original is never a reversal.
        if (reversal == null || string.IsNullOrWhiteSpace(reversal.ReversalOfFactId)) return false;
        OntologyFinanceFact original;
        // A valid reversal and its original are both authoritative and carry non-blank evidence
        // IDs, and they share currency and account with equal absolute amounts of opposite sign;
        // the reversal must post no earlier. Example: +250 reversed by -250 on the same account
        // qualifies, -200 does not.
        return byId.TryGetValue(reversal.ReversalOfFactId, out original) && reversal.Authoritative && original.Authoritative && reversal.BaseAmount.HasValue && original.BaseAmount.HasValue && reversal.EvidenceIds != null && reversal.EvidenceIds.Any(id => !string.IsNullOrWhiteSpace(id)) && original.EvidenceIds != null && original.EvidenceIds.Any(id => !string.IsNullOrWhiteSpace(id)) && string.Equals(reversal.BaseCurrency, original.BaseCurrency, StringComparison.Ordinal) && string.Equals(reversal.AccountNo, original.AccountNo, StringComparison.Ordinal) && Math.Abs(reversal.BaseAmount.Value) == Math.Abs(original.BaseAmount.Value) && Math.Sign(reversal.BaseAmount.Value) == -Math.Sign(original.BaseAmount.Value) && PostingUtc(reversal) >= PostingUtc(original);
    }

    /// <summary>
    /// Both date helpers normalise through FinanceMetricCalculator.Utc and pass the field name
    /// along with the value.
    /// </summary>
    private static DateTime PostingUtc(OntologyFinanceFact fact) { return FinanceMetricCalculator.Utc(fact.PostingDateUtc, "fact.PostingDateUtc"); }
    private static DateTime DocumentUtc(OntologyFinanceFact fact) { return FinanceMetricCalculator.Utc(fact.DocumentDateUtc, "fact.DocumentDateUtc"); }
    /// <summary>
    /// The amount uses "G29", which drops trailing zeros from a decimal, so 100.00 and 100 give the
    /// same key.
    /// </summary>
    private static string DuplicateKey(OntologyFinanceFact fact) { return (fact.AccountNo ?? string.Empty) + "\x1f" + DocumentUtc(fact).ToString("o", System.Globalization.CultureInfo.InvariantCulture) + "\x1f" + (fact.Reference ?? string.Empty) + "\x1f" + fact.BaseAmount.Value.ToString("G29", System.Globalization.CultureInfo.InvariantCulture); }
}
