/*
 * Abstracts storage of ontology recommendations and their decisions: reading both lists, upserting
 * recommendations and appending decisions.
 */
using System.Collections.Generic;

internal interface IOntologyRecommendationStore {
 IList<OntologyRecommendationRecord> ReadRecommendations();
 IList<OntologyRecommendationDecisionRecord> ReadRecommendationDecisions();
 void UpsertRecommendation(OntologyRecommendationRecord value);
 void AppendRecommendationDecision(OntologyRecommendationDecisionRecord value);
}
