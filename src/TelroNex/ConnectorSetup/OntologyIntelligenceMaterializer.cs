/*
 * Rebuilds one company's derived analytics from its retained transaction events. It reads events
 * spanning the requested period plus an equal-length prior window, derives item entities and
 * party, item and account relationships, and rebuilds workflow cases and document links from
 * line-to-source references. It then calculates commercial and finance metrics for both windows
 * and turns the prior window's metrics into baselines. Current snapshots and those baselines go to
 * the finding engine, whose findings feed the recommendation engine. Each stage writes through the
 * shared OntologyStore before the next stage reads its output, so the stages must run in the order
 * Materialize calls them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TelroNex.ConnectorSetup
{
    /// <summary>
    /// Deterministically rebuilds derived ontology links, period metrics, baselines,
    /// candidate findings, and recommendations from retained local transaction history.
    /// The operation is idempotent for a fixed refresh run and period: repeated execution
    /// replaces the same generated metric, finding, and recommendation records.
    /// </summary>
    internal sealed class OntologyIntelligenceMaterializer
    {
        /// <summary>
        /// The one store that every stage reads from and writes to; its CompanyId stamps each
        /// generated record and seeds every stable ID built here.
        /// </summary>
        private readonly OntologyStore store;
        /// <summary>
        /// The workflow definitions' names for the connector's document names and for the document
        /// codes that FromDocType holds. Any other document keeps its own name with underscores, so
        /// sales-order, stock-transfer and stock-receive need no entry.
        /// </summary>
        private static readonly IDictionary<string, string> WorkflowTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "QT", "quotation" }, { "AQ", "quotation" }, { "advanced-quotation", "quotation" }, { "SO", "sales_order" },
            { "DO", "delivery" }, { "delivery-order", "delivery" }, { "IV", "sales_invoice" }, { "CS", "sales_invoice" }, { "cash-sale", "sales_invoice" },
            { "CN", "sales_credit" }, { "sales-credit-note", "sales_credit" }, { "PO", "purchase_order" }, { "GR", "receipt" }, { "goods-received-note", "receipt" },
            { "PI", "purchase_invoice" }, { "CP", "purchase_invoice" }, { "cash-purchase", "purchase_invoice" }, { "PR", "purchase_return" }
        };

        /// <summary>
        /// Only holds the store; nothing is read or calculated until Materialize is called.
        /// </summary>
        public OntologyIntelligenceMaterializer(OntologyStore store)
        {
            // Rejected at construction because every stage dereferences the store and its
            // CompanyId.
            if (store == null) throw new ArgumentNullException("store");
            this.store = store;
        }

        /// <summary>
        /// Inputs must be UTC, and the end must not precede the start. Relationships and derived
        /// entities are committed first, then workflow cases with their links. Metrics follow, then baselines, findings and
        /// recommendations, because each step reads the output of the one before it.
        /// </summary>
        public IDictionary<string, object> Materialize(DateTime periodStartUtc, DateTime periodEndUtc, DateTime asOfUtc, string refreshRunId)
        {
            // DateTime values whose Kind is Local or Unspecified are rejected outright rather than
            // converted, so the window boundaries mean the same instant on every machine.
            RequireUtc(periodStartUtc, "periodStartUtc");
            RequireUtc(periodEndUtc, "periodEndUtc");
            RequireUtc(asOfUtc, "asOfUtc");
            // An equal start and end is allowed; that gives a zero-length period and a prior
            // window that is a single tick.
            if (periodEndUtc < periodStartUtc) throw new ArgumentException("Materialization period end precedes its start.");
            // The run ID becomes part of every metric's identity and gains a "-baseline" suffix
            // for the prior window, so a blank ID cannot be allowed.
            if (string.IsNullOrWhiteSpace(refreshRunId)) throw new ArgumentException("Refresh run ID is required.", "refreshRunId");

            // The prior window has the same length and ends one tick before the period starts, so
            // no instant falls in both windows. For example, a period from 10 April 00:00 to 20
            // April 00:00 lasts 10 days, so priorEnd is 9 April 23:59:59.9999999 and priorStart is
            // 30 March 23:59:59.9999999.
            TimeSpan period = periodEndUtc - periodStartUtc;
            DateTime priorEnd = periodStartUtc.AddTicks(-1);
            DateTime priorStart = priorEnd - period;
            // A single read covers both windows; each metric calculation later picks out its own
            // dates from the same event list.
            IList<OntologyMaterializationEvent> events = store.ReadMaterializationEvents(priorStart, periodEndUtc);
            // Keyed by OntologyStore.EntityKey(type, code), which is the key that Find looks up.
            IDictionary<string, OntologyEntityRecord> entities = store.ReadMaterializationEntities();
            // Collects the item entities that BuildRelationships creates for item codes missing
            // from the store, so relationships can point at them.
            var derivedEntities = new Dictionary<string, OntologyEntityRecord>(StringComparer.OrdinalIgnoreCase);
            // Skips cancelled events, and its output is only held in memory until the transaction
            // below writes it.
            IList<OntologyRelationshipRecord> relationships = BuildRelationships(events, entities, derivedEntities, asOfUtc);
            // Derived entities are written in the same transaction as the relationships that
            // reference them. Both are ordered by ordinal ID so the write order does not depend on
            // dictionary order.
            store.ExecuteTransaction(transaction =>
            {
                foreach (OntologyEntityRecord entity in derivedEntities.Values.OrderBy(value => value.EntityId, StringComparer.Ordinal))
                    transaction.UpsertEntity(entity);
                foreach (OntologyRelationshipRecord relationship in relationships.OrderBy(value => value.RelationshipId, StringComparer.Ordinal))
                    transaction.UpsertRelationship(relationship);
            });

            // Workflow cases and document links come from the documents that the lines name. The
            // engine takes its as-of time from the documents it is given, so each case is built
            // again from its own: the stored case then changes only when they do, not with every
            // later document of the company.
            var documents = new List<OntologyWorkflowDocument>();
            var allocations = new List<OntologyWorkflowAllocation>();
            // Fills both lists in place: documents from line events, with placeholders for unread
            // sources, and one allocation for each line that names a source.
            WorkflowInputs(events, documents, allocations);
            var workflow = new OntologyWorkflowEngine();
            // The first pass finds cases across all documents. Each case is then built again from
            // its own documents and from the allocations whose source and target both belong to
            // it, and the rebuilt case with the same CaseId replaces it. If the rebuild produces
            // no case with that ID, the first-pass case is kept.
            IList<OntologyWorkflowCase> cases = workflow.BuildCases(documents, allocations).Select(value => workflow.BuildCases(
                documents.Where(document => value.DocumentIds.Contains(document.DocumentId)).ToList(),
                allocations.Where(allocation => value.DocumentIds.Contains(allocation.SourceDocumentId) && value.DocumentIds.Contains(allocation.TargetDocumentId)).ToList())
                .FirstOrDefault(again => again.CaseId == value.CaseId) ?? value).ToList();
            // Links come from every allocation, not per case, so a link is kept even when its
            // allocation does not fall inside one case.
            IList<OntologyDocumentLinkRecord> links = workflow.BuildDocumentLinks(allocations);
            store.ExecuteTransaction(transaction =>
            {
                foreach (OntologyWorkflowCase value in cases) transaction.SaveWorkflowCase(value);
                foreach (OntologyDocumentLinkRecord link in links) transaction.SaveDocumentLink(link);
                // Each reconciliation's data quality result is saved in the same transaction as
                // the case it belongs to.
                foreach (OntologyReconciliationResult result in cases.SelectMany(value => value.Reconciliations)) transaction.SaveDataQualityResult(result.QualityResult);
            });

            // Both metric families register their definitions before any metric is calculated
            // below.
            OntologyCommercialMetrics.RegisterDefinitions();
            OntologyFinanceMetrics.RegisterDefinitions();
            // Built once over all events read for both windows; Calculate passes the full lists
            // and only uses the window for the expected sample size.
            IList<OntologyCommercialFact> commercialFacts = CommercialFacts(events, entities.Values);
            IList<OntologyFinanceFact> financeFacts = FinanceFacts(events);
            // Project metrics count once the company keeps projects.
            bool projectAccounting = entities.Values.Any(entity => entity.EntityType == "projects");
            // The prior window is calculated as of its own end and under a "-baseline" run ID, so
            // its records stay separate from the current period's metrics.
            IList<OntologyMetricValue> prior = Calculate(priorStart, priorEnd, priorEnd, refreshRunId + "-baseline", commercialFacts, financeFacts, projectAccounting);
            IList<OntologyMetricValue> current = Calculate(periodStartUtc, periodEndUtc, asOfUtc, refreshRunId, commercialFacts, financeFacts, projectAccounting);
            // Prior and current metrics are committed together, so a failure leaves neither set
            // half-written.
            store.ExecuteTransaction(transaction =>
            {
                foreach (OntologyMetricValue metric in prior) transaction.SaveMetric(metric);
                foreach (OntologyMetricValue metric in current) transaction.SaveMetric(metric);
            });

            // Baselines come only from the prior window's metrics and are upserted one by one,
            // outside any transaction.
            IList<OntologyBaselineRecord> baselines = BuildBaselines(prior);
            foreach (OntologyBaselineRecord baseline in baselines) store.UpsertBaseline(baseline);

            // A change is reported only when it is supported by at least 6 samples, a 5% relative
            // change and an exposure of 100. Only findings detected strictly before asOfUtc count
            // as previous, so a rerun at the same as-of time does not compare against its own
            // output.
            IList<OntologyFindingRecord> findings = new OntologyFindingEngine().Recalculate(new OntologyFindingRequest
            {
                CompanyId = store.CompanyId,
                AsOfUtc = asOfUtc,
                Current = BuildSnapshots(current),
                Baselines = baselines,
                // Findings stored before this as-of time are the ones this run follows on from.
                PreviousFindings = store.ReadFindings().Where(finding => finding.DetectedUtc < asOfUtc).ToList(),
                MinimumSampleSize = 6,
                MinimumRelativeChange = 0.05m,
                MinimumExposure = 100m
            });
            // Findings are stored before the recommendation engine runs, and that engine also
            // receives them directly through its context.
            foreach (OntologyFindingRecord finding in findings) store.UpsertFinding(finding);
            // The clock is pinned to asOfUtc, so a rerun for the same as-of time sees the same
            // "now".
            IList<OntologyRecommendationRecord> recommendations = new OntologyRecommendationEngine(new OntologyRecommendationContext
            {
                Store = store,
                Clock = () => asOfUtc,
                Findings = findings
            }).Recalculate(store.CompanyId, asOfUtc);

            // metricCount covers only current-period metrics; prior-window metrics are saved but
            // not counted.
            return new Dictionary<string, object>
            {
                { "companyId", store.CompanyId },
                { "periodStartUtc", periodStartUtc.ToString("o", CultureInfo.InvariantCulture) },
                { "periodEndUtc", periodEndUtc.ToString("o", CultureInfo.InvariantCulture) },
                { "eventCount", events.Count },
                { "derivedEntityCount", derivedEntities.Count },
                { "relationshipCount", relationships.Count },
                { "metricCount", current.Count },
                { "baselineCount", baselines.Count },
                { "findingCount", findings.Count },
                { "recommendationCount", recommendations.Count },
                { "localOnly", true }
            };
        }

        /// <summary>
        /// Runs the commercial and finance calculators over one window with the currency fixed to
        /// MYR and company scope, and returns their metrics merged.
        /// </summary>
        private IList<OntologyMetricValue> Calculate(DateTime start, DateTime end, DateTime asOf, string refreshRunId, IList<OntologyCommercialFact> commercialFacts, IList<OntologyFinanceFact> financeFacts, bool projectAccounting)
        {
            // This counts the facts whose date falls in the window, with a floor of 1 so a window
            // with no facts never passes zero. Master-data facts have no DateUtc, so Date returns
            // DateTime.MinValue for them and they are never counted.
            int expected = Math.Max(1, commercialFacts.Count(fact => Date(fact.DateUtc) >= start && Date(fact.DateUtc) <= end));
            IList<OntologyMetricValue> commercial = OntologyCommercialMetrics.Calculate(new OntologyCommercialInput
            {
                CompanyId = store.CompanyId,
                EntityScope = "company",
                BaseCurrency = "MYR",
                BaseUom = "unit",
                PeriodStartUtc = Utc(start),
                PeriodEndUtc = Utc(end),
                AsOfUtc = Utc(asOf),
                ObservedUtc = Utc(asOf),
                RefreshRunId = refreshRunId,
                ExpectedSampleSize = expected,
                Facts = commercialFacts
            });
            // Project metrics use ProjectAccountingEnabled, and no source authorities are
            // supplied.
            IList<OntologyMetricValue> finance = OntologyFinanceMetrics.Calculate(new OntologyFinanceInput
            {
                CompanyId = store.CompanyId,
                EntityScope = "company",
                BaseCurrency = "MYR",
                PeriodStartUtc = Utc(start),
                PeriodEndUtc = Utc(end),
                AsOfUtc = Utc(asOf),
                ObservedUtc = Utc(asOf),
                RefreshRunId = refreshRunId,
                ExpectedSampleSize = Math.Max(1, financeFacts.Count(fact => Date(fact.DateUtc) >= start && Date(fact.DateUtc) <= end)),
                Facts = financeFacts,
                ProjectAccountingEnabled = projectAccounting,
                SourceAuthorities = new List<OntologySourceAuthority>()
            });
            // Sorting by ordinal metric code gives a fixed order for saving, baselining and
            // snapshotting.
            return commercial.Concat(finance).OrderBy(value => value.MetricCode, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Turns debtor and creditor master records into customer and supplier facts, and invoice
        /// and stock-movement lines into sale, purchase and adjustment facts; any other entity or
        /// event type is skipped.
        /// </summary>
        private static IList<OntologyCommercialFact> CommercialFacts(IList<OntologyMaterializationEvent> events, IEnumerable<OntologyEntityRecord> entities)
        {
            var facts = new List<OntologyCommercialFact>();
            foreach (OntologyEntityRecord entity in entities ?? new List<OntologyEntityRecord>())
            {
                // Only debtors and creditors become facts; an entity whose status Inactive
                // recognises is still included, but with Active set to false.
                string type = entity.EntityType == "debtors" ? "customer" : entity.EntityType == "creditors" ? "supplier" : "";
                if (type.Length == 0) continue;
                facts.Add(new OntologyCommercialFact
                {
                    FactId = "master-" + entity.EntityId,
                    CompanyId = entity.CompanyId,
                    Type = type,
                    PartyId = entity.CanonicalCode,
                    BaseCurrency = "MYR",
                    BaseUom = "unit",
                    VerificationStatus = entity.VerificationStatus,
                    Active = !Inactive(entity.Status),
                    EvidenceIds = new List<string> { "entity:" + entity.EntityId }
                });
            }
            // Line facts are appended after the master facts, and the entity list is null-tolerant
            // while the event list is not.
            foreach (OntologyMaterializationEvent item in events)
            {
                // Stock-movement lines become "adjustment" facts, which get no unit price or unit
                // cost below.
                string type = item.EventType == "sales-invoice-lines" ? "sale" : item.EventType == "purchase-invoice-lines" ? "purchase" : item.EventType == "stock-movement-lines" ? "adjustment" : "";
                if (type.Length == 0) continue;
                // A unit price takes precedence over a unit cost when both are present.
                decimal? unitEconomic = item.UnitPrice ?? item.UnitCost;
                // The gross amount is quantity times unit economic value when both are known,
                // otherwise the line amount; for example 3 units at 12.50 gives 37.50. The party
                // is the customer code if present, else the supplier code, and cancellation is set
                // by either the flag or a cancelled-looking status.
                facts.Add(new OntologyCommercialFact
                {
                    FactId = item.EventId,
                    CompanyId = "",
                    Type = type,
                    DocumentId = item.DocumentNo,
                    EconomicEffectId = item.EventId,
                    LinkId = item.DetailId,
                    VerificationStatus = item.VerificationStatus,
                    PartyId = item.CustomerCode.Length > 0 ? item.CustomerCode : item.SupplierCode,
                    ItemId = item.ItemCode,
                    LocationId = item.LocationCode,
                    ProjectId = item.ProjectCode,
                    Currency = item.Currency,
                    Uom = item.Uom,
                    BaseCurrency = item.Currency.Length == 0 ? "MYR" : item.Currency,
                    BaseUom = "unit",
                    DateUtc = Utc(item.EventTimeUtc),
                    InvoiceDateUtc = Utc(item.EventTimeUtc),
                    BaseQuantity = item.Quantity,
                    BaseAmount = item.Amount,
                    GrossAmount = item.Quantity.HasValue && unitEconomic.HasValue ? item.Quantity.Value * unitEconomic.Value : item.Amount,
                    NormalizedUnitPrice = type == "sale" ? unitEconomic : (decimal?)null,
                    NormalizedUnitCost = type == "purchase" ? unitEconomic : (decimal?)null,
                    UnitCost = type == "purchase" ? unitEconomic : (decimal?)null,
                    BasePurchasedQuantity = type == "purchase" ? item.Quantity : (decimal?)null,
                    PurchasedQuantity = type == "purchase" ? item.Quantity : (decimal?)null,
                    Active = true,
                    Linked = true,
                    Cancelled = item.Cancelled || Cancelled(item.Status),
                    EvidenceIds = new List<string> { item.EventId }
                });
            }
            return facts;
        }

        /// <summary>
        /// Produces two kinds of finance fact: e-invoice status facts, and project revenue or
        /// purchase facts for invoice lines that carry a project code; all other events are
        /// ignored.
        /// </summary>
        private IList<OntologyFinanceFact> FinanceFacts(IList<OntologyMaterializationEvent> events)
        {
            var facts = new List<OntologyFinanceFact>();
            foreach (OntologyMaterializationEvent item in events)
            {
                // An empty e-invoice status falls back to the event's general status, and only the
                // Cancelled flag, not the status text, marks these facts as cancelled.
                if (item.EventType == "einvoice-statuses")
                {
                    facts.Add(new OntologyFinanceFact
                    {
                        FactId = item.EventId,
                        CompanyId = store.CompanyId,
                        Type = "einvoice-status",
                        DocumentId = item.DocumentNo,
                        EinvoiceStatus = item.EinvoiceStatus.Length == 0 ? item.Status : item.EinvoiceStatus,
                        DateUtc = Utc(item.EventTimeUtc),
                        DocumentDateUtc = Utc(item.EventTimeUtc),
                        Authoritative = true,
                        CoverageAuthority = true,
                        Cancelled = item.Cancelled,
                        EvidenceIds = new List<string> { item.EventId }
                    });
                }
                else if ((item.EventType == "sales-invoice-lines" || item.EventType == "purchase-invoice-lines") && item.ProjectCode.Length > 0)
                {
                    // Sales lines become project revenue and purchase lines project purchase, with
                    // the party taken from the customer code or else the supplier code.
                    facts.Add(new OntologyFinanceFact
                    {
                        FactId = item.EventId,
                        CompanyId = store.CompanyId,
                        Type = item.EventType == "sales-invoice-lines" ? "project-revenue" : "project-purchase",
                        EntityId = item.CustomerCode.Length > 0 ? item.CustomerCode : item.SupplierCode,
                        ItemId = item.ItemCode,
                        ProjectId = item.ProjectCode,
                        AccountNo = item.AccountNo,
                        DocumentId = item.DocumentNo,
                        DetailId = item.DetailId,
                        Currency = item.Currency,
                        BaseCurrency = item.Currency.Length == 0 ? "MYR" : item.Currency,
                        BaseAmount = item.Amount,
                        DateUtc = Utc(item.EventTimeUtc),
                        DocumentDateUtc = Utc(item.EventTimeUtc),
                        Authoritative = true,
                        ProjectRequired = true,
                        CoverageAuthority = true,
                        Cancelled = item.Cancelled || Cancelled(item.Status),
                        EvidenceIds = new List<string> { item.EventId }
                    });
                }
            }
            return facts;
        }

        /// <summary>
        /// One workflow document for each document number that the lines name: the document whose
        /// lines were read, with their summed quantity and amount, and each source document that a
        /// line names by FromDocType and FromDocNo, known by its type and its first naming line's
        /// date. Each such line is an allocation from its source document to its own.
        /// </summary>
        private void WorkflowInputs(IList<OntologyMaterializationEvent> events, IList<OntologyWorkflowDocument> documents, IList<OntologyWorkflowAllocation> allocations)
        {
            // Only events whose type ends in "-lines" and that carry a document number take part;
            // anything else neither creates documents nor allocations.
            var lines = events.Where(item => item.EventType.EndsWith("-lines", StringComparison.Ordinal) && item.DocumentNo.Length > 0).ToList();
            var byNumber = new Dictionary<string, OntologyWorkflowDocument>(StringComparer.Ordinal);
            // The first line of each document supplies its type, status, currency and document
            // date. For example, an untyped "sales-invoice-lines" event gives "sales-invoice",
            // which WorkflowType turns into "sales_invoice".
            foreach (IGrouping<string, OntologyMaterializationEvent> group in lines.GroupBy(item => item.DocumentNo, StringComparer.Ordinal))
            {
                OntologyMaterializationEvent first = group.First();
                // A line without its document's type counts as its source's kind, e.g. stock-movement.
                string type = first.DocumentType.Length > 0 ? first.DocumentType : first.EventType.Substring(0, first.EventType.Length - "-lines".Length);
                // The observed time is the latest line time. Nullable quantities and amounts are
                // summed, with null lines skipped.
                byNumber[group.Key] = new OntologyWorkflowDocument
                {
                    CompanyId = store.CompanyId,
                    DocumentId = group.Key,
                    DocumentType = WorkflowType(type),
                    Status = first.Cancelled || Cancelled(first.Status) ? "cancelled" : first.Status,
                    Currency = first.Currency,
                    // Quantities in several units have no one total.
                    Uom = group.Select(item => item.Uom).Distinct().Count() == 1 ? first.Uom : "",
                    DocumentDateUtc = first.EventTimeUtc,
                    ObservedUtc = group.Max(item => item.EventTimeUtc),
                    Quantity = group.Sum(item => item.Quantity),
                    Amount = group.Sum(item => item.Amount),
                    EvidenceIds = group.Select(item => item.EventId).ToList()
                };
            }
            // A line must name both a source type and a source number to become an allocation.
            foreach (OntologyMaterializationEvent item in lines.Where(line => line.FromDocumentType.Length > 0 && line.FromDocumentNo.Length > 0))
            {
                OntologyWorkflowDocument source;
                // Documents with lines read take precedence, because byNumber already holds them
                // all; an unread source gets a placeholder once, dated by the first line that
                // names it, and later lines reuse it.
                if (!byNumber.TryGetValue(item.FromDocumentNo, out source))
                {
                    source = new OntologyWorkflowDocument { CompanyId = store.CompanyId, DocumentId = item.FromDocumentNo, DocumentType = WorkflowType(item.FromDocumentType), Status = "", Currency = "", Uom = "", DocumentDateUtc = item.EventTimeUtc, ObservedUtc = item.EventTimeUtc, EvidenceIds = new List<string>() };
                    byNumber[item.FromDocumentNo] = source;
                }
                // Always present, since every line in this list was grouped by its document number
                // above.
                string target = byNumber[item.DocumentNo].DocumentType;
                // Lines into credit or return documents link as "returned_against" and all others
                // as "fulfils"; a cancelled line still yields an allocation, but with the effect
                // "cancel".
                allocations.Add(new OntologyWorkflowAllocation
                {
                    CompanyId = store.CompanyId,
                    AllocationId = item.EventId,
                    SourceDocumentId = item.FromDocumentNo,
                    TargetDocumentId = item.DocumentNo,
                    LinkType = target == "sales_credit" || target == "sales_return" || target == "purchase_return" ? "returned_against" : "fulfils",
                    Currency = item.Currency,
                    Uom = item.Uom,
                    Effect = item.Cancelled || Cancelled(item.Status) ? "cancel" : "apply",
                    Quantity = item.Quantity,
                    Amount = item.Amount,
                    EffectiveUtc = item.EventTimeUtc,
                    ObservedUtc = item.EventTimeUtc,
                    EvidenceIds = new List<string> { item.EventId }
                });
            }
            // Read documents and placeholders are handed over together in dictionary order.
            foreach (OntologyWorkflowDocument document in byNumber.Values) documents.Add(document);
        }

        /// <summary>
        /// Looks up the code case-insensitively in WorkflowTypes; an unknown code is trimmed,
        /// lowercased and hyphens become underscores, so "Stock-Transfer" gives "stock_transfer"
        /// while "DO" gives "delivery".
        /// </summary>
        private static string WorkflowType(string document)
        {
            string type;
            return WorkflowTypes.TryGetValue(document, out type) ? type : document.Trim().ToLowerInvariant().Replace('-', '_');
        }

        /// <summary>
        /// For each non-cancelled event, draws up to three edges: party to item, item to account,
        /// and party to account. Parties and accounts must already exist, while items are created
        /// when missing. Edges are merged by source, predicate and target.
        /// </summary>
        private IList<OntologyRelationshipRecord> BuildRelationships(IList<OntologyMaterializationEvent> events, IDictionary<string, OntologyEntityRecord> entities, IDictionary<string, OntologyEntityRecord> derived, DateTime asOfUtc)
        {
            var values = new Dictionary<string, OntologyRelationshipRecord>(StringComparer.Ordinal);
            foreach (OntologyMaterializationEvent item in events)
            {
                if (item.Cancelled || Cancelled(item.Status)) continue;
                // A customer code takes precedence, so an event with both codes links only the
                // customer, as a debtor.
                string partyType = item.CustomerCode.Length > 0 ? "debtors" : item.SupplierCode.Length > 0 ? "creditors" : "";
                string partyCode = item.CustomerCode.Length > 0 ? item.CustomerCode : item.SupplierCode;
                OntologyEntityRecord party = Find(entities, partyType, partyCode);
                // Called even when no party is found, so an item seen on any non-cancelled event
                // becomes an entity.
                OntologyEntityRecord entity = EnsureObservedEntity(entities, derived, "items", item.ItemCode, asOfUtc);
                OntologyEntityRecord account = Find(entities, "gl-accounts", item.AccountNo);
                // A debtor gets "purchased-item" and a creditor gets "supplied-item".
                if (party != null && entity != null) AddRelationship(values, party.EntityId, partyType == "debtors" ? "purchased-item" : "supplied-item", entity.EntityId, item);
                if (entity != null && account != null) AddRelationship(values, entity.EntityId, "posted-to-account", account.EntityId, item);
                if (party != null && account != null) AddRelationship(values, party.EntityId, "posted-to-account", account.EntityId, item);
            }
            return values.Values.ToList();
        }

        /// <summary>
        /// Returns the stored entity, or one already derived in this run, or else creates a
        /// verified "observed" entity; a blank code yields null.
        /// </summary>
        private OntologyEntityRecord EnsureObservedEntity(IDictionary<string, OntologyEntityRecord> existing, IDictionary<string, OntologyEntityRecord> derived, string type, string code, DateTime observedUtc)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            OntologyEntityRecord current = Find(existing, type, code) ?? Find(derived, type, code);
            if (current != null) return current;
            // The ID hashes the trimmed, upper-cased code, so "ab1 " and "AB1" map to the same
            // entity while keeping the trimmed original as the display name.
            current = new OntologyEntityRecord
            {
                EntityId = "entity-" + OntologyForecastEngine.StableId(store.CompanyId, type, code.Trim().ToUpperInvariant()),
                CompanyId = store.CompanyId,
                EntityType = type,
                CanonicalCode = code.Trim(),
                DisplayName = code.Trim(),
                Status = "observed",
                SourceSystem = "telronex",
                SourceRecordType = "transaction-observation",
                SourceRecordId = code.Trim(),
                VerificationStatus = "verified",
                Confidence = 1.0,
                FirstSeenUtc = observedUtc,
                LastSeenUtc = observedUtc,
                Attributes = new Dictionary<string, object> { { "derivedFrom", "verified-transaction-history" } }
            };
            // Stored under the same EntityKey form that Find uses, so later events with this code
            // find it instead of creating another.
            derived[OntologyStore.EntityKey(type, code)] = current;
            return current;
        }

        /// <summary>
        /// Keeps one record per source, predicate and target triple, and folds each event into its
        /// totals.
        /// </summary>
        private void AddRelationship(IDictionary<string, OntologyRelationshipRecord> values, string source, string predicate, string target, OntologyMaterializationEvent item)
        {
            string key = source + "|" + predicate + "|" + target;
            OntologyRelationshipRecord value;
            if (!values.TryGetValue(key, out value))
            {
                value = new OntologyRelationshipRecord
                {
                    RelationshipId = "relationship-" + OntologyForecastEngine.StableId(store.CompanyId, source, predicate, target),
                    CompanyId = store.CompanyId,
                    SourceEntityId = source,
                    Predicate = predicate,
                    TargetEntityId = target,
                    ValidFromUtc = item.EventTimeUtc,
                    FirstObservedUtc = item.EventTimeUtc,
                    LastObservedUtc = item.EventTimeUtc,
                    VerificationStatus = "verified",
                    Confidence = item.Confidence,
                    EvidenceIds = new List<string>(),
                    Attributes = new Dictionary<string, object> { { "source", "verified-transaction-history" } }
                };
                values[key] = value;
            }

            // ObservationCount starts at the record's default and gains one for every merged
            // event.
            value.ObservationCount++;
            // First and last observed times widen to cover every event, and ValidFromUtc follows
            // the earliest.
            value.FirstObservedUtc = item.EventTimeUtc < value.FirstObservedUtc ? item.EventTimeUtc : value.FirstObservedUtc;
            value.LastObservedUtc = item.EventTimeUtc > value.LastObservedUtc ? item.EventTimeUtc : value.LastObservedUtc;
            value.ValidFromUtc = value.FirstObservedUtc;
            // A null quantity or amount counts as 0; events with 5 and null sum to 5.
            value.QuantityTotal = (value.QuantityTotal ?? 0m) + (item.Quantity ?? 0m);
            value.AmountTotal = (value.AmountTotal ?? 0m) + (item.Amount ?? 0m);
            // Confidence keeps the lowest seen, so one weak observation lowers the whole
            // relationship.
            value.Confidence = Math.Min(value.Confidence, item.Confidence);
            // Evidence keeps at most 20 distinct event IDs, taken in event order.
            if (value.EvidenceIds.Count < 20 && !value.EvidenceIds.Contains(item.EventId)) value.EvidenceIds.Add(item.EventId);
        }

        /// <summary>
        /// A blank type or code short-circuits to null, so events without a party or account simply
        /// add no edge.
        /// </summary>
        private static OntologyEntityRecord Find(IDictionary<string, OntologyEntityRecord> values, string type, string code)
        {
            if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(code)) return null;
            OntologyEntityRecord value;
            return values.TryGetValue(OntologyStore.EntityKey(type, code), out value) ? value : null;
        }

        /// <summary>
        /// The ID hashes company, metric code, scope and period end, so a rerun for the same prior
        /// window upserts the same baseline rather than adding one.
        /// </summary>
        private IList<OntologyBaselineRecord> BuildBaselines(IList<OntologyMetricValue> prior)
        {
            return prior.Select(metric => new OntologyBaselineRecord
            {
                BaselineId = "baseline-" + OntologyForecastEngine.StableId(store.CompanyId, metric.MetricCode, metric.EntityScope, Utc(metric.PeriodEndUtc)),
                CompanyId = store.CompanyId,
                MetricCode = metric.MetricCode,
                EntityScope = metric.EntityScope,
                PeriodStartUtc = metric.PeriodStartUtc,
                PeriodEndUtc = metric.PeriodEndUtc,
                Value = metric.Value,
                CalculationVersion = metric.CalculationVersion,
                Confidence = metric.Confidence,
                Attributes = new Dictionary<string, object> { { "baselineKind", "trailing_12_month" }, { "sampleSize", metric.SampleSize }, { "coverage", metric.Coverage } }
            }).ToList();
        }

        /// <summary>
        /// Without a value a snapshot is marked "unavailable" with zero exposure; otherwise
        /// exposure is the absolute value, so -250 gives 250, which clears the finding engine's
        /// minimum of 100.
        /// </summary>
        private static IList<OntologyMetricSnapshot> BuildSnapshots(IList<OntologyMetricValue> values)
        {
            return values.Select(metric => new OntologyMetricSnapshot
            {
                MetricCode = metric.MetricCode,
                EntityScope = metric.EntityScope,
                PeriodStartUtc = metric.PeriodStartUtc,
                PeriodEndUtc = metric.PeriodEndUtc,
                Value = metric.Value,
                Status = metric.Value.HasValue ? metric.Status : "unavailable",
                Coverage = metric.Coverage,
                Confidence = metric.Confidence,
                SampleSize = metric.SampleSize,
                BusinessExposure = metric.Value.HasValue ? Math.Abs(metric.Value.Value) : 0m,
                CalculationVersion = metric.CalculationVersion,
                EvidenceIds = EvidenceIds(metric)
            }).ToList();
        }

        /// <summary>
        /// Reads the "evidenceIds" attribute only when it holds a sequence of strings, and drops
        /// blank entries; anything else yields an empty list.
        /// </summary>
        private static IList<string> EvidenceIds(OntologyMetricValue metric)
        {
            var values = new List<string>();
            object value;
            if (metric.Attributes != null && metric.Attributes.TryGetValue("evidenceIds", out value))
            {
                var enumerable = value as IEnumerable<string>;
                if (enumerable != null) values.AddRange(enumerable.Where(item => !string.IsNullOrWhiteSpace(item)));
            }
            return values;
        }

        /// <summary>
        /// Comparison ignores case and surrounding spaces, and null counts as not cancelled.
        /// </summary>
        private static bool Cancelled(string status)
        {
            string value = (status ?? "").Trim().ToLowerInvariant();
            return value == "cancelled" || value == "canceled" || value == "void" || value == "voided";
        }

        /// <summary>
        /// Treats "false" and "0" as inactive along with the named statuses; null or any other text
        /// is active.
        /// </summary>
        private static bool Inactive(string status)
        {
            string value = (status ?? "").Trim().ToLowerInvariant();
            return value == "inactive" || value == "disabled" || value == "closed" || value == "false" || value == "0";
        }

        /// <summary>
        /// A null or unparseable date becomes DateTime.MinValue, which falls before any window and
        /// is never counted.
        /// </summary>
        private static DateTime Date(string value)
        {
            DateTime result;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result) ? result.ToUniversalTime() : DateTime.MinValue;
        }

        /// <summary>
        /// Round-trip ("o") format in invariant culture, so stored dates parse back exactly.
        /// </summary>
        private static string Utc(DateTime value) { return value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Only Kind is checked; the value itself is not changed.
        /// </summary>
        private static void RequireUtc(DateTime value, string name) { if (value.Kind != DateTimeKind.Utc) throw new ArgumentException(name + " must be UTC.", name); }
    }
}
