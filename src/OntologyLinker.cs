/*
 * Resolves a link request to at most one company-local target entity, and folds company-scoped
 * relationship observations into one record per normalized company, source, predicate and target.
 * Resolve drops candidates from other companies, prefers exact key matches, and otherwise falls
 * back to a weighted composite score that must clear a margin check and a threshold before it
 * links. BuildRelationships skips cross-company observations, validates the rest, groups them by a
 * normalized key and lets RelationshipAccumulator deduplicate by evidence id and total signed
 * quantities and amounts. Ids are SHA-256 hashes of normalized keys, and outputs are sorted
 * ordinally, so the same input yields the same result in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TelroNex.ConnectorSetup;

/// <summary>
/// Company-local ontology linking and deterministic event resolution.
/// Cross-company candidates and observations never become local links
/// or relationships.
/// </summary>
internal sealed class OntologyLinker
{
    /// <summary>
    /// Stamped on each link result as CalculationVersion and on each relationship record as the
    /// calculationVersion attribute, so scores can be tied to the rules that produced them.
    /// </summary>
    internal const string ScoreVersion = "ontology-link-score-v1";
    /// <summary>
    /// A composite top score must reach this value. With the weights in ScoreComposite, that takes
    /// all four 0.20 components plus at least 0.05 from date, currency or unit.
    /// </summary>
    internal const double AutoLinkThreshold = 0.85;
    /// <summary>
    /// If the best and second-best composite scores differ by less than this, the request goes to
    /// review. For example, 0.90 against 0.86 differs by 0.04.
    /// </summary>
    internal const double AmbiguityMargin = 0.05;

    /// <summary>
    /// Only a single exact match, or an unambiguous composite match at or above the threshold, sets
    /// TargetEntityId. Every other non-throwing outcome leaves it empty and adds a reason code.
    /// </summary>
    public OntologyLinkResult Resolve(
        OntologyLinkRequest request,
        IList<OntologyLinkCandidate> candidates)
    {
        // A null request, or a blank company, source or predicate, throws before any candidate is
        // examined.
        if (request == null) throw new ArgumentNullException("request");
        RequireText(request.CompanyId, "request.CompanyId");
        RequireText(request.SourceEntityId, "request.SourceEntityId");
        RequireText(request.Predicate, "request.Predicate");

        // The defaults describe the no-link outcome, so each early return only overrides what
        // differs.
        OntologyLinkResult result = new OntologyLinkResult();
        result.SourceEntityId = request.SourceEntityId;
        result.Predicate = request.Predicate;
        result.TargetEntityId = "";
        result.VerificationStatus = "unavailable";
        result.Confidence = 0.0;
        result.EvidenceIds = SortedDistinct(request.EvidenceIds);
        result.Reasons = new List<string>();
        result.Candidates = new List<OntologyCandidateScore>();
        result.CalculationVersion = ScoreVersion;

        // Notes that at least one candidate was dropped for belonging to another company. It only
        // changes the reason when no local candidate remains.
        bool excludedCrossCompany = false;
        List<OntologyLinkCandidate> localCandidates = new List<OntologyLinkCandidate>();
        if (candidates != null)
        {
            foreach (OntologyLinkCandidate candidate in candidates)
            {
                if (candidate == null) continue;
                // Company ids compare after trimming and lowercasing, so " C1 " and "c1" count as
                // the same company.
                if (!Same(request.CompanyId, candidate.CompanyId))
                {
                    excludedCrossCompany = true;
                    continue;
                }
                if (string.IsNullOrWhiteSpace(candidate.EntityId)) continue;
                localCandidates.Add(candidate);
            }
        }

        // Ordinal order by EntityId makes the exact-match list and the later score tie-break
        // independent of the caller's candidate order.
        localCandidates.Sort(delegate(OntologyLinkCandidate left, OntologyLinkCandidate right)
        {
            return StringComparer.Ordinal.Compare(left.EntityId, right.EntityId);
        });
        // The cross-company reason is chosen whenever any foreign candidate was seen, even if
        // local candidates with blank entity ids were also dropped.
        if (localCandidates.Count == 0)
        {
            result.Reasons.Add(excludedCrossCompany
                ? "cross_company_candidates_excluded"
                : "no_candidates");
            return result;
        }

        // Exact keys outrank any composite score. Each matching candidate scores 1.0, and once one
        // exists the composite path is never reached.
        List<OntologyCandidateScore> exact = new List<OntologyCandidateScore>();
        foreach (OntologyLinkCandidate candidate in localCandidates)
        {
            string exactReason = ExactReason(request, candidate);
            if (exactReason.Length == 0) continue;
            exact.Add(new OntologyCandidateScore
            {
                EntityId = candidate.EntityId,
                Score = 1.0,
                ComponentScores = new Dictionary<string, double>
                {
                    { "exact_key", 1.0 }
                },
                Reasons = new List<string> { exactReason },
                EvidenceIds = SortedDistinct(candidate.EvidenceIds)
            });
        }

        if (exact.Count > 0)
        {
            result.Candidates = exact;
            result.Confidence = 1.0;
            // Two or more exact matches keep confidence 1.0 but link nothing, since the key alone
            // cannot choose between them.
            if (exact.Count > 1)
            {
                result.VerificationStatus = "requires_review";
                result.Reasons.Add("ambiguous_exact_match");
                return result;
            }

            OntologyCandidateScore winner = exact[0];
            result.TargetEntityId = winner.EntityId;
            result.VerificationStatus = "verified";
            result.Reasons.Add(winner.Reasons[0]);
            // The winner's evidence ids are merged with the request's, then trimmed, deduplicated
            // and sorted ordinally.
            result.EvidenceIds = MergeEvidence(result.EvidenceIds, winner.EvidenceIds);
            return result;
        }

        // result.Candidates is still the empty list created above, so it ends up holding the
        // composite score of every local candidate.
        foreach (OntologyLinkCandidate candidate in localCandidates)
        {
            result.Candidates.Add(ScoreComposite(request, candidate));
        }
        // Highest score first; equal scores fall back to ascending EntityId.
        SortScores(result.Candidates);

        OntologyCandidateScore top = result.Candidates[0];
        result.Confidence = top.Score;
        // The difference is rounded to 6 places, so tiny binary floating-point residues do not
        // decide whether it falls under the margin.
        bool ambiguous = result.Candidates.Count > 1 &&
            Math.Round(top.Score - result.Candidates[1].Score, 6, MidpointRounding.AwayFromZero) < AmbiguityMargin;
        // Ambiguity is checked before the threshold, so two close low scores report
        // ambiguous_candidates rather than below_auto_link_threshold. In both review outcomes,
        // Confidence stays the top score.
        if (ambiguous)
        {
            result.VerificationStatus = "requires_review";
            result.Reasons.Add("ambiguous_candidates");
            return result;
        }
        if (top.Score < AutoLinkThreshold)
        {
            result.VerificationStatus = "requires_review";
            result.Reasons.Add("below_auto_link_threshold");
            return result;
        }

        // Example: party, item, quantity and amount match (0.80), the date is two days off (0.08)
        // and currency matches (0.05), giving 0.93. If the runner-up scores at most 0.88, the top
        // candidate links here.
        result.TargetEntityId = top.EntityId;
        result.VerificationStatus = "composite_match";
        result.Reasons.Add("composite_score_at_or_above_0.85");
        result.EvidenceIds = MergeEvidence(result.EvidenceIds, top.EvidenceIds);
        return result;
    }

    /// <summary>
    /// Null input yields an empty list. A null or cross-company observation is skipped silently,
    /// but an invalid company-scoped one throws and aborts the whole call.
    /// </summary>
    public IList<OntologyRelationshipRecord> BuildRelationships(
        IList<OntologyRelationshipObservation> observations)
    {
        Dictionary<string, RelationshipAccumulator> groups =
            new Dictionary<string, RelationshipAccumulator>(StringComparer.Ordinal);
        if (observations != null)
        {
            foreach (OntologyRelationshipObservation observation in observations)
            {
                if (!IsCompanyScoped(observation)) continue;
                ValidateObservation(observation);
                // The grouping key ignores case and surrounding whitespace, so observations that
                // differ only that way merge into one record. That record's stored fields come
                // from the first observation in the group.
                string key = Normal(observation.CompanyId) + "|" +
                    Normal(observation.SourceEntityId) + "|" +
                    Normal(observation.Predicate) + "|" +
                    Normal(observation.TargetEntityId);
                RelationshipAccumulator accumulator;
                if (!groups.TryGetValue(key, out accumulator))
                {
                    accumulator = new RelationshipAccumulator(observation);
                    groups.Add(key, accumulator);
                }
                accumulator.Add(observation);
            }
        }

        List<OntologyRelationshipRecord> records = new List<OntologyRelationshipRecord>();
        foreach (RelationshipAccumulator accumulator in groups.Values)
        {
            records.Add(accumulator.Build());
        }
        // Sorting by hashed id gives an order that does not depend on input order.
        records.Sort(delegate(OntologyRelationshipRecord left, OntologyRelationshipRecord right)
        {
            return StringComparer.Ordinal.Compare(left.RelationshipId, right.RelationshipId);
        });
        return records;
    }

    /// <summary>
    /// Builds a fixed prefix plus the lowercase-hex SHA-256 of the normalized, pipe-joined key. The
    /// same logical relationship gets the same id regardless of casing or surrounding spaces.
    /// </summary>
    internal static string RelationshipId(
        string companyId,
        string sourceEntityId,
        string predicate,
        string targetEntityId)
    {
        return "relationship-" + Hash(
            Normal(companyId) + "|" + Normal(sourceEntityId) + "|" +
            Normal(predicate) + "|" + Normal(targetEntityId));
    }

    /// <summary>
    /// Uses the same scheme as RelationshipId with a different prefix, so a document link and a
    /// relationship built from the same four parts get different ids.
    /// </summary>
    internal static string DocumentLinkId(
        string companyId,
        string sourceDocumentId,
        string linkType,
        string targetDocumentId)
    {
        return "document-link-" + Hash(
            Normal(companyId) + "|" + Normal(sourceDocumentId) + "|" +
            Normal(linkType) + "|" + Normal(targetDocumentId));
    }

    /// <summary>
    /// The maximum total is 1.0: four 0.20 components, date up to 0.10, and currency and unit at
    /// 0.05 each. Each component appends exactly one reason in this order, and the sum is rounded
    /// to 6 places.
    /// </summary>
    private static OntologyCandidateScore ScoreComposite(
        OntologyLinkRequest request,
        OntologyLinkCandidate candidate)
    {
        Dictionary<string, double> components = new Dictionary<string, double>(StringComparer.Ordinal);
        List<string> reasons = new List<string>();
        components["party"] = TextComponent(request.PartyKey, candidate.PartyKey, 0.20, "party", reasons);
        components["item"] = TextComponent(request.ItemKey, candidate.ItemKey, 0.20, "item", reasons);
        components["quantity"] = DecimalComponent(request.Quantity, candidate.Quantity, 0.20, "quantity", reasons);
        components["amount"] = DecimalComponent(request.Amount, candidate.Amount, 0.20, "amount", reasons);
        components["date"] = DateComponent(request.DocumentDateUtc, candidate.DocumentDateUtc, reasons);
        components["currency"] = TextComponent(request.Currency, candidate.Currency, 0.05, "currency", reasons);
        components["uom"] = TextComponent(request.Uom, candidate.Uom, 0.05, "uom", reasons);

        double score = 0.0;
        foreach (double value in components.Values) score += value;
        return new OntologyCandidateScore
        {
            EntityId = candidate.EntityId,
            Score = Math.Round(score, 6, MidpointRounding.AwayFromZero),
            ComponentScores = components,
            Reasons = reasons,
            EvidenceIds = SortedDistinct(candidate.EvidenceIds)
        };
    }

    /// <summary>
    /// Missing text on either side scores zero, like a mismatch, but is reported as _unavailable.
    /// Matching ignores case and surrounding whitespace.
    /// </summary>
    private static double TextComponent(
        string left,
        string right,
        double weight,
        string name,
        IList<string> reasons)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            reasons.Add(name + "_unavailable");
            return 0.0;
        }
        if (Same(left, right))
        {
            reasons.Add(name + "_exact");
            return weight;
        }
        reasons.Add(name + "_mismatch");
        return 0.0;
    }

    private static double DecimalComponent(
        decimal? left,
        decimal? right,
        double weight,
        string name,
        IList<string> reasons)
    {
        if (!left.HasValue || !right.HasValue)
        {
            reasons.Add(name + "_unavailable");
            return 0.0;
        }
        // Decimal equality ignores trailing zeros, so 5.0 and 5.00 match.
        if (left.Value == right.Value)
        {
            reasons.Add(name + "_exact");
            return weight;
        }
        reasons.Add(name + "_mismatch");
        return 0.0;
    }

    private static double DateComponent(
        DateTime? left,
        DateTime? right,
        IList<string> reasons)
    {
        if (!left.HasValue || !right.HasValue)
        {
            reasons.Add("date_unavailable");
            return 0.0;
        }

        // Both values are converted to UTC and lose their time of day first, so 23:00 and 01:00
        // the next UTC day are one day apart and score 0.08.
        double distanceDays = Math.Abs((left.Value.ToUniversalTime().Date -
            right.Value.ToUniversalTime().Date).TotalDays);
        if (distanceDays == 0.0)
        {
            reasons.Add("date_exact");
            return 0.10;
        }
        if (distanceDays <= 3.0)
        {
            reasons.Add("date_within_3_days");
            return 0.08;
        }
        if (distanceDays <= 7.0)
        {
            reasons.Add("date_within_7_days");
            return 0.05;
        }
        reasons.Add("date_outside_7_days");
        return 0.0;
    }

    /// <summary>
    /// The native key is checked first, so it is reported even when the source key also matches. A
    /// blank request key disables its check rather than matching blank candidate keys.
    /// </summary>
    private static string ExactReason(
        OntologyLinkRequest request,
        OntologyLinkCandidate candidate)
    {
        if (!string.IsNullOrWhiteSpace(request.ExactTargetNativeKey) &&
            Same(request.ExactTargetNativeKey, candidate.NativeKey))
        {
            return "exact_native_key";
        }
        if (!string.IsNullOrWhiteSpace(request.NativeKey) &&
            Same(request.NativeKey, candidate.SourceKey))
        {
            return "exact_transfer_source_key";
        }
        return "";
    }

    /// <summary>
    /// Sorts in place only when the list is a List&lt;T&gt;, which is what Resolve passes.
    /// </summary>
    private static void SortScores(IList<OntologyCandidateScore> scores)
    {
        List<OntologyCandidateScore> list = scores as List<OntologyCandidateScore>;
        if (list == null) return;
        list.Sort(delegate(OntologyCandidateScore left, OntologyCandidateScore right)
        {
            int comparison = right.Score.CompareTo(left.Score);
            return comparison != 0
                ? comparison
                : StringComparer.Ordinal.Compare(left.EntityId, right.EntityId);
        });
    }

    /// <summary>
    /// The observation's company must equal both its source company and its target company after
    /// normalization.
    /// </summary>
    private static bool IsCompanyScoped(OntologyRelationshipObservation observation)
    {
        return observation != null &&
            Same(observation.CompanyId, observation.SourceCompanyId) &&
            Same(observation.CompanyId, observation.TargetCompanyId);
    }

    private static void ValidateObservation(OntologyRelationshipObservation value)
    {
        RequireText(value.CompanyId, "observation.CompanyId");
        RequireText(value.SourceEntityId, "observation.SourceEntityId");
        RequireText(value.Predicate, "observation.Predicate");
        RequireText(value.TargetEntityId, "observation.TargetEntityId");
        RequireText(value.EvidenceId, "observation.EvidenceId");
        RequireText(value.VerificationStatus, "observation.VerificationStatus");
        ValidateVerificationStatus(value.VerificationStatus);

        // Effect is normalized before the check, so "Apply" is accepted.
        string effect = Normal(value.Effect);
        if (effect != "apply" && effect != "reverse" && effect != "cancel")
        {
            throw new ArgumentException(
                "Relationship effect must be apply, reverse, or cancel.",
                "observation.Effect");
        }
        // Confidence must be finite and between 0 and 1 inclusive.
        if (double.IsNaN(value.Confidence) || double.IsInfinity(value.Confidence) ||
            value.Confidence < 0.0 || value.Confidence > 1.0)
        {
            throw new ArgumentOutOfRangeException("observation.Confidence");
        }
    }

    /// <summary>
    /// The accepted statuses are the same ones AuthorityRank names, so validated observations never
    /// fall to its default rank.
    /// </summary>
    private static void ValidateVerificationStatus(string value)
    {
        string normalized = Normal(value);
        if (normalized == "verified" ||
            normalized == "source-record" ||
            normalized == "source_record" ||
            normalized == "reconciled" ||
            normalized == "composite_match" ||
            normalized == "provisional" ||
            normalized == "partial" ||
            normalized == "unavailable" ||
            normalized == "requires_review") return;
        throw new ArgumentException(
            "Relationship verification status is not recognized.",
            "observation.VerificationStatus");
    }

    private static IList<string> MergeEvidence(IList<string> left, IList<string> right)
    {
        List<string> all = new List<string>();
        if (left != null)
        {
            foreach (string value in left) all.Add(value);
        }
        if (right != null)
        {
            foreach (string value in right) all.Add(value);
        }
        return SortedDistinct(all);
    }

    /// <summary>
    /// Trims values, drops null or blank ones, removes case-sensitive duplicates and sorts
    /// ordinally. For example, [" b", "a", "b", ""] becomes ["a", "b"].
    /// </summary>
    private static IList<string> SortedDistinct(IList<string> values)
    {
        SortedDictionary<string, bool> unique = new SortedDictionary<string, bool>(StringComparer.Ordinal);
        if (values != null)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)) unique[value.Trim()] = true;
            }
        }
        return new List<string>(unique.Keys);
    }

    private static bool Same(string left, string right)
    {
        return string.Equals(Normal(left), Normal(right), StringComparison.Ordinal);
    }

    /// <summary>
    /// Produces the trimmed, invariant-lowercase form used by every comparison and key in this
    /// class; null becomes empty.
    /// </summary>
    private static string Normal(string value)
    {
        return (value ?? "").Trim().ToLowerInvariant();
    }

    private static void RequireText(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("A non-empty value is required.", name);
        }
    }

    private static string Hash(string value)
    {
        using (SHA256 sha256 = SHA256.Create())
        {
            byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(value));
            StringBuilder builder = new StringBuilder(bytes.Length * 2);
            foreach (byte item in bytes)
            {
                builder.Append(item.ToString("x2", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// Collects the observations for one relationship key, keeping at most one per evidence id, and
    /// turns them into a single record.
    /// </summary>
    private sealed class RelationshipAccumulator
    {
        private readonly string companyId;
        private readonly string sourceEntityId;
        private readonly string predicate;
        private readonly string targetEntityId;
        /// <summary>
        /// Keyed by the raw evidence id with ordinal ordering, so Build walks observations in
        /// evidence-id order.
        /// </summary>
        private readonly SortedDictionary<string, OntologyRelationshipObservation> observations =
            new SortedDictionary<string, OntologyRelationshipObservation>(StringComparer.Ordinal);
        /// <summary>
        /// Set when one evidence id arrives with two different signatures; it forces review in
        /// Build.
        /// </summary>
        private bool duplicateConflict;

        internal RelationshipAccumulator(OntologyRelationshipObservation first)
        {
            companyId = first.CompanyId;
            sourceEntityId = first.SourceEntityId;
            predicate = first.Predicate;
            targetEntityId = first.TargetEntityId;
        }

        internal void Add(OntologyRelationshipObservation value)
        {
            OntologyRelationshipObservation existing;
            // Identical repeats are ignored. On a conflict, the observation with the ordinally
            // smaller signature is kept, so the survivor does not depend on arrival order.
            if (!observations.TryGetValue(value.EvidenceId, out existing))
            {
                observations.Add(value.EvidenceId, value);
                return;
            }
            string existingSignature = Signature(existing);
            string incomingSignature = Signature(value);
            if (existingSignature == incomingSignature) return;
            duplicateConflict = true;
            if (StringComparer.Ordinal.Compare(incomingSignature, existingSignature) < 0)
            {
                observations[value.EvidenceId] = value;
            }
        }

        internal OntologyRelationshipRecord Build()
        {
            // These are sentinels. BuildRelationships adds an observation to every accumulator it
            // creates, so both are replaced.
            DateTime firstObserved = DateTime.MaxValue;
            DateTime lastObserved = DateTime.MinValue;
            DateTime? validFrom = null;
            DateTime? validUntil = null;
            decimal quantityTotal = 0;
            decimal amountTotal = 0;
            bool hasQuantity = false;
            bool hasAmount = false;
            bool hasCancel = false;
            double lowestConfidence = 1.0;
            string lowestStatus = "verified";
            List<string> evidenceIds = new List<string>();

            foreach (KeyValuePair<string, OntologyRelationshipObservation> pair in observations)
            {
                OntologyRelationshipObservation item = pair.Value;
                evidenceIds.Add(pair.Key);
                if (item.ObservedUtc < firstObserved) firstObserved = item.ObservedUtc;
                if (item.ObservedUtc > lastObserved) lastObserved = item.ObservedUtc;
                // ValidFromUtc is the earliest effective time of any observation, cancels
                // included.
                if (!validFrom.HasValue || item.EffectiveUtc < validFrom.Value)
                {
                    validFrom = item.EffectiveUtc;
                }
                if (item.Confidence < lowestConfidence) lowestConfidence = item.Confidence;
                lowestStatus = LeastAuthoritative(lowestStatus, item.VerificationStatus);

                string effect = OntologyLinker.Normal(item.Effect);
                // A cancel adds nothing to the totals. The earliest cancel's effective time
                // becomes ValidUntilUtc.
                if (effect == "cancel")
                {
                    if (!validUntil.HasValue || item.EffectiveUtc < validUntil.Value)
                    {
                        validUntil = item.EffectiveUtc;
                    }
                    hasCancel = true;
                    continue;
                }
                // Reverse subtracts, so apply quantity 10 and reverse quantity 4 total 6. A
                // reverse also counts as a cancel for the status rule.
                decimal sign = effect == "reverse" ? -1m : 1m;
                if (effect == "reverse") hasCancel = true;
                if (item.Quantity.HasValue)
                {
                    hasQuantity = true;
                    quantityTotal += sign * item.Quantity.Value;
                }
                if (item.Amount.HasValue)
                {
                    hasAmount = true;
                    amountTotal += sign * item.Amount.Value;
                }
            }

            // A duplicate conflict forces requires_review and caps confidence at 0.50. Otherwise,
            // a group with a cancel or reverse whose lowest status ranks reconciled or higher
            // reports reconciled, so verified becomes reconciled. In every other case the lowest
            // status stands.
            OntologyRelationshipRecord record = new OntologyRelationshipRecord
            {
                RelationshipId = OntologyLinker.RelationshipId(
                    companyId, sourceEntityId, predicate, targetEntityId),
                CompanyId = companyId,
                SourceEntityId = sourceEntityId,
                Predicate = predicate,
                TargetEntityId = targetEntityId,
                ValidFromUtc = validFrom,
                ValidUntilUtc = validUntil,
                FirstObservedUtc = firstObserved,
                LastObservedUtc = lastObserved,
                ObservationCount = observations.Count,
                QuantityTotal = hasQuantity ? quantityTotal : (decimal?)null,
                AmountTotal = hasAmount ? amountTotal : (decimal?)null,
                VerificationStatus = duplicateConflict
                    ? "requires_review"
                    : (hasCancel &&
                       AuthorityRank(lowestStatus) >= AuthorityRank("reconciled")
                        ? "reconciled"
                        : lowestStatus),
                Confidence = duplicateConflict ? Math.Min(lowestConfidence, 0.50) : lowestConfidence,
                EvidenceIds = evidenceIds
            };
            // The lowest observation status is kept here unadjusted, even when the record status
            // was overridden.
            record.Attributes = new SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                { "calculationVersion", OntologyLinker.ScoreVersion },
                { "observationVerificationStatus", lowestStatus }
            };
            return record;
        }

        /// <summary>
        /// Covers every observation field that affects the built record except the evidence id.
        /// Times use UTC round-trip form and confidence uses "R", so distinct values give distinct
        /// strings.
        /// </summary>
        private static string Signature(OntologyRelationshipObservation value)
        {
            return OntologyLinker.Normal(value.Effect) + "|" +
                OntologyLinker.Normal(value.VerificationStatus) + "|" +
                value.EffectiveUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) + "|" +
                value.ObservedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) + "|" +
                (value.Quantity.HasValue
                    ? value.Quantity.Value.ToString(CultureInfo.InvariantCulture)
                    : "") + "|" +
                (value.Amount.HasValue
                    ? value.Amount.Value.ToString(CultureInfo.InvariantCulture)
                    : "") + "|" +
                value.Confidence.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the lower-ranked of two normalized statuses. Equal ranks pick the ordinally
        /// smaller one, so "source-record" wins over "verified".
        /// </summary>
        private static string LeastAuthoritative(string left, string right)
        {
            string leftValue = OntologyLinker.Normal(left);
            string rightValue = OntologyLinker.Normal(right);
            int leftRank = AuthorityRank(leftValue);
            int rightRank = AuthorityRank(rightValue);
            if (leftRank == rightRank) return StringComparer.Ordinal.Compare(leftValue, rightValue) <= 0 ? leftValue : rightValue;
            return leftRank < rightRank ? leftValue : rightValue;
        }

        /// <summary>
        /// A higher rank means more authoritative; unknown values rank with unavailable.
        /// </summary>
        private static int AuthorityRank(string value)
        {
            string normalized = OntologyLinker.Normal(value);
            if (normalized == "requires_review") return 0;
            if (normalized == "unavailable") return 1;
            if (normalized == "provisional" || normalized == "partial") return 2;
            if (normalized == "composite_match") return 3;
            if (normalized == "reconciled") return 4;
            if (normalized == "verified" ||
                normalized == "source-record" ||
                normalized == "source_record") return 5;
            return 1;
        }
    }
}
