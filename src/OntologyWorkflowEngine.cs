/*
 * Turns raw workflow documents and allocations into workflow cases and document-link records.
 * Documents are grouped by company and id, and allocations by company and allocation id, into
 * snapshots; repeated payloads are collapsed and differing ones are flagged as conflicts.
 * Documents joined by allocations form connected components through union-find. Each component is
 * projected onto every matching workflow definition, or becomes one unclassified case when none
 * match. Each projected case gets a state, reconciliation results, missing stages and aggregated
 * time spans. BuildDocumentLinks reuses the allocation normalization and nets signed amounts per
 * company, source, link type and target.
 */
using System;
using System.Collections.Generic;

internal sealed class OntologyWorkflowEngine {
    /// <summary>
    /// With no explicit time, the as-of time is the newest ObservedUtc across all raw inputs.
    /// Stalled detection therefore compares each case against the newest data rather than the wall
    /// clock.
    /// </summary>
    public IList<OntologyWorkflowCase> BuildCases(IList<OntologyWorkflowDocument> documents, IList<OntologyWorkflowAllocation> allocations) {
        DateTime latest = LatestObserved(documents, allocations);
        return BuildCases(documents, allocations, latest);
    }

    /// <summary>
    /// Each call normalizes its inputs, partitions them into components and emits cases in a stable
    /// order. Validate, reached through the normalizers, throws ArgumentException on an unknown
    /// allocation effect and also runs the OntologyWorkflowText.Require field checks.
    /// </summary>
    public IList<OntologyWorkflowCase> BuildCases(IList<OntologyWorkflowDocument> documents, IList<OntologyWorkflowAllocation> allocations, DateTime asOfUtc) {
        IList<OntologyWorkflowDocumentSnapshot> docs = NormalizeDocuments(documents);
        IList<OntologyWorkflowAllocationSnapshot> links = NormalizeAllocations(allocations);
        IList<GraphComponent> components = Components(docs, links);
        List<OntologyWorkflowCase> output = new List<OntologyWorkflowCase>();
        foreach (GraphComponent component in components) {
            // A component can match several definitions, so one component may yield several cases,
            // each covering only the documents whose types that definition contains.
            IList<OntologyWorkflowDefinition> definitions = OntologyWorkflowDefinitions.Project(component.Documents);
            // A component matching no definition still yields exactly one case, so no document is
            // dropped from the output.
            if (definitions.Count == 0) output.Add(BuildUnclassified(component));
            foreach (OntologyWorkflowDefinition definition in definitions) output.Add(BuildProjection(component, definition, asOfUtc));
        }
        // Sorting by WorkflowType and then CaseId, both ordinal, makes the output order
        // independent of the input order.
        output.Sort(CompareCases);
        return output;
    }

    /// <summary>
    /// Unlike BuildCases, this ignores documents and components and works only from the normalized
    /// allocations.
    /// </summary>
    public IList<OntologyDocumentLinkRecord> BuildDocumentLinks(IList<OntologyWorkflowAllocation> allocations) {
        IList<OntologyWorkflowAllocationSnapshot> snapshots = NormalizeAllocations(allocations);
        SortedDictionary<string, DocumentLinkGroup> groups = new SortedDictionary<string, DocumentLinkGroup>(StringComparer.Ordinal);
        foreach (OntologyWorkflowAllocationSnapshot snapshot in snapshots) {
            foreach (OntologyWorkflowAllocation value in snapshot.Payloads) {
                // Company and link type go through Normal, but the document ids are used verbatim,
                // so ids differing only in case form separate groups.
                string key = OntologyWorkflowText.Normal(value.CompanyId) + "|" + value.SourceDocumentId + "|" + OntologyWorkflowText.Normal(value.LinkType) + "|" + value.TargetDocumentId;
                DocumentLinkGroup group;
                if (!groups.TryGetValue(key, out group)) {
                    group = new DocumentLinkGroup(value);
                    groups[key] = group;
                }
                // Each distinct payload of a snapshot is added separately. A conflicting snapshot
                // can therefore feed several groups, or add its allocation id twice to one group.
                group.Add(value, snapshot);
            }
        }
        List<OntologyDocumentLinkRecord> output = new List<OntologyDocumentLinkRecord>();
        foreach (DocumentLinkGroup group in groups.Values) output.Add(group.Build());
        return output;
    }

    /// <summary>
    /// Derives one case from the component's documents whose selected type belongs to the
    /// definition and from the allocations linking two such documents.
    /// </summary>
    private static OntologyWorkflowCase BuildProjection(GraphComponent component, OntologyWorkflowDefinition definition, DateTime asOfUtc) {
        List<OntologyWorkflowDocumentSnapshot> documents = new List<OntologyWorkflowDocumentSnapshot>();
        foreach (OntologyWorkflowDocumentSnapshot document in component.Documents) if (definition.ContainsType(document.Selected.DocumentType)) documents.Add(document);
        List<OntologyWorkflowAllocationSnapshot> allocations = new List<OntologyWorkflowAllocationSnapshot>();
        List<string> reasons = new List<string>();
        bool invalidTransition = false;
        // A document with more than one distinct payload forces review; a reason is added for each
        // such document.
        foreach (OntologyWorkflowDocumentSnapshot document in documents) if (document.Conflict) { invalidTransition = true; reasons.Add("conflicting_document_payload"); }
        // An allocation snapshot is relevant when at least one payload connects two in-component
        // documents whose types are both in the definition. Payloads pointing outside that set are
        // ignored rather than treated as invalid.
        foreach (OntologyWorkflowAllocationSnapshot snapshot in component.Allocations) {
            bool linkRelevant = false;
            bool linkInvalid = false;
            foreach (OntologyWorkflowAllocation value in snapshot.Payloads) {
                // Find matches on DocumentId only. That is sufficient here because every document
                // in a component shares one normalized company key.
                OntologyWorkflowDocumentSnapshot source = Find(component.Documents, value.SourceDocumentId), target = Find(component.Documents, value.TargetDocumentId);
                if (source == null || target == null) continue;
                if (!definition.ContainsType(source.Selected.DocumentType) || !definition.ContainsType(target.Selected.DocumentType)) continue;
                linkRelevant = true;
                bool outcome;
                // A single payload whose source type, target type and link type the definition
                // does not allow marks the whole snapshot as an invalid transition.
                if (!definition.Allows(source.Selected.DocumentType, target.Selected.DocumentType, value.LinkType, out outcome)) linkInvalid = true;
            }
            if (linkRelevant) {
                allocations.Add(snapshot);
                // Conflict and transition reasons are recorded only for relevant snapshots, so an
                // irrelevant conflicting allocation never affects this case.
                if (snapshot.Conflict) { invalidTransition = true; reasons.Add("conflicting_allocation_payload"); }
                if (linkInvalid) { invalidTransition = true; reasons.Add("invalid_transition"); }
            }
        }
        // Reconciliation sees only the filtered documents and relevant allocations, so quantities
        // from other definitions in the same component are excluded.
        IList<OntologyReconciliationResult> results = OntologyWorkflowReconciliation.Reconcile(component.CompanyId, documents, allocations);
        IList<string> missing = OntologyWorkflowDefinitions.MissingStages(definition, documents);
        bool bypassed;
        bool complete = OntologyWorkflowDefinitions.PathComplete(definition, documents, allocations, out bypassed);
        // Cancellation and reversal are checked across every payload, not just the selected one,
        // so a single conflicting payload marked void is enough to cancel the case.
        bool cancelled = HasCancelled(documents, allocations);
        bool reversed = HasReversal(documents, allocations);
        bool review = invalidTransition || AnyQuality(results, "requires_review");
        bool partial = AnyQuality(results, "partial");
        DateTime lastObserved = LastObserved(documents, allocations);
        string state;
        // States are checked in fixed precedence: cancelled, reversed, requires_review, stalled,
        // incomplete, partial, bypassed, complete. Stalled applies only to incomplete paths when
        // the gap exceeds StalledAfterDays strictly. Example: with StalledAfterDays 30, a 45-day
        // gap between lastObserved and asOf gives stalled, while a gap of exactly 30 days gives
        // incomplete.
        if (cancelled) state = "cancelled";
        else if (reversed) state = "reversed";
        else if (review) state = "requires_review";
        else if (!complete && asOfUtc.ToUniversalTime() - lastObserved.ToUniversalTime() > TimeSpan.FromDays(definition.StalledAfterDays)) state = "stalled";
        else if (!complete) state = "incomplete";
        else if (partial) state = "partial";
        else if (bypassed) state = "bypassed";
        else state = "complete";
        List<string> documentIds = new List<string>();
        List<string> evidence = new List<string>();
        // Spans start at the opposite extremes. If no document or allocation contributes,
        // effectiveFrom and firstObserved stay at DateTime.MaxValue and effectiveUntil stays at
        // DateTime.MinValue.
        DateTime effectiveFrom = DateTime.MaxValue, effectiveUntil = DateTime.MinValue, firstObserved = DateTime.MaxValue;
        foreach (OntologyWorkflowDocumentSnapshot document in documents) {
            documentIds.Add(document.Selected.DocumentId);
            OntologyWorkflowText.Append(evidence, document.EvidenceIds);
            if (document.EffectiveFromUtc < effectiveFrom) effectiveFrom = document.EffectiveFromUtc;
            if (document.EffectiveUntilUtc > effectiveUntil) effectiveUntil = document.EffectiveUntilUtc;
            if (document.FirstObservedUtc < firstObserved) firstObserved = document.FirstObservedUtc;
        }
        foreach (OntologyWorkflowAllocationSnapshot snapshot in allocations) {
            OntologyWorkflowText.Append(evidence, snapshot.EvidenceIds);
            if (snapshot.EffectiveFromUtc < effectiveFrom) effectiveFrom = snapshot.EffectiveFromUtc;
            if (snapshot.EffectiveUntilUtc > effectiveUntil) effectiveUntil = snapshot.EffectiveUntilUtc;
            if (snapshot.FirstObservedUtc < firstObserved) firstObserved = snapshot.FirstObservedUtc;
        }
        // Sorting before CaseId is derived keeps the id independent of the order in which
        // documents arrived.
        documentIds.Sort(StringComparer.Ordinal);
        SortedDictionary<string, object> workflowAttributes = new SortedDictionary<string, object>(StringComparer.Ordinal);
        // Attributes use an ordinal sorted dictionary so that serialized key order stays the same
        // across runs.
        workflowAttributes["asOfUtc"] = OntologyWorkflowText.Utc(asOfUtc);
        workflowAttributes["bypassed"] = bypassed;
        workflowAttributes["definitionVersion"] = "ontology-workflow-definitions-v3";
        workflowAttributes["observationTimePolicy"] = "first=min,last=max,checked=max";
        workflowAttributes["reasons"] = OntologyWorkflowText.Sorted(reasons);
        workflowAttributes["stalledAfterDays"] = definition.StalledAfterDays;
        // The case id is built from company, family, variant, definition version and the sorted
        // document ids. Adding or removing a document therefore produces a different case id.
        return new OntologyWorkflowCase {
            CaseId = OntologyWorkflowPersistence.CaseId(component.CompanyId, definition.Family, definition.Variant, "ontology-workflow-definitions-v3", documentIds),
            CompanyId = component.CompanyId,
            WorkflowType = definition.Family,
            Variant = definition.Variant,
            DefinitionVersion = "ontology-workflow-definitions-v3",
            State = state,
            EffectiveFromUtc = effectiveFrom,
            EffectiveUntilUtc = effectiveUntil,
            FirstObservedUtc = firstObserved,
            LastObservedUtc = lastObserved,
            DocumentIds = documentIds,
            MissingStages = missing,
            Reconciliations = results,
            EvidenceIds = OntologyWorkflowText.Sorted(evidence),
            Attributes = workflowAttributes
        };
    }

    /// <summary>
    /// Covers every document in the component with a fixed incomplete state and a single missing
    /// stage. No reconciliation is done, because no definition supplies stages or allowed
    /// transitions.
    /// </summary>
    private static OntologyWorkflowCase BuildUnclassified(GraphComponent component) {
        List<string> documentIds = new List<string>();
        List<string> evidence = new List<string>();
        // Evidence and effective spans come from documents only, while LastObservedUtc below also
        // counts the component's allocations.
        DateTime effectiveFrom = DateTime.MaxValue, effectiveUntil = DateTime.MinValue, firstObserved = DateTime.MaxValue;
        foreach (OntologyWorkflowDocumentSnapshot document in component.Documents) {
            documentIds.Add(document.Selected.DocumentId);
            OntologyWorkflowText.Append(evidence, document.EvidenceIds);
            if (document.EffectiveFromUtc < effectiveFrom) effectiveFrom = document.EffectiveFromUtc;
            if (document.EffectiveUntilUtc > effectiveUntil) effectiveUntil = document.EffectiveUntilUtc;
            if (document.FirstObservedUtc < firstObserved) firstObserved = document.FirstObservedUtc;
        }
        documentIds.Sort(StringComparer.Ordinal);
        return new OntologyWorkflowCase {
            CaseId = OntologyWorkflowPersistence.CaseId(component.CompanyId, "unclassified", "unclassified", "ontology-workflow-definitions-v3", documentIds),
            CompanyId = component.CompanyId,
            WorkflowType = "unclassified",
            Variant = "unclassified",
            DefinitionVersion = "ontology-workflow-definitions-v3",
            State = "incomplete",
            EffectiveFromUtc = effectiveFrom,
            EffectiveUntilUtc = effectiveUntil,
            FirstObservedUtc = firstObserved,
            LastObservedUtc = LastObserved(component.Documents, component.Allocations),
            DocumentIds = documentIds,
            MissingStages = new List<string> { "recognized_workflow" },
            Reconciliations = new List<OntologyReconciliationResult>(),
            EvidenceIds = OntologyWorkflowText.Sorted(evidence),
            Attributes = new SortedDictionary<string, object> { { "observationTimePolicy", "first=min,last=max,checked=max" } }
        };
    }

    /// <summary>
    /// Groups entries by normalized company plus raw DocumentId and collapses each group into one
    /// snapshot. Null entries are skipped, and a null list yields an empty result.
    /// </summary>
    private static IList<OntologyWorkflowDocumentSnapshot> NormalizeDocuments(IList<OntologyWorkflowDocument> values) {
        SortedDictionary<string, List<OntologyWorkflowDocument>> groups = new SortedDictionary<string, List<OntologyWorkflowDocument>>(StringComparer.Ordinal);
        if (values != null) foreach (OntologyWorkflowDocument value in values) {
            if (value == null) continue;
            Validate(value);
            // This key format matches DocKey, so snapshot keys stay unique when Components indexes
            // them.
            string key = OntologyWorkflowText.Normal(value.CompanyId) + "|" + value.DocumentId;
            List<OntologyWorkflowDocument> group;
            if (!groups.TryGetValue(key, out group)) { group = new List<OntologyWorkflowDocument>(); groups[key] = group; }
            group.Add(value);
        }
        List<OntologyWorkflowDocumentSnapshot> output = new List<OntologyWorkflowDocumentSnapshot>();
        foreach (List<OntologyWorkflowDocument> group in groups.Values) {
            // Distinct payloads come back ordered by signature. Selected is therefore the payload
            // with the ordinally smallest signature, not the most recently observed one.
            IList<OntologyWorkflowDocument> distinct = DistinctDocuments(group);
            List<string> evidence = new List<string>();
            DateTime from = DateTime.MaxValue, until = DateTime.MinValue, first = DateTime.MaxValue, last = DateTime.MinValue;
            // Spans and evidence cover every raw entry, including exact duplicates. Two identical
            // copies observed at different times give one payload with first and last set to those
            // two times.
            foreach (OntologyWorkflowDocument value in group) {
                OntologyWorkflowText.Append(evidence, value.EvidenceIds);
                if (value.DocumentDateUtc < from) from = value.DocumentDateUtc;
                if (value.DocumentDateUtc > until) until = value.DocumentDateUtc;
                if (value.ObservedUtc < first) first = value.ObservedUtc;
                if (value.ObservedUtc > last) last = value.ObservedUtc;
            }
            // Conflict is true as soon as two entries differ in any signature field. For example,
            // the same invoice seen once with amount 100 and once with 120 gives two payloads.
            output.Add(new OntologyWorkflowDocumentSnapshot { Selected = distinct[0], Payloads = distinct, EvidenceIds = OntologyWorkflowText.Sorted(evidence), Conflict = distinct.Count > 1, EffectiveFromUtc = from, EffectiveUntilUtc = until, FirstObservedUtc = first, LastObservedUtc = last });
        }
        return output;
    }

    /// <summary>
    /// Mirrors NormalizeDocuments, except that allocations use EffectiveUtc for their span and
    /// carry no Selected payload.
    /// </summary>
    private static IList<OntologyWorkflowAllocationSnapshot> NormalizeAllocations(IList<OntologyWorkflowAllocation> values) {
        SortedDictionary<string, List<OntologyWorkflowAllocation>> groups = new SortedDictionary<string, List<OntologyWorkflowAllocation>>(StringComparer.Ordinal);
        if (values != null) foreach (OntologyWorkflowAllocation value in values) {
            if (value == null) continue;
            Validate(value);
            // Allocation ids are scoped per normalized company, so equal ids under different
            // companies stay separate snapshots.
            string key = OntologyWorkflowText.Normal(value.CompanyId) + "|" + value.AllocationId;
            List<OntologyWorkflowAllocation> group;
            if (!groups.TryGetValue(key, out group)) { group = new List<OntologyWorkflowAllocation>(); groups[key] = group; }
            group.Add(value);
        }
        List<OntologyWorkflowAllocationSnapshot> output = new List<OntologyWorkflowAllocationSnapshot>();
        foreach (List<OntologyWorkflowAllocation> group in groups.Values) {
            IList<OntologyWorkflowAllocation> distinct = DistinctAllocations(group);
            List<string> evidence = new List<string>();
            DateTime from = DateTime.MaxValue, until = DateTime.MinValue, first = DateTime.MaxValue, last = DateTime.MinValue;
            foreach (OntologyWorkflowAllocation value in group) {
                OntologyWorkflowText.Append(evidence, value.EvidenceIds);
                if (value.EffectiveUtc < from) from = value.EffectiveUtc;
                if (value.EffectiveUtc > until) until = value.EffectiveUtc;
                if (value.ObservedUtc < first) first = value.ObservedUtc;
                if (value.ObservedUtc > last) last = value.ObservedUtc;
            }
            // CompanyId and AllocationId are copied from the first raw entry as given, not in
            // their normalized form.
            output.Add(new OntologyWorkflowAllocationSnapshot { CompanyId = group[0].CompanyId, AllocationId = group[0].AllocationId, Payloads = distinct, EvidenceIds = OntologyWorkflowText.Sorted(evidence), Conflict = distinct.Count > 1, EffectiveFromUtc = from, EffectiveUntilUtc = until, FirstObservedUtc = first, LastObservedUtc = last });
        }
        return output;
    }

    /// <summary>
    /// Union-find over document keys. An edge is added only when both endpoints exist as documents,
    /// so allocations to unknown documents never merge components.
    /// </summary>
    private static IList<GraphComponent> Components(IList<OntologyWorkflowDocumentSnapshot> docs, IList<OntologyWorkflowAllocationSnapshot> links) {
        Dictionary<string, OntologyWorkflowDocumentSnapshot> inputs = new Dictionary<string, OntologyWorkflowDocumentSnapshot>(StringComparer.Ordinal);
        Dictionary<string, string> parent = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (OntologyWorkflowDocumentSnapshot value in docs) {
            string k = DocKey(value.Selected.CompanyId, value.Selected.DocumentId);
            inputs[k] = value;
            parent[k] = k;
        }
        foreach (OntologyWorkflowAllocationSnapshot snapshot in links) {
            foreach (OntologyWorkflowAllocation value in snapshot.Payloads) {
                string a = DocKey(value.CompanyId, value.SourceDocumentId), b = DocKey(value.CompanyId, value.TargetDocumentId);
                // Because DocKey uses the allocation's own company on both ends, an allocation
                // cannot join documents of two different companies.
                if (parent.ContainsKey(a) && parent.ContainsKey(b)) Union(parent, a, b);
            }
        }
        SortedDictionary<string, GraphComponent> grouped = new SortedDictionary<string, GraphComponent>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, OntologyWorkflowDocumentSnapshot> item in inputs) {
            // Union always keeps the ordinally smaller root, so each component's root is its
            // smallest document key and the components are ordered by it.
            string root = FindRoot(parent, item.Key);
            GraphComponent component;
            if (!grouped.TryGetValue(root, out component)) { component = new GraphComponent { CompanyId = item.Value.Selected.CompanyId, Documents = new List<OntologyWorkflowDocumentSnapshot>(), Allocations = new List<OntologyWorkflowAllocationSnapshot>() }; grouped[root] = component; }
            component.Documents.Add(item.Value);
        }
        // A snapshot joins a component once the first payload with both endpoints inside it is
        // found; break stops a second add there. A snapshot whose payloads span two components is
        // added to each of them.
        foreach (GraphComponent component in grouped.Values)
            foreach (OntologyWorkflowAllocationSnapshot snapshot in links)
                foreach (OntologyWorkflowAllocation value in snapshot.Payloads)
                    if (OntologyWorkflowText.Same(value.CompanyId, component.CompanyId) && Contains(component.Documents, value.SourceDocumentId) && Contains(component.Documents, value.TargetDocumentId)) { component.Allocations.Add(snapshot); break; }
        return new List<GraphComponent>(grouped.Values);
    }

    /// <summary>
    /// Keeps one entry per signature. On a repeated signature the later-observed entry wins, and on
    /// equal ObservedUtc the entry seen first stays.
    /// </summary>
    private static IList<OntologyWorkflowDocument> DistinctDocuments(IList<OntologyWorkflowDocument> values) {
        SortedDictionary<string, OntologyWorkflowDocument> output = new SortedDictionary<string, OntologyWorkflowDocument>(StringComparer.Ordinal);
        foreach (OntologyWorkflowDocument value in values) {
            string signature = DocumentSignature(value);
            OntologyWorkflowDocument previous;
            if (!output.TryGetValue(signature, out previous) || value.ObservedUtc > previous.ObservedUtc) output[signature] = value;
        }
        return new List<OntologyWorkflowDocument>(output.Values);
    }

    private static IList<OntologyWorkflowAllocation> DistinctAllocations(IList<OntologyWorkflowAllocation> values) {
        SortedDictionary<string, OntologyWorkflowAllocation> output = new SortedDictionary<string, OntologyWorkflowAllocation>(StringComparer.Ordinal);
        foreach (OntologyWorkflowAllocation value in values) {
            string signature = AllocationSignature(value);
            OntologyWorkflowAllocation previous;
            if (!output.TryGetValue(signature, out previous) || value.ObservedUtc > previous.ObservedUtc) output[signature] = value;
        }
        return new List<OntologyWorkflowAllocation>(output.Values);
    }

    /// <summary>
    /// The signature omits company, id, observation time and evidence, so entries differing only in
    /// those fields count as the same payload.
    /// </summary>
    private static string DocumentSignature(OntologyWorkflowDocument value) {
        return OntologyWorkflowText.Normal(value.DocumentType) + "|" + OntologyWorkflowText.Utc(value.DocumentDateUtc) + "|" + OntologyWorkflowText.Decimal(value.Quantity) + "|" + OntologyWorkflowText.Decimal(value.Amount) + "|" + OntologyWorkflowText.Normal(value.Currency) + "|" + OntologyWorkflowText.Normal(value.Uom) + "|" + OntologyWorkflowText.Normal(value.Status);
    }

    /// <summary>
    /// Unlike the document signature, the effect and effective time are included, so a reversal
    /// with the same amount as an apply is a different payload.
    /// </summary>
    private static string AllocationSignature(OntologyWorkflowAllocation value) {
        return value.SourceDocumentId + "|" + value.TargetDocumentId + "|" + OntologyWorkflowText.Normal(value.LinkType) + "|" + OntologyWorkflowText.Decimal(value.Quantity) + "|" + OntologyWorkflowText.Decimal(value.Amount) + "|" + OntologyWorkflowText.Normal(value.Currency) + "|" + OntologyWorkflowText.Normal(value.Uom) + "|" + OntologyWorkflowText.Normal(value.Effect) + "|" + OntologyWorkflowText.Utc(value.EffectiveUtc);
    }

    private static void Validate(OntologyWorkflowDocument value) {
        OntologyWorkflowText.Require(value.CompanyId, "document.CompanyId");
        OntologyWorkflowText.Require(value.DocumentId, "document.DocumentId");
        OntologyWorkflowText.Require(value.DocumentType, "document.DocumentType");
    }

    private static void Validate(OntologyWorkflowAllocation value) {
        OntologyWorkflowText.Require(value.CompanyId, "allocation.CompanyId");
        OntologyWorkflowText.Require(value.AllocationId, "allocation.AllocationId");
        OntologyWorkflowText.Require(value.SourceDocumentId, "allocation.SourceDocumentId");
        OntologyWorkflowText.Require(value.TargetDocumentId, "allocation.TargetDocumentId");
        OntologyWorkflowText.Require(value.LinkType, "allocation.LinkType");
        // The effect is compared after Normal, so only the three listed values pass and anything
        // else throws before any grouping happens.
        string effect = OntologyWorkflowText.Normal(value.Effect);
        if (effect != "apply" && effect != "reverse" && effect != "cancel") throw new ArgumentException("Workflow allocation effect must be apply, reverse, or cancel.", "allocation.Effect");
    }

    /// <summary>
    /// A status of cancelled, canceled, void or voided on any document payload, or a cancel effect
    /// on any allocation payload, marks the whole set as cancelled.
    /// </summary>
    private static bool HasCancelled(IList<OntologyWorkflowDocumentSnapshot> docs, IList<OntologyWorkflowAllocationSnapshot> links) {
        foreach (OntologyWorkflowDocumentSnapshot snapshot in docs) foreach (OntologyWorkflowDocument value in snapshot.Payloads) { string status = OntologyWorkflowText.Normal(value.Status); if (status == "cancelled" || status == "canceled" || status == "void" || status == "voided") return true; }
        foreach (OntologyWorkflowAllocationSnapshot snapshot in links) foreach (OntologyWorkflowAllocation value in snapshot.Payloads) if (OntologyWorkflowText.Normal(value.Effect) == "cancel") return true;
        return false;
    }

    /// <summary>
    /// Return and credit document types, a reversed status or any reverse allocation effect all
    /// mark the set as reversed.
    /// </summary>
    private static bool HasReversal(IList<OntologyWorkflowDocumentSnapshot> docs, IList<OntologyWorkflowAllocationSnapshot> links) {
        foreach (OntologyWorkflowDocumentSnapshot snapshot in docs) foreach (OntologyWorkflowDocument value in snapshot.Payloads) { string type = OntologyWorkflowText.Normal(value.DocumentType), status = OntologyWorkflowText.Normal(value.Status); if (type == "sales_credit" || type == "sales_return" || type == "purchase_return" || type == "credit_note" || status == "reversed") return true; }
        foreach (OntologyWorkflowAllocationSnapshot snapshot in links) foreach (OntologyWorkflowAllocation value in snapshot.Payloads) if (OntologyWorkflowText.Normal(value.Effect) == "reverse") return true;
        return false;
    }

    /// <summary>
    /// Requires an exact match on the status text; no normalization is applied.
    /// </summary>
    private static bool AnyQuality(IList<OntologyReconciliationResult> values, string status) {
        foreach (OntologyReconciliationResult value in values) if (value.QualityResult.Status == status) return true;
        return false;
    }
    private static OntologyWorkflowDocumentSnapshot Find(IList<OntologyWorkflowDocumentSnapshot> values, string id) { foreach (OntologyWorkflowDocumentSnapshot value in values) if (value.Selected.DocumentId == id) return value; return null; }
    private static bool Contains(IList<OntologyWorkflowDocumentSnapshot> values, string id) { return Find(values, id) != null; }
    /// <summary>
    /// Returns DateTime.MinValue when both lists are empty.
    /// </summary>
    private static DateTime LastObserved(IList<OntologyWorkflowDocumentSnapshot> docs, IList<OntologyWorkflowAllocationSnapshot> links) { DateTime output = DateTime.MinValue; foreach (OntologyWorkflowDocumentSnapshot value in docs) if (value.LastObservedUtc > output) output = value.LastObservedUtc; foreach (OntologyWorkflowAllocationSnapshot value in links) if (value.LastObservedUtc > output) output = value.LastObservedUtc; return output; }
    /// <summary>
    /// Null lists and null entries are skipped. When nothing is found, MinValue is returned with
    /// Utc kind; otherwise the newest value keeps its own Kind.
    /// </summary>
    private static DateTime LatestObserved(IList<OntologyWorkflowDocument> docs, IList<OntologyWorkflowAllocation> links) { DateTime output = DateTime.MinValue; if (docs != null) foreach (OntologyWorkflowDocument value in docs) if (value != null && value.ObservedUtc > output) output = value.ObservedUtc; if (links != null) foreach (OntologyWorkflowAllocation value in links) if (value != null && value.ObservedUtc > output) output = value.ObservedUtc; return output == DateTime.MinValue ? DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc) : output; }
    private static string DocKey(string company, string id) { return OntologyWorkflowText.Normal(company) + "|" + id; }
    /// <summary>
    /// Attaching the larger root under the smaller one is what keeps every root the minimum key of
    /// its set.
    /// </summary>
    private static void Union(IDictionary<string, string> parent, string left, string right) { string a = FindRoot(parent, left), b = FindRoot(parent, right); if (a == b) return; if (StringComparer.Ordinal.Compare(a, b) < 0) parent[b] = a; else parent[a] = b; }
    /// <summary>
    /// Walks parent links until a key is its own parent. No path compression is done, so repeated
    /// lookups retrace the chain.
    /// </summary>
    private static string FindRoot(IDictionary<string, string> parent, string key) { string current = parent[key]; while (current != parent[current]) current = parent[current]; return current; }
    private static int CompareCases(OntologyWorkflowCase left, OntologyWorkflowCase right) { int cmp = StringComparer.Ordinal.Compare(left.WorkflowType, right.WorkflowType); return cmp != 0 ? cmp : StringComparer.Ordinal.Compare(left.CaseId, right.CaseId); }

    /// <summary>
    /// One connected set of documents sharing a normalized company, plus the allocation snapshots
    /// whose payloads join two of them.
    /// </summary>
    private sealed class GraphComponent { internal string CompanyId; internal List<OntologyWorkflowDocumentSnapshot> Documents; internal List<OntologyWorkflowAllocationSnapshot> Allocations; }
    /// <summary>
    /// Collects every allocation payload sharing one company, source, link type and target, and
    /// nets them into a single link record.
    /// </summary>
    private sealed class DocumentLinkGroup {
        private readonly string company, source, target, type;
        private bool conflict;
        private readonly List<OntologyWorkflowAllocation> values = new List<OntologyWorkflowAllocation>();
        private readonly List<string> evidence = new List<string>();
        private DateTime lastObservedUtc = DateTime.MinValue;
        /// <summary>
        /// Key fields are taken verbatim from the first payload, even though the group key uses
        /// normalized company and link type.
        /// </summary>
        internal DocumentLinkGroup(OntologyWorkflowAllocation first) { company = first.CompanyId; source = first.SourceDocumentId; target = first.TargetDocumentId; type = first.LinkType; }
        /// <summary>
        /// Conflict and last observation come from the whole snapshot, so one conflicting
        /// allocation flags every group it feeds.
        /// </summary>
        internal void Add(OntologyWorkflowAllocation value, OntologyWorkflowAllocationSnapshot snapshot) {
            values.Add(value);
            OntologyWorkflowText.Append(evidence, snapshot.EvidenceIds);
            if (snapshot.Conflict) conflict = true;
            if (snapshot.LastObservedUtc > lastObservedUtc) lastObservedUtc = snapshot.LastObservedUtc;
        }
        internal OntologyDocumentLinkRecord Build() {
            decimal amount = 0; decimal quantity = 0; bool hasAmount = false, hasQuantity = false, mismatch = conflict;
            bool nonApplyEffect = false;
            string currency = "", uom = "";
            List<string> ids = new List<string>();
            foreach (OntologyWorkflowAllocation value in values) {
                ids.Add(value.AllocationId);
                string effect = OntologyWorkflowText.Normal(value.Effect);
                // Apply adds, reverse subtracts and cancel contributes zero. Example: apply 100
                // plus reverse 40 nets to 60, and the record is marked reconciled because a
                // non-apply effect is present.
                decimal sign = effect == "reverse" ? -1 : (effect == "cancel" ? 0 : 1);
                if (effect != "apply") nonApplyEffect = true;
                // While currency is still empty, each amount-bearing payload overwrites it instead
                // of being compared. A mismatch is raised only after a non-empty currency has been
                // set and a later payload differs.
                if (value.Amount.HasValue) { hasAmount = true; amount += sign * value.Amount.Value; if (currency.Length == 0) currency = OntologyWorkflowText.Normal(value.Currency); else if (!OntologyWorkflowText.Same(currency, value.Currency)) mismatch = true; }
                if (value.Quantity.HasValue) { hasQuantity = true; quantity += sign * value.Quantity.Value; if (uom.Length == 0) uom = OntologyWorkflowText.Normal(value.Uom); else if (!OntologyWorkflowText.Same(uom, value.Uom)) mismatch = true; }
            }
            ids.Sort(StringComparer.Ordinal);
            SortedDictionary<string, object> attributes = new SortedDictionary<string, object>(StringComparer.Ordinal);
            attributes["allocationIds"] = ids;
            // Any mismatch or conflict nulls both totals rather than reporting a sum across
            // incompatible currencies or units.
            attributes["amount"] = mismatch ? null : (hasAmount ? (object)amount : null);
            attributes["quantity"] = mismatch ? null : (hasQuantity ? (object)quantity : null);
            attributes["currency"] = currency; attributes["uom"] = uom; attributes["calculationVersion"] = "ontology-reconciliation-v3"; attributes["workflowDefinitionVersion"] = "ontology-workflow-definitions-v3"; attributes["conflict"] = conflict; attributes["observationTimePolicy"] = "observed=max";
            // Verification precedence is requires_review on mismatch, then reconciled when any
            // reverse or cancel appears, else verified. Confidence drops to 0.5 only on mismatch.
            return new OntologyDocumentLinkRecord {
                CompanyId = company,
                DocumentLinkId = OntologyLinker.DocumentLinkId(company, source, type, target),
                SourceDocumentId = source,
                TargetDocumentId = target,
                LinkType = type,
                VerificationStatus = mismatch ? "requires_review" : (nonApplyEffect ? "reconciled" : "verified"),
                Confidence = mismatch ? 0.5 : 1,
                ObservedUtc = lastObservedUtc,
                EvidenceIds = OntologyWorkflowText.Sorted(evidence),
                Attributes = attributes
            };
        }
    }
}
