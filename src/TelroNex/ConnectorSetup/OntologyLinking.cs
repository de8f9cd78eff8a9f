/*
 * Plain data carriers for entity linking: a request describing a source record with the keys and
 * amounts to match, candidate targets with comparable fields, a per-candidate score, the chosen
 * link result, and a single relationship observation. None of them has behaviour, so any checks on
 * these fields are left to the code that fills them.
 */
using System;
using System.Collections.Generic;

namespace TelroNex.ConnectorSetup
{
    internal sealed class OntologyLinkRequest
    {
        public string CompanyId;
        public string SourceEntityId;
        public string Predicate;
        public string NativeKey;
        public string ExactTargetNativeKey;
        public string PartyKey;
        public string ItemKey;
        public decimal? Quantity;
        public decimal? Amount;
        public string Currency;
        public string Uom;
        public DateTime? DocumentDateUtc;
        public IList<string> EvidenceIds;
    }

    /// <summary>
    /// Has the same comparable fields as a link request, with the target's EntityId and SourceKey
    /// added.
    /// </summary>
    internal sealed class OntologyLinkCandidate
    {
        public string CompanyId;
        public string EntityId;
        public string NativeKey;
        public string SourceKey;
        public string PartyKey;
        public string ItemKey;
        public decimal? Quantity;
        public decimal? Amount;
        public string Currency;
        public string Uom;
        public DateTime? DocumentDateUtc;
        public IList<string> EvidenceIds;
    }

    /// <summary>
    /// Alongside the overall score it keeps component scores keyed by string, plus reasons and
    /// evidence.
    /// </summary>
    internal sealed class OntologyCandidateScore
    {
        public string EntityId;
        public double Score;
        public IDictionary<string, double> ComponentScores;
        public IList<string> Reasons;
        public IList<string> EvidenceIds;
    }

    /// <summary>
    /// Holds the chosen target together with the scored candidates that were weighed.
    /// </summary>
    internal sealed class OntologyLinkResult
    {
        public string SourceEntityId;
        public string Predicate;
        public string TargetEntityId;
        public string VerificationStatus;
        public double Confidence;
        public IList<string> EvidenceIds;
        public IList<string> Reasons;
        public IList<OntologyCandidateScore> Candidates;
        public string CalculationVersion;
    }

    /// <summary>
    /// Has separate source and target company IDs in addition to CompanyId, and carries a single
    /// evidence ID.
    /// </summary>
    internal sealed class OntologyRelationshipObservation
    {
        public string CompanyId;
        public string SourceCompanyId;
        public string TargetCompanyId;
        public string SourceEntityId;
        public string Predicate;
        public string TargetEntityId;
        public string EvidenceId;
        public decimal? Quantity;
        public decimal? Amount;
        public string Effect;
        public DateTime EffectiveUtc;
        public DateTime ObservedUtc;
        public string VerificationStatus;
        public double Confidence;
    }
}
