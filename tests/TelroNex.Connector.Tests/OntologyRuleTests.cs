/*
 * Each fact builds its own OntologyStore on an SQLite file, or hand-built engine inputs, and
 * checks the records, counts and result envelopes that come back. Inputs are anchored on the
 * Company and AsOf constants, and the fake source pages carry fixed amounts, so the expected
 * numbers can be traced by hand. xUnit creates a new instance for each fact. The constructor
 * redirects the ontology root, and Dispose disposes every store registered in the stores list
 * before it restores the previous root and deletes the folder. Stores are therefore always opened
 * through OpenStore, or added to the list by hand.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using TelroNex;
using TelroNex.ConnectorSetup;
using Xunit;

/// <summary>
/// The store and metric rules the ontology intelligence rests on: the SQLite store and its schema
/// ledger, the refresh planner and engine driven by a source reader, the materializer, the metric
/// calculators, the finding, recommendation and action engines, and the command reads over them.
/// Every test works in its own ontology root (TELRONEX_ONTOLOGY_TEST_ROOT).
/// </summary>
public sealed class OntologyRuleTests : IDisposable
{
    /// <summary>
    /// Stores and records use this lower-case id. The planner accepts " ACME " as the same company,
    /// but the store refuses a finding whose CompanyId is "ACME".
    /// </summary>
    private const string Company = "acme";
    /// <summary>
    /// The kind must stay Utc, because the finding engine refuses a Local-kind as-of time. Expiry,
    /// target-date and window expectations are derived from this value.
    /// </summary>
    private static readonly DateTime AsOf = new DateTime(2026, 3, 31, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// The GUID's "N" format gives 32 hex digits with no separators, so each instance gets a folder
    /// name unused by other runs.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "telronex-ontology-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// This field is read during field initialisation, before the constructor overwrites the
    /// variable, so Dispose can put back the outer value. Setting null removes the variable.
    /// </summary>
    private readonly string previousRoot = Environment.GetEnvironmentVariable(OntologyPaths.TestRootEnvironmentVariable);
    /// <summary>
    /// Holds every store opened by a fact, including ones never initialised, so Dispose can close
    /// each one before the folder is deleted.
    /// </summary>
    private readonly List<OntologyStore> stores = new List<OntologyStore>();

    public OntologyRuleTests()
    {
        // The folder must exist before any store resolves a database path below it.
        Directory.CreateDirectory(root);
        // From here on, OntologyPaths resolves company folders inside this instance's folder, as
        // the path assertion in the first fact shows.
        Environment.SetEnvironmentVariable(OntologyPaths.TestRootEnvironmentVariable, root);
    }

    public void Dispose()
    {
        // Stores are closed first, so their database files are released before the recursive
        // delete runs.
        foreach (OntologyStore store in stores) store.Dispose();
        // The variable is restored even when the delete below fails.
        Environment.SetEnvironmentVariable(OntologyPaths.TestRootEnvironmentVariable, previousRoot);
        // An IOException during cleanup is swallowed so it cannot fail a fact. Other exception
        // types still propagate.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Covers three things: path naming, schema status after Initialize, and the checks that make a
    /// reopen refuse a database.
    /// </summary>
    [Fact]
    public void StoreMigratesToTheCurrentSchemaAndRefusesTamperedFilesForeignRecordsAndUseBeforeInitialize()
    {
        // Ids map to escaped folder names below the test root.
        Assert.Equal("company-ACME_0020Ltd", OntologyPaths.NormalizeCompanyId("ACME Ltd"));
        // The underscore itself is escaped as well as the space, so a literal underscore in an id
        // never appears unescaped in the folder name.
        Assert.Equal("company-a_005Fb", OntologyPaths.NormalizeCompanyId("a_b"));
        // The layout is root, then the escaped company folder, then ontology.db.
        Assert.Equal(Path.Combine(root, "company-acme", "ontology.db"), OntologyPaths.ResolveDatabasePath(Company));
        // This store is constructed but never initialised. It still goes into the stores list so
        // Dispose closes it.
        var early = new OntologyStore(Company, OntologyPaths.ResolveDatabasePath(Company));
        stores.Add(early);
        // Status before Initialize throws, so Initialize is a precondition of store use.
        Assert.Throws<InvalidOperationException>(() => early.Status());

        // OpenStore runs Initialize, which creates the schema on the empty file.
        OntologyStore store = OpenStore();
        IDictionary<string, object> status = store.Status();
        // After migration the store reports the current schema version, WAL journaling, foreign
        // keys switched on (1) and a 5000 millisecond busy timeout.
        Assert.Equal(new object[] { OntologySchema.CurrentVersion, "wal", 1, 5000 }, new[] { status["schemaVersion"], status["journalMode"], status["foreignKeys"], status["busyTimeoutMilliseconds"] });
        // RefreshStatus answers "never-run" while no refresh has been recorded.
        Assert.Equal("never-run", store.RefreshStatus()["status"]);
        // A second store opened on the already-migrated file accepts it and reports version 4, the
        // same version CurrentVersion produced above.
        Assert.Equal(4, OpenStore().Status()["schemaVersion"]);
        // The record's CompanyId differs from the store's company only in case, and the store
        // still refuses it, so the company check is not case-folded here.
        Assert.Throws<InvalidOperationException>(() => store.UpsertFinding(new OntologyFindingRecord { FindingId = "f", CompanyId = "ACME", FindingType = "t", EntityScope = "company", Severity = "low", Status = "new" }));
        // Query names come from a fixed set, and an unknown name is an argument error.
        Assert.Throws<ArgumentException>(() => store.Query("no-such-query", null));
        // The store's query limit tops out at 1000, so 1001 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => store.Query("entities", new Dictionary<string, object> { { "limit", 1001 } }));

        // A changed ledger checksum, a newer version, or a version the ledger does not back is
        // refused before anything is written.
        Sql(store.DatabasePath, "UPDATE ontology_migration SET checksum='edited' WHERE version=2;");
        // Editing the version 2 checksum row makes every later open fail with this exact message.
        Assert.Equal("Ontology migration ledger checksum mismatch for version 2.", Assert.Throws<InvalidDataException>(() => OpenStore()).Message);
        // The checksum is put back to the expected value first, so that only the version check can
        // fail next. user_version 5 is above the version shown as current.
        Sql(store.DatabasePath, "UPDATE ontology_migration SET checksum='" + OntologySchema.Version2Checksum + "' WHERE version=2; PRAGMA user_version=5;");
        // A user_version above the supported version is refused.
        Assert.Contains("unsupported schema version 5", Assert.Throws<InvalidDataException>(() => OpenStore()).Message);
        // A user_version of 3 is now below the ledger's highest version.
        Sql(store.DatabasePath, "PRAGMA user_version=3;");
        // A user_version lower than the ledger is refused as well, so the two must agree exactly.
        Assert.Contains("user_version 3 does not match migration ledger version 4", Assert.Throws<InvalidDataException>(() => OpenStore()).Message);
    }

    /// <summary>
    /// Checks replace-on-key upserts, decision integrity, metric validation and conflict handling
    /// for snapshots.
    /// </summary>
    [Fact]
    public void StoreUpsertsAreIdempotentDecisionsNeedTheirRecommendationAndConflictingSnapshotsNeedReview()
    {
        OntologyStore store = OpenStore();
        // The first write stores evidence b and a.
        store.UpsertRecommendation(Recommendation("rec-1", "open", new List<string> { "b", "a" }));
        // The same id is written again with a new status and an evidence list that has a repeated
        // "c" and a blank entry.
        store.UpsertRecommendation(Recommendation("rec-1", "accepted", new List<string> { "c", "a", "c", " " }));
        // Still one row, so the upsert is keyed on RecommendationId.
        OntologyRecommendationRecord stored = Assert.Single(store.ReadRecommendations());
        Assert.Equal("accepted", stored.Status);
        // The evidence is replaced rather than merged: "b" is gone, blanks and repeats are
        // dropped, and the ids come back sorted.
        Assert.Equal(new[] { "a", "c" }, stored.EvidenceIds);
        // ExpiresUtc is taken from the record, which the helper sets to AsOf plus 90 days.
        Assert.Equal(AsOf.AddDays(90), stored.ExpiresUtc);
        var decision = new OntologyRecommendationDecisionRecord { DecisionId = "d-1", CompanyId = Company, RecommendationId = "rec-1", Decision = "accepted", DecidedBy = "ana", DecidedUtc = AsOf };
        // The decision refers to the stored rec-1, so the append succeeds.
        store.AppendRecommendationDecision(decision);
        // Appending the same DecisionId again fails inside SQLite itself, not in a store-level
        // check.
        Assert.Throws<SQLiteException>(() => store.AppendRecommendationDecision(decision));
        // The record is reused with a fresh id but pointed at a recommendation that does not
        // exist.
        decision.DecisionId = "d-2"; decision.RecommendationId = "missing";
        // The missing parent also raises an SQLiteException, which fits the foreign keys reported
        // as on in the first fact.
        Assert.Throws<SQLiteException>(() => store.AppendRecommendationDecision(decision));
        // Neither failed append left a row behind.
        Assert.Equal("d-1", Assert.Single(store.ReadRecommendationDecisions()).DecisionId);

        // Metric values are keyed without the version, so a rewrite replaces the value; an
        // unregistered metric, an unknown evidence status or a foreign result status writes nothing.
        OntologyCommercialMetrics.RegisterDefinitions();
        // The helper builds an exact, verified value for the last 30 days at the sales calculation
        // version. It only passes the registry check because RegisterDefinitions ran first.
        OntologyMetricValue metric = Metric("sales.net_revenue", 100m);
        store.SaveMetric(metric);
        metric.Value = 250m;
        // The same key is saved again with 250.
        store.SaveMetric(metric);
        IDictionary<string, object> row = Assert.Single(store.Query("metrics", new Dictionary<string, object> { { "metricCode", "sales.net_revenue" } }));
        // Convert with the invariant culture accepts whichever numeric form the query returns for
        // the value column.
        Assert.Equal(250m, Convert.ToDecimal(row["value"], CultureInfo.InvariantCulture));
        // A code missing from the registered definitions is refused.
        Assert.Throws<InvalidOperationException>(() => store.SaveMetric(Metric("sales.unknown_metric", 1m)));
        OntologyMetricValue bad = Metric("sales.quantity", 1m);
        // The check on evidence status is case-sensitive: "Verified" with a capital letter is an
        // argument error.
        bad.EvidenceStatus = "Verified";
        Assert.Throws<ArgumentException>(() => store.SaveMetric(bad));
        bad.EvidenceStatus = "verified"; bad.Status = "partial";
        // A "partial" result status together with "verified" evidence is refused with
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => store.SaveMetric(bad));
        // Only the net_revenue row exists, so none of the refused saves wrote anything.
        Assert.Equal(1L, store.Status()["metricValueCount"]);

        // A resent identical result stays one snapshot; a differing one makes the row a review
        // case with the largest count and the smallest coverage or confidence.
        store.SaveDataQualityResult(Quality(3, 1.0));
        // The resend is identical to the first save, so the row stays "passed".
        store.SaveDataQualityResult(Quality(3, 1.0));
        Assert.Equal("passed", Assert.Single(store.Query("data-quality-results", null))["status"]);
        // Affected count and coverage both differ from the stored snapshot for the same result id.
        store.SaveDataQualityResult(Quality(7, 0.8));
        IDictionary<string, object> quality = Assert.Single(store.Query("data-quality-results", null));
        Assert.Equal("requires_review", quality["status"]);
        // The larger affected count, 7, wins over 3.
        Assert.Equal(7L, Convert.ToInt64(quality["affected_count"], CultureInfo.InvariantCulture));
        // The smaller coverage, 0.8, wins over 1.0.
        Assert.Equal(0.8, Convert.ToDouble(quality["coverage"], CultureInfo.InvariantCulture));
        store.SaveDocumentLink(Link(0.9));
        // A second save of link-1 with lower confidence conflicts with the first.
        store.SaveDocumentLink(Link(0.6));
        IDictionary<string, object> link = Assert.Single(store.Query("document-links", null));
        Assert.Equal("requires_review", link["verification_status"]);
        // The conflicting link keeps the lower confidence, 0.6, and is marked for review.
        Assert.Equal(0.6, Convert.ToDouble(link["confidence"], CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The planner needs only an OntologyStore instance: the one here is never initialised and its
    /// file is never created by these calls.
    /// </summary>
    [Fact]
    public void PlannerNormalizesRequestsRefusesOutOfScopeTargetsAndCursorsSurviveEncoding()
    {
        var store = new OntologyStore(Company, Path.Combine(root, "unused.db"));
        stores.Add(store);
        // The padded, upper-case company id is normalised to the store's company. A missing
        // RefreshType defaults to daily.
        OntologyRefreshContext context = OntologyRefreshPlanner.Validate(store, new OntologyRefreshRequest { CompanyId = " ACME ", AsOfUtc = AsOf });
        Assert.Equal("daily", context.RefreshType);
        Assert.Equal(OntologyRefreshPlanner.DefaultSources(), context.SourceTypes);
        // Document linkage is never part of the default source list.
        Assert.DoesNotContain("document-linkage", context.SourceTypes);
        // The defaults are 500 rows per page, 3 overlap days and a queued status.
        Assert.Equal(new object[] { 500, 3, "queued" }, new object[] { context.PageSize, context.OverlapDays, context.Status });
        // Source names are trimmed and lower-cased, repeats are dropped, and the order of first
        // appearance is kept.
        Assert.Equal(new[] { "items", "debtors" }, OntologyRefreshPlanner.Validate(store, Request("initial", " Items ", "items", "DEBTORS")).SourceTypes);

        // A company other than the store's own is refused before anything else is checked.
        Assert.Throws<InvalidOperationException>(() => OntologyRefreshPlanner.Validate(store, new OntologyRefreshRequest { CompanyId = "other" }));
        // A targeted refresh with no source types is an argument error.
        Assert.Throws<ArgumentException>(() => OntologyRefreshPlanner.Validate(store, Request("targeted")));
        // Naming document-linkage in a daily refresh is refused with this message.
        Assert.Contains("document-linkage is available only", Assert.Throws<ArgumentException>(() => OntologyRefreshPlanner.Validate(store, Request("daily", "document-linkage"))).Message);
        // A targeted transactional source needs both DateFrom and DateTo.
        Assert.Contains("require DateFrom and DateTo", Assert.Throws<ArgumentException>(() => OntologyRefreshPlanner.Validate(store, Request("targeted", "sales-invoice-lines"))).Message);
        // Unknown source names are refused by name.
        Assert.Contains("Unknown ontology source type: stock.", Assert.Throws<ArgumentException>(() => OntologyRefreshPlanner.Validate(store, Request("daily", "stock"))).Message);
        OntologyRefreshRequest bad = Request("daily");
        bad.DateFrom = AsOf; bad.DateTo = AsOf.AddDays(-1);
        // A DateTo earlier than DateFrom is refused.
        Assert.Throws<ArgumentException>(() => OntologyRefreshPlanner.Validate(store, bad));
        bad.DateTo = AsOf; bad.PageSize = 1001;
        // The page size has the same 1000-row ceiling as store queries.
        Assert.Throws<ArgumentOutOfRangeException>(() => OntologyRefreshPlanner.Validate(store, bad));
        OntologyRefreshRequest document = Request("targeted", "document-linkage");
        document.DocumentType = "sales-invoice"; document.DocumentNo = "INV-1";
        // A targeted linkage request is accepted when it names one document by DocumentType and
        // DocumentNo.
        Assert.Equal(new[] { "document-linkage" }, OntologyRefreshPlanner.Validate(store, document).SourceTypes);
        document.ItemCode = "ITEM-1";
        // Adding an ItemCode to the document target makes the request invalid.
        Assert.Throws<ArgumentException>(() => OntologyRefreshPlanner.Validate(store, document));

        // AfterKey contains the characters "|", "=" and "%", which the encoded form itself uses.
        var cursor = new OntologyRefreshCursor { RefreshType = "daily", PeriodStart = new DateTime(2026, 3, 29), PeriodEnd = new DateTime(2026, 3, 31), AfterKey = "a|b=c%", WatermarkDate = "2026-03-28", GenerationId = "generation-1", Partial = true };
        OntologyRefreshCursor decoded = OntologyRefreshCursor.Decode(cursor.Encode());
        // The key survives the round trip unchanged, so Encode escapes those characters and Decode
        // restores them.
        Assert.Equal("a|b=c%", decoded.AfterKey);
        // The flags decode independently: a partial cursor is neither promoted nor complete.
        Assert.True(decoded.Partial && !decoded.Promoted && !decoded.Complete);
        // The period here starts at 13:00 on the cursor's start day and still matches, so the
        // match ignores the time of day.
        Assert.True(decoded.Matches(new OntologyRefreshPeriod(new DateTime(2026, 3, 29, 13, 0, 0), new DateTime(2026, 3, 31))));
        // A v1 string with complete=1 decodes as promoted, and having no generation field it
        // yields a null GenerationId.
        OntologyRefreshCursor legacy = OntologyRefreshCursor.Decode("v1|refreshType=daily|periodStart=|periodEnd=|afterKey=|complete=1|historyExhausted=0|watermarkDate=2026-03-01");
        Assert.True(legacy.Promoted);
        Assert.Null(legacy.GenerationId);
        // Any version prefix the decoder does not know is refused.
        Assert.Throws<InvalidOperationException>(() => OntologyRefreshCursor.Decode("v3|x=1"));
    }

    /// <summary>
    /// Drives the refresh engine with the fake reader, checking paging, promotion, watermark
    /// resumption and lease rules.
    /// </summary>
    [Fact]
    public void RefreshPagesSourcesPromotesOnCompletionResumesFromTheWatermarkAndRefusesABusyLease()
    {
        OntologyStore store = OpenStore();
        var commands = new List<IDictionary<string, object>>();
        // A null secondPage lets the reader serve its default second sales page.
        var engine = new OntologyRefreshEngine(store, SourceReader(commands, null));
        IDictionary<string, object> result = engine.Refresh(Request("daily", "debtors", "sales-invoice-lines"));
        // Three pages: one for debtors and two for sales. Eleven rows: two debtors and nine sales
        // lines.
        Assert.Equal(new object[] { "completed", true, 3, 11 }, new[] { result["status"], result["ok"], result["pagesCommitted"], result["rowsCommitted"] });
        // Only the two debtors are entities after a refresh. Item entities are added later by the
        // materializer.
        Assert.Equal(2L, store.Status()["entityCount"]);
        // All nine sales lines become events, including the cancelled one.
        Assert.Equal(9L, store.Status()["eventCount"]);
        Assert.Equal("completed", engine.Status()["status"]);

        // Master data is read without dates; a daily transactional read starts OverlapDays - 1
        // days before today, and the second page carries the first page's nextKey.
        Assert.Equal(new[] { "debtors", "sales-invoice-lines", "sales-invoice-lines" }, commands.Select(c => (string)c["sourceType"]));
        // The debtors command carries no date range.
        Assert.False(commands[0].ContainsKey("dateFrom"));
        // Command values are strings: the page size is text, and the dates are two days before
        // AsOf through AsOf (3 overlap days minus one).
        Assert.Equal(new object[] { "500", "2026-03-29", "2026-03-31" }, new[] { commands[1]["pageSize"], commands[1]["dateFrom"], commands[1]["dateTo"] });
        // The first page of a source is requested without a key.
        Assert.False(commands[1].ContainsKey("afterKey"));
        Assert.Equal("p2", commands[2]["afterKey"]);
        // The watermark key follows the form "refresh-v1:<type>:<source>:account-book". Its value
        // is an encoded cursor.
        OntologyRefreshCursor cursor = OntologyRefreshCursor.Decode(store.ReadSourceWatermark("refresh-v1:daily:sales-invoice-lines:account-book").WatermarkValue);
        Assert.True(cursor.Complete && cursor.Promoted && !cursor.Partial);
        // The watermark date is the day of the run's AsOf.
        Assert.Equal("2026-03-31", cursor.WatermarkDate);

        // A later run re-reads from the watermark minus the overlap through its own as-of day,
        // and the same source keys update the same rows.
        commands.Clear();
        OntologyRefreshRequest later = Request("daily", "debtors", "sales-invoice-lines");
        // The second run is four days after the first.
        later.AsOfUtc = AsOf.AddDays(4);
        Assert.Equal("completed", engine.Refresh(later)["status"]);
        // Worked trace: the watermark is the AsOf day, minus 2 overlap days, which gives the same
        // start as the first run. The end moves to the later as-of day.
        Assert.Equal(new object[] { "2026-03-29", "2026-04-04" }, new[] { commands[1]["dateFrom"], commands[1]["dateTo"] });
        // The reader returns the same source keys, so both counts stay at 2 and 9.
        Assert.Equal(new object[] { 2L, 9L }, new[] { store.Status()["entityCount"], store.Status()["eventCount"] });

        // Another holder's current lease refuses the run before any source is read.
        DateTime now = DateTime.UtcNow;
        // The lease is taken on the real clock so it is still current when the engine checks it
        // during the run.
        Assert.True(store.TryAcquireRefreshLease("other-process", now, now.AddMinutes(10)));
        commands.Clear();
        // The run fails with OntologyRefreshBusyException while the other holder's lease is
        // current.
        Assert.Throws<OntologyRefreshBusyException>(() => engine.Refresh(Request("daily", "debtors")));
        // No command was recorded, so the lease check comes before the first source read.
        Assert.Empty(commands);
        // Releasing under the other holder's name frees the lease for the rest of the fact.
        store.ReleaseRefreshLease("other-process");

        // A lease expiring at T is free at T; its holder can neither re-take nor renew it then,
        // and release removes only the caller's own row.
        var t = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Holder a takes a lease that runs from t to t plus 10 minutes.
        Assert.True(store.TryAcquireRefreshLease("a", t, t.AddMinutes(10)));
        // Acquire does not extend a holder's own current lease, even for the same holder.
        Assert.False(store.TryAcquireRefreshLease("a", t.AddMinutes(1), t.AddMinutes(20)));
        // One second before expiry, another holder is still refused.
        Assert.False(store.TryAcquireRefreshLease("b", t.AddMinutes(10).AddSeconds(-1), t.AddMinutes(20)));
        // Renewal succeeds while the lease is current, here to the same expiry.
        Assert.True(store.RenewRefreshLease("a", t.AddMinutes(5), t.AddMinutes(10)));
        // Renewing at the expiry instant fails because the lease is already free then.
        Assert.False(store.RenewRefreshLease("a", t.AddMinutes(10), t.AddMinutes(30)));
        // At exactly t plus 10 minutes another holder can take the lease.
        Assert.True(store.TryAcquireRefreshLease("b", t.AddMinutes(10), t.AddMinutes(20)));
        // Holder a's release leaves b's newer lease in place.
        store.ReleaseRefreshLease("a");
        // b holds the lease until t plus 20 minutes, which proves a's release removed nothing of
        // b's.
        Assert.False(store.TryAcquireRefreshLease("c", t.AddMinutes(11), t.AddMinutes(30)));
    }

    /// <summary>
    /// Checks that the engine reports failures and commits or promotes pages only as far as they
    /// succeeded.
    /// </summary>
    [Fact]
    public void AFailingSourceLeavesTheRunFailedAndUnpromotedAndTheNextRunResumesFromTheLastCommittedPage()
    {
        OntologyStore store = OpenStore();
        var commands = new List<IDictionary<string, object>>();
        // The reader fails only on the second sales page. The first page of five rows is still
        // served.
        IDictionary<string, object> failed = new OntologyRefreshEngine(store, SourceReader(commands, command => { throw new InvalidOperationException("source offline"); }))
            .Refresh(Request("daily", "sales-invoice-lines"));
        // The envelope names the full exception type. It counts one committed page of five rows.
        Assert.Equal(new object[] { "failed", false, "source offline", "System.InvalidOperationException", 1, 5 },
            new[] { failed["status"], failed["ok"], failed["message"], failed["errorType"], failed["pagesCommitted"], failed["rowsCommitted"] });
        // The committed page is not visible as events, because its generation was not promoted.
        Assert.Equal(0L, store.Status()["eventCount"]);
        IDictionary<string, object> status = store.RefreshStatus();
        Assert.Equal(new object[] { "failed", "source offline" }, new[] { status["status"], status["errorMessage"] });
        // completedUtc is filled in even for a failed run.
        Assert.NotEqual("", status["completedUtc"]);

        // This second-page answer reports failure through ok=false instead of throwing.
        IDictionary<string, object> refused = new OntologyRefreshEngine(store, SourceReader(commands, command => new Dictionary<string, object> { { "ok", false }, { "message", "denied" } }))
            .Refresh(Request("daily", "sales-invoice-lines"));
        // The reader's own message is wrapped with the source name.
        Assert.Equal("Source reader reported an unsuccessful read for sales-invoice-lines: denied", refused["message"]);
        // This reader answers every command with hasMore set and a whitespace nextKey, and does
        // not record the commands.
        IDictionary<string, object> looping = new OntologyRefreshEngine(store, command => Page(true, " ", Sale("x", "2026-03-02", "C1", "ITEM-1", 1m))).Refresh(Request("daily", "items"));
        // A blank nextKey counts as missing, so the engine fails the run instead of requesting the
        // same page again.
        Assert.Equal(new object[] { "failed", "Source page for items hasMore without nextKey." }, new[] { looping["status"], looping["message"] });

        // Each lease was released; the next run asks for the page after the committed one and
        // promotes both pages together in the adopted generation.
        commands.Clear();
        // The default second page is served again, so this run can finish.
        IDictionary<string, object> resumed = new OntologyRefreshEngine(store, SourceReader(commands, null)).Refresh(Request("daily", "sales-invoice-lines"));
        Assert.Equal("completed", resumed["status"]);
        // Exactly one command was sent, so the first page was not read again.
        Assert.Equal("p2", Assert.Single(commands)["afterKey"]);
        // Both pages now count as events: five committed earlier and four read now.
        Assert.Equal(9L, store.Status()["eventCount"]);
    }

    /// <summary>
    /// Materializes one refreshed window and checks the derived records, then the reads that the
    /// command handler and service host serve from them.
    /// </summary>
    [Fact]
    public void MaterializerTurnsRefreshedEventsIntoLinksMetricsBaselinesFindingsAndAdviceThatTheReadsServe()
    {
        OntologyStore store = OpenStore();
        // The refresh loads the two debtors and the nine sales lines.
        IDictionary<string, object> refresh = new OntologyRefreshEngine(store, SourceReader(new List<IDictionary<string, object>>(), null)).Refresh(Request("daily", "debtors", "sales-invoice-lines"));
        var start = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        // The window ends one tick before start plus 30 days, so that last day is included in
        // full.
        DateTime end = start.AddDays(30).AddTicks(-1);
        var materializer = new OntologyIntelligenceMaterializer(store);
        // The as-of time equals the window end. The refresh run id ties the derived records to
        // that run.
        IDictionary<string, object> summary = materializer.Materialize(start, end, end, (string)refresh["refreshRunId"]);
        // One metric, baseline and finding is expected for each commercial or finance definition.
        int definitions = OntologyCommercialMetrics.Definitions().Count + OntologyFinanceMetrics.Definitions().Count;
        // Nine events, two derived item entities and three relationships come from the lines.
        Assert.Equal(new object[] { 9, 2, 3, definitions, definitions, definitions },
            new[] { summary["eventCount"], summary["derivedEntityCount"], summary["relationshipCount"], summary["metricCount"], summary["baselineCount"], summary["findingCount"] });

        // The cancelled line forms no item and no edge; repeated lines fold into one edge.
        Assert.Equal(new[] { "ITEM-1", "ITEM-2" }, store.Query("entities", new Dictionary<string, object> { { "entityType", "items" } }).Select(r => (string)r["canonical_code"]));
        // purchased-item edges join a customer to an item.
        IList<IDictionary<string, object>> edges = store.Query("relationships", new Dictionary<string, object> { { "predicate", "purchased-item" } });
        // Worked trace: C1 with ITEM-1 (lines L1 to L4), C2 with ITEM-1 (L5 and L6), and C1 with
        // ITEM-2 (L7 and L8). L9 is cancelled, so ITEM-3 gets no edge.
        Assert.Equal(3, edges.Count);
        // The C1 to ITEM-1 edge folds four lines of 100 into one edge: count 4, total 400.
        Assert.Contains(edges, e => Convert.ToInt64(e["observation_count"], CultureInfo.InvariantCulture) == 4 && Convert.ToDecimal(e["amount_total"], CultureInfo.InvariantCulture) == 400m);

        // Prior window: 2 sales of 100 (the cancelled 1000 left out); current window: 6 of 100.
        IList<IDictionary<string, object>> revenue = store.Query("metrics", new Dictionary<string, object> { { "metricCode", "sales.net_revenue" } });
        Assert.Equal(new[] { 200m, 600m }, revenue.Select(r => Convert.ToDecimal(r["value"], CultureInfo.InvariantCulture)));
        // The current-window value is verified evidence.
        Assert.Equal("verified", revenue[1]["evidence_status"]);
        // StableId builds the same id from type, company, metric and scope on every run, so the id
        // is known before the finding is read.
        string findingId = OntologyForecastEngine.StableId("finding", Company, "sales.net_revenue", "company");
        IDictionary<string, object> finding = Assert.Single(store.Query("findings", new Dictionary<string, object> { { "findingId", findingId } }));
        // A first-time change is new, and here its severity is low.
        Assert.Equal(new object[] { "new", "low" }, new[] { finding["status"], finding["severity"] });
        // Worked number: (600 - 200) / 200 = 2.
        Assert.Equal(2m, SimpleJsonParser.ParseObjectValues((string)finding["attributes_json"])["relativeChange"]);

        // Every new finding gets advice, and no advice rests on a resolved or thin finding.
        Dictionary<string, string> statusById = store.Query("findings", new Dictionary<string, object> { { "limit", 1000 } }).ToDictionary(f => (string)f["finding_id"], f => (string)f["status"]);
        IList<OntologyRecommendationRecord> advice = store.ReadRecommendations();
        // The summary's recommendation count matches what is stored.
        Assert.Equal(advice.Count, summary["recommendationCount"]);
        Assert.All(advice, r => Assert.DoesNotContain(statusById[(string)r.Attributes["findingId"]], new[] { "resolved", "insufficient_history" }));
        Assert.All(statusById.Where(f => f.Value == "new"), f => Assert.Contains(advice, r => (string)r.Attributes["findingId"] == f.Key));
        // The recommendation id is built from the finding type and the scope joined by "|".
        Assert.Equal("high", advice.Single(r => r.RecommendationId == OntologyForecastEngine.StableId("recommendation", Company, "metric_change:sales.net_revenue|company")).Priority);

        // Re-running the same run and period replaces the same records, and reads back an entity
        // stored without a source record.
        store.UpsertEntity(new OntologyEntityRecord { EntityId = "entity-hq", CompanyId = Company, EntityType = "locations", CanonicalCode = "HQ", VerificationStatus = "verified", Confidence = 1, FirstSeenUtc = AsOf, LastSeenUtc = AsOf });
        // Counts are captured after an entity with no source record has been added.
        IDictionary<string, object> counts = store.Status();
        // Same window, same as-of time, same run id.
        materializer.Materialize(start, end, end, (string)refresh["refreshRunId"]);
        Assert.Equal(counts["metricValueCount"], store.Status()["metricValueCount"]);
        // The rerun replaced rows instead of adding new ones.
        Assert.Equal(advice.Count, store.ReadRecommendations().Count);

        // The clock is fixed at AsOf, so any time-based result is repeatable.
        var handler = new OntologyCommandHandler(Company, store, null, () => AsOf);
        // Execute fills in type and companyId. The status filter and the limit come from the
        // pairs.
        IDictionary<string, object> listed = Execute(handler, "list-business-findings", "status", "new", "limit", 500);
        Assert.All(Rows(listed), r => Assert.Equal("new", r["status"]));
        Assert.Contains(Rows(listed), r => (string)r["finding_id"] == findingId);
        // Reads are answered from the store: freshness is "completed" and no source was read.
        Assert.Equal(new object[] { "completed", false }, new[] { listed["freshness"], listed["sourceReadPerformed"] });
        IDictionary<string, object> overview = Execute(handler, "read-business-overview", "metricCode", "sales.net_revenue");
        // Two metric rows, one for each window.
        Assert.Equal(2, Rows(overview).Count);
        // The overview includes every finding, not only the new ones.
        Assert.Equal(statusById.Count, ((IList<IDictionary<string, object>>)overview["findings"]).Count);
        Assert.Equal(advice.Count, ((IList<IDictionary<string, object>>)overview["recommendations"]).Count);
        IDictionary<string, object> sales = Execute(handler, "read-sales-intelligence", "limit", 500);
        // Each sales metric appears once per window, hence twice the number of sales definitions.
        Assert.Equal(2 * OntologyCommercialMetrics.Definitions().Count(d => d.MetricCode.StartsWith("sales.", StringComparison.Ordinal)), Rows(sales).Count);
        Assert.All(Rows(sales), r => Assert.StartsWith("sales.", (string)r["metric_code"]));
        Assert.Equal(true, Execute(handler, "get-business-finding", "findingId", findingId)["ok"]);
        IDictionary<string, object> unhandled;
        // An unknown command type is not handled: TryExecute returns false and leaves the result
        // null.
        Assert.False(handler.TryExecute(new Dictionary<string, object> { { "type", "read-debtors" } }, out unhandled) || unhandled != null);
        // A later pair overrides the helper's companyId, and a different company is refused.
        Assert.Throws<InvalidOperationException>(() => Execute(handler, "list-business-findings", "companyId", "other"));
        // The handler caps limit at 500, below the store's own ceiling of 1000.
        Assert.Throws<ArgumentException>(() => Execute(handler, "list-business-findings", "limit", 501));

        // The service materializes a range without metrics before it answers an intelligence
        // read; a date-only toUtc covers that whole day.
        var february = new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc);
        // The window is the whole month starting on the february date. Nothing has been
        // materialized for it yet.
        Assert.False(store.HasMaterializedMetrics(february, february.AddMonths(1).AddTicks(-1)));
        IDictionary<string, object> onDemand;
        // The host is built with no arguments and reads the same company database under the test
        // root.
        Assert.True(new OntologyServiceHost().TryExecute(new Dictionary<string, object> { { "type", "read-sales-intelligence" }, { "companyId", Company }, { "fromUtc", "2026-02-01" }, { "toUtc", "2026-02-28" }, { "limit", 500 } }, out onDemand));
        // Answering the read left metrics stored for that month.
        Assert.True(store.HasMaterializedMetrics(february, february.AddMonths(1).AddTicks(-1)));
        // Worked number: two sales of 100 fall in that month (L7 and L8). The cancelled 1000 is
        // left out. The period start is the first day, in round-trip format.
        Assert.Contains(Rows(onDemand), r => (string)r["metric_code"] == "sales.net_revenue" && (string)r["period_start_utc"] == "2026-02-01T00:00:00.0000000Z" && Convert.ToDecimal(r["value"], CultureInfo.InvariantCulture) == 200m);
    }

    /// <summary>
    /// Runs the finding engine on hand-built snapshots, so each status case can be traced from the
    /// inputs.
    /// </summary>
    [Fact]
    public void FindingStatusFollowsBaselineChangeMaterialityPreviousFindingsAndSeasonality()
    {
        // Earlier findings were detected 30 days before AsOf.
        DateTime firstSeen = AsOf.AddDays(-30);
        // Every metric has a trailing 12-month baseline. customer.revenue also has a
        // comparable-season baseline. The null snapshot at the end is skipped without a finding.
        var request = new OntologyFindingRequest
        {
            CompanyId = Company, AsOfUtc = AsOf,
            Current = new List<OntologyMetricSnapshot> { Snapshot("sales.net_revenue", 150m, 200000m, 0.6, 10), Snapshot("ar.overdue_ratio", 150m, 200m, 1.0, 10),
                Snapshot("purchase.spend", 201m, 201m, 1.0, 10), Snapshot("item.stock_cover_days", 150m, 150m, 1.0, 3), Snapshot("customer.revenue", 150m, 150m, 1.0, 10), null },
            Baselines = new List<OntologyBaselineRecord> { Baseline("sales.net_revenue", 200m, "trailing_12_month"), Baseline("ar.overdue_ratio", 200m, "trailing_12_month"),
                Baseline("purchase.spend", 200m, "trailing_12_month"), Baseline("item.stock_cover_days", 100m, "trailing_12_month"),
                Baseline("customer.revenue", 200m, "trailing_12_month"), Baseline("customer.revenue", 148m, "comparable_season") },
            PreviousFindings = new List<OntologyFindingRecord> { Previous("ar.overdue_ratio", -0.1m, firstSeen), Previous("purchase.spend", 0.2m, firstSeen) }
        };
        // Recalculate returns one finding for each non-null snapshot.
        IList<OntologyFindingRecord> findings = new OntologyFindingEngine().Recalculate(request);
        // Findings come back ordered by id, ordinal.
        Assert.Equal(findings.Select(f => f.FindingId).OrderBy(id => id, StringComparer.Ordinal), findings.Select(f => f.FindingId));
        // Finding types are "metric_change:" followed by the metric code.
        Func<string, OntologyFindingRecord> of = code => findings.Single(f => f.FindingType == "metric_change:" + code);
        // Worked traces: 150 against 200 is -0.25 with no earlier finding, so new. The same -0.25
        // against an earlier -0.1 is worsening. 201 against 200 with an earlier finding is
        // resolved. A sample of 3 gives insufficient history. Being near the 148 seasonal value
        // gives seasonal.
        Assert.Equal(new[] { "new", "worsening", "resolved", "insufficient_history", "seasonal" },
            new[] { "sales.net_revenue", "ar.overdue_ratio", "purchase.spend", "item.stock_cover_days", "customer.revenue" }.Select(code => of(code).Status));

        // -0.25 on an exposure of 200000 is materiality 50000, weighed 30000 at confidence 0.6.
        OntologyFindingRecord revenue = of("sales.net_revenue");
        // The id does not depend on the snapshot values, so later runs address the same finding.
        Assert.Equal(OntologyForecastEngine.StableId("finding", Company, "sales.net_revenue", "company"), revenue.FindingId);
        Assert.Equal("high", revenue.Severity);
        Assert.Equal(-0.25m, revenue.Attributes["relativeChange"]);
        Assert.Equal(50000m, revenue.Attributes["materiality"]);
        // Confidence follows the snapshot's 0.6 and is compared to ten decimal places.
        Assert.Equal(0.6, revenue.Confidence, 10);
        Assert.Equal(AsOf, revenue.DetectedUtc);
        // The worsening finding's severity is low.
        Assert.Equal("low", of("ar.overdue_ratio").Severity);
        // A worsening finding keeps the DetectedUtc of the earlier finding.
        Assert.Equal(firstSeen, of("ar.overdue_ratio").DetectedUtc);
        // A resolved finding is stamped with the run's AsOf.
        Assert.Equal(AsOf, of("purchase.spend").ResolvedUtc);
        // With insufficient history the change is reported as 0, not as the 0.5 from 150 against
        // 100.
        Assert.Equal(0m, of("item.stock_cover_days").Attributes["relativeChange"]);
        // A Local-kind AsOf is refused, even for an otherwise empty request.
        Assert.Throws<ArgumentException>(() => new OntologyFindingEngine().Recalculate(new OntologyFindingRequest { CompanyId = Company, AsOfUtc = DateTime.SpecifyKind(AsOf, DateTimeKind.Local) }));
    }

    /// <summary>
    /// Checks scoring, stability across runs, decisions, and when a rejection stops suppressing a
    /// recommendation.
    /// </summary>
    [Fact]
    public void RecommendationsArePrioritizedKeptStableAcrossRunsAndRejectionsHoldUntilMateriallyNewEvidence()
    {
        OntologyStore store = OpenStore();
        // The evidence list has a repeat and a blank. Exposure is 600 and the helper sets
        // materiality to 1200.
        OntologyFindingRecord finding = Finding(new List<string> { "b", "a", "a", " " }, 600m);
        OntologyRecommendationRecord record = Assert.Single(Engine(store, finding).Recalculate(Company, AsOf));
        string id = OntologyForecastEngine.StableId("recommendation", Company, "metric_change:sales.net_revenue|company");
        // The id depends only on company, finding type and scope.
        Assert.Equal(id, record.RecommendationId);
        // 25*.2 + log10(600)*20*.2 + 100*.15 + 90*.2 + log10(1200)*15*.15 + 65*.05 + 70*.05 = 62.79
        Assert.Equal(62.79m, Math.Round((decimal)record.Attributes["priorityScore"], 2));
        // Priority, status and success direction are recorded for the revenue finding.
        Assert.Equal(new object[] { "high", "open", "increase" }, new[] { record.Priority, record.Status, record.Attributes["successDirection"] });
        // Evidence is cleaned the same way the store cleans it.
        Assert.Equal(new[] { "a", "b" }, record.EvidenceIds);
        // The target date is AsOf plus 14 days, stored in round-trip "o" format.
        Assert.Equal(AsOf.AddDays(14).ToString("o", CultureInfo.InvariantCulture), record.Attributes["targetDate"]);

        // A later run updates the same stored record and keeps its creation time.
        DateTime later = AsOf.AddDays(1);
        // The engine writes the result to the store while recalculating.
        Engine(store, finding).Recalculate(Company, later);
        OntologyRecommendationRecord stored = Assert.Single(store.ReadRecommendations());
        // CreatedUtc keeps the first run's time.
        Assert.Equal(AsOf, stored.CreatedUtc);
        // ExpiresUtc moves to the later run's time plus 90 days.
        Assert.Equal(later.AddDays(90), stored.ExpiresUtc);

        // This engine has no findings. It only records decisions, stamped with the later clock.
        var decisions = new OntologyRecommendationEngine(new OntologyRecommendationContext { Store = store, Clock = () => later });
        // Only known decision words are accepted.
        Assert.Throws<ArgumentException>(() => decisions.RecordDecision(id, "maybe", "ana", null));
        // A decision on an unknown recommendation is refused.
        Assert.Throws<InvalidOperationException>(() => decisions.RecordDecision("missing", "rejected", "ana", null));
        // The decision word is trimmed and lower-cased before it is stored.
        decisions.RecordDecision(id, " Rejected ", "ana", "seasonal noise");
        Assert.Equal("rejected", Assert.Single(store.ReadRecommendationDecisions()).Decision);

        // Same evidence, or new evidence below 1.2x the rejected impact, stays suppressed.
        Assert.Empty(Engine(store, finding).Recalculate(Company, later));
        // Evidence c is new, but 719 is below 600 x 1.2 = 720.
        Assert.Empty(Engine(store, Finding(new List<string> { "a", "b", "c" }, 719m)).Recalculate(Company, later));
        // The suppressed runs leave the stored record as rejected.
        Assert.Equal("rejected", Assert.Single(store.ReadRecommendations()).Status);
        // At 720 the threshold is reached, so the recommendation opens again.
        Assert.Equal("open", Assert.Single(Engine(store, Finding(new List<string> { "a", "b", "c" }, 720m)).Recalculate(Company, later)).Status);
        // Reopening updates the same stored record, not a second one.
        Assert.Equal("open", Assert.Single(store.ReadRecommendations()).Status);
    }

    /// <summary>
    /// Runs the receivables calculator directly on hand-built facts: linked effects, duplicates,
    /// input order and conflicts.
    /// </summary>
    [Fact]
    public void OpenArAmountsNetTheirLinkedEffectsOnceAndAConflictingCopyMakesThemUnavailable()
    {
        OntologyFinanceMetrics.RegisterDefinitions();
        // This fact's amount would be visible in any total that wrongly included it.
        OntologyFinanceFact cancelled = Open("INV3", 9999m, "net-after-linked-effects", "2026-01-01");
        cancelled.Cancelled = true;
        // Both allocation facts share the economic effect eff-1 and the amount -300. They differ
        // only in fact id and evidence.
        var facts = new List<OntologyFinanceFact>
        {
            Open("INV1", 1000m, "gross-before-linked-effects", "2026-01-15"), Open("INV2", 500m, "net-after-linked-effects", "2026-04-10"), cancelled,
            Effect("alloc-1", "ar-allocation", "eff-1", -300m, "ev-alloc-1"), Effect("alloc-1-copy", "ar-allocation", "eff-1", -300m, "ev-alloc-2"),
            Effect("credit-1", "ar-credit-adjustment", "eff-2", -200m, "ev-credit")
        };
        // FinanceInput sets ExpectedSampleSize to 1 and adds no source authorities.
        IList<OntologyMetricValue> values = OntologyFinanceMetrics.Calculate(FinanceInput(facts));
        // One value comes back for each finance definition.
        Assert.Equal(OntologyFinanceMetrics.Definitions().Count, values.Count);
        Func<string, OntologyMetricValue> of = code => values.Single(v => v.MetricCode == code);
        // INV1: 1000 - |-300| once - 200 = 500, due 75 days ago; INV2: 500 net, not yet due.
        OntologyMetricValue total = of("ar.total_outstanding");
        // Worked number: 500 for INV1 plus 500 for INV2 makes 1000, exact and fully verified.
        Assert.Equal(new object[] { 1000m, "exact", "verified", 1.0 }, new object[] { total.Value, total.Status, total.EvidenceStatus, total.Confidence });
        // The copy counts as one duplicate. Two distinct economic effects were applied.
        Assert.Equal(new object[] { 1, 2 }, new[] { total.Attributes["linkedEffectDuplicateCount"], total.Attributes["linkedEffectEconomicEffectCount"] });
        // Worked numbers: 500 overdue out of 1000 gives a ratio of 0.5. INV1's 500 is in the
        // over-60 bucket, and nothing is over 90 days.
        Assert.Equal(new decimal?[] { 0.5m, 500m, 0m }, new[] { of("ar.overdue_ratio").Value, of("ar.over_60_days").Value, of("ar.over_90_days").Value });
        // The evidence query is rebuilt from its parts: company, scope, code, version, period,
        // as-of time and run.
        Assert.Equal(OntologyFinanceMetrics.BuildEvidenceQuery("local://ontology/finance", Company, "company", "ar.total_outstanding", OntologyFinanceMetrics.ArVersion,
            new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), AsOf, AsOf, "run-1"), total.EvidenceQuery);

        // Reversing the facts checks that the result does not depend on input order.
        facts.Reverse();
        OntologyMetricValue again = OntologyFinanceMetrics.Calculate(FinanceInput(facts)).Single(v => v.MetricCode == "ar.total_outstanding");
        Assert.Equal(total.Value, again.Value);
        // Evidence ids also come out the same, so they are sorted rather than kept in input order.
        Assert.Equal((IEnumerable<string>)total.Attributes["evidenceIds"], (IEnumerable<string>)again.Attributes["evidenceIds"]);

        // The copy now disagrees with the original on the same effect id.
        facts.Single(f => f.FactId == "alloc-1-copy").BaseAmount = -250m;
        OntologyMetricValue conflict = OntologyFinanceMetrics.Calculate(FinanceInput(facts)).Single(v => v.MetricCode == "ar.total_outstanding");
        // The conflict withholds the amount completely: no value, unavailable status, zero
        // confidence and a sample of 1.
        Assert.Equal(new object[] { null, "unavailable", "unavailable", 0.0, 1 }, new object[] { conflict.Value, conflict.Status, conflict.EvidenceStatus, conflict.Confidence, conflict.SampleSize });
        Assert.Equal(2, conflict.Attributes["expectedSampleSize"]);
        // The conflicting effect ids are reported as text.
        Assert.Equal("eff-1", conflict.Attributes["conflictingEconomicEffectIds"]);
        Assert.Equal("Economic effect identity 'eff-1' has conflicting linked open facts; open amount was not allocated.", conflict.Attributes["reason"]);
    }

    /// <summary>
    /// Runs the commercial calculator on one period's facts, checking deduplication by effect,
    /// reductions, currency, cancellation and coverage.
    /// </summary>
    [Fact]
    public void CommercialRevenueCountsEachEconomicEffectOnceOnlyLinkedVerifiedReductionsAndReportsPartialCoverage()
    {
        // Seven facts are expected to come from four source records. The first two share effect
        // e1.
        var input = new OntologyCommercialInput
        {
            CompanyId = Company, EntityScope = "company", BaseCurrency = "MYR", BaseUom = "unit", PeriodStartUtc = "2026-02-01T00:00:00Z", PeriodEndUtc = "2026-02-28T23:59:59Z",
            AsOfUtc = "2026-02-28T23:59:59Z", ObservedUtc = "2026-03-01T00:00:00Z", RefreshRunId = "run-1", ExpectedSampleSize = 4,
            Facts = new List<OntologyCommercialFact>
            {
                CommercialSale("s1", "e1", "sale", 1000m, 10m, "C1", "INV1"), CommercialSale("s1-resent", "e1", "sale", 1000m, 10m, "C1", "INV1"),
                CommercialSale("s2", "e2", "sale", 500m, 5m, "C2", "INV2"), CommercialSale("r1", "e3", "sale_return", -200m, -2m, "C1", "RET1"),
                CommercialSale("c1", "e4", "customer_credit", -100m, null, "C2", "CN1"), CommercialSale("s3", "e5", "sale", 700m, 7m, "C3", "INV3"),
                CommercialSale("s4", "e6", "sale", 900m, 9m, "C3", "INV4")
            }
        };
        input.Facts[3].Linked = true;             // only a linked, verified return reduces revenue
        input.Facts[3].VerificationStatus = "verified";
        input.Facts[5].BaseCurrency = "USD";      // not comparable without FX
        input.Facts[6].Cancelled = true;
        // Registration comes before Calculate, as in the store fact.
        OntologyCommercialMetrics.RegisterDefinitions();
        IList<OntologyMetricValue> values = OntologyCommercialMetrics.Calculate(input);
        // One value comes back for each commercial definition.
        Assert.Equal(OntologyCommercialMetrics.Definitions().Count, values.Count);
        // Values come back ordered by metric code, ordinal.
        Assert.Equal(values.Select(v => v.MetricCode).OrderBy(c => c, StringComparer.Ordinal), values.Select(v => v.MetricCode));
        Func<string, OntologyMetricValue> of = code => values.Single(v => v.MetricCode == code);

        // 1000 + 500 - 200 from three facts against an expected four: exact but partial evidence.
        OntologyMetricValue revenue = of("sales.net_revenue");
        // Coverage 3 / 4 = 0.75, and confidence comes out the same.
        Assert.Equal(new object[] { 1300m, 3, 0.75, "exact", "partial", 0.75 }, new object[] { revenue.Value, revenue.SampleSize, revenue.Coverage, revenue.Status, revenue.EvidenceStatus, revenue.Confidence });
        // The resent copy's evidence is not included. The unlinked credit, the foreign-currency
        // sale and the cancelled sale are absent too.
        Assert.Equal(new[] { "ev-r1", "ev-s1", "ev-s2" }, (IEnumerable<string>)revenue.Attributes["evidenceIds"]);
        // 650 is the net revenue of 1300 divided by two.
        Assert.Equal(650m, of("sales.average_order_value").Value);
        // Worked number: the 200 returned divided by the 1500 of sales (1000 + 500).
        Assert.Equal(200m / 1500m, of("sales.return_rate").Value);
        OntologyMetricValue quotations = of("sales.quotation_conversion");
        // With no quotation facts the metric is unavailable, not zero.
        Assert.Equal(new object[] { null, "unavailable", 0.0 }, new object[] { quotations.Value, quotations.EvidenceStatus, quotations.Confidence });
        input.ExpectedSampleSize = 0;
        // An expected sample size of 0 is refused, not turned into zero coverage.
        Assert.Throws<ArgumentOutOfRangeException>(() => OntologyCommercialMetrics.Calculate(input));
    }

    /// <summary>
    /// Pins the helper arithmetic with small inputs that can be worked by hand.
    /// </summary>
    [Fact]
    public void OntologyMathIsOrderIndependentAndBoundsCoverageAndConfidence()
    {
        // Worked number: (20x3 + 10x1) / (3 + 1) = 70 / 4 = 17.5.
        Assert.Equal(17.5m, OntologyMath.WeightedAverage(new[] { new WeightedDecimal(20m, 3m), new WeightedDecimal(10m, 1m) }));
        // A zero total weight gives 0 instead of dividing by zero.
        Assert.Equal(0m, OntologyMath.WeightedAverage(new[] { new WeightedDecimal(5m, 0m) }));
        // Negative weights are refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => OntologyMath.WeightedAverage(new[] { new WeightedDecimal(5m, -1m) }));
        var values = new List<decimal> { 4m, 1m, 3m, 2m }; // the median sorts a copy
        // With an even count the median averages the middle pair: (2 + 3) / 2.
        Assert.Equal(2.5m, OntologyMath.Median(values));
        // The caller's list keeps its original order.
        Assert.Equal(new[] { 4m, 1m, 3m, 2m }, values);
        // Worked number: the median is 3, the absolute deviations are 2, 1, 0, 1 and 97, and their
        // median is 1, so the outlier of 100 barely moves it.
        Assert.Equal(1m, OntologyMath.MedianAbsoluteDeviation(new[] { 1m, 2m, 3m, 4m, 100m }));
        // The 0.5 percentile interpolates between 20 and 30.
        Assert.Equal(25m, OntologyMath.Percentile(new[] { 10m, 20m, 30m, 40m }, 0.5m));
        // A fraction above 1 is clamped to the largest value.
        Assert.Equal(40m, OntologyMath.Percentile(new[] { 10m, 20m, 30m, 40m }, 7m));
        // The input must already be sorted ascending, and unsorted input is refused.
        Assert.Throws<ArgumentException>(() => OntologyMath.Percentile(new[] { 2m, 1m }, 0.5m));
        // The change is measured from the first argument: (75 - 50) / 50. A zero base gives 0.
        Assert.Equal(new[] { 0.5m, 0m }, new[] { OntologyMath.PercentChange(50m, 75m), OntologyMath.PercentChange(0m, 75m) });
        // Coverage is the actual count over the expected count, capped at 1, and 0 when nothing
        // was expected.
        Assert.Equal(new[] { 0.75, 1.0, 0.0 }, new[] { OntologyMath.Coverage(3, 4), OntologyMath.Coverage(5, 4), OntologyMath.Coverage(3, 0) });
        // Worked number: 0.8 x 0.9 x 1.0 = 0.72 for a non-zero sample.
        Assert.Equal(0.72, OntologyMath.Confidence(3, 0.8, 0.9, 1.0), 10);
        // A zero sample or a NaN factor gives 0, and a factor above 1 is clamped to 1.
        Assert.Equal(new[] { 0.0, 0.0, 1.0 }, new[] { OntologyMath.Confidence(0, 1.0, 1.0, 1.0), OntologyMath.Confidence(3, double.NaN, 1.0, 1.0), OntologyMath.Confidence(3, 2.0, 1.0, 1.0) });
    }

    /// <summary>
    /// Checks action classification, then the proposal lifecycle through the command handler, with
    /// and without an action context.
    /// </summary>
    [Fact]
    public void ActionsAreClassifiedInOrderAndStayGuardedOrUnexecutedWithoutAConfiguredContext()
    {
        // One padded upper-case entry checks that Classify trims and case-folds its input.
        var expected = new Dictionary<string, string>
        {
            { "void-tax-invoice", "delete_void" }, { "reverse-journal", "delete_void" }, { "create-gst-payment", "compliance" }, { "preview-tax", "compliance" },
            { "read-tax-report", "compliance" }, { "validate-sales-invoice", "draft" }, { "create-draft-order", "draft" }, { "read-debtors", "read_only" },
            { "create-ar-payment", "financial" }, { "create-journal-entry", "financial" }, { " UPDATE-DEBTOR ", "master_data" }, { "create-item", "master_data" },
            { "create-item-bom", "operational" }, { "create-sales-invoice", "operational" }
        };
        // A dictionary's Keys and Values enumerate in the same order, so the classes pair up with
        // their commands.
        Assert.Equal(expected.Values, expected.Keys.Select(OntologyActionEngine.Classify));
        // A blank command type is an argument error.
        Assert.Throws<ArgumentException>(() => OntologyActionEngine.Classify(" "));

        OntologyStore store = OpenStore();
        // The recommendation expires at AsOf plus 90 days.
        store.UpsertRecommendation(Recommendation("rec-1", "open", new List<string> { "ev-1" }));
        // The payload nests a dictionary under "lines".
        var intended = new Dictionary<string, object> { { "type", "create-sales-invoice" }, { "debtorCode", "C1" }, { "lines", new Dictionary<string, object> { { "qty", 2 } } } };
        // A handler with no action context answers guarded instead of drafting.
        IDictionary<string, object> guarded = Execute(new OntologyCommandHandler(Company, store, null, () => AsOf), "prepare-recommended-action", "recommendationId", "rec-1", "intendedCommand", intended, "requestedBy", "ana");
        Assert.Equal(new object[] { false, "guarded" }, new[] { guarded["ok"], guarded["status"] });
        // A guarded answer stores no proposal.
        Assert.Empty(store.ReadActionProposals());

        var handler = new OntologyCommandHandler(Company, store, null, () => AsOf, new OntologyActionContext());
        IDictionary<string, object> draft = Execute(handler, "prepare-recommended-action", "recommendationId", "rec-1", "intendedCommand", intended, "requestedBy", "ana");
        // An operational write needs approval and the "sales.write" permission.
        Assert.Equal(new object[] { "draft", true, "operational", "sales.write" }, new[] { draft["status"], draft["requiresApproval"], draft["actionClass"], draft["permission"] });
        // Field paths are flattened, and nested keys are joined with a dot. The "type" key is left
        // out.
        Assert.Equal(new object[] { "debtorCode", "lines", "lines.qty" }, (IEnumerable<object>)draft["intendedFields"]);
        // Without an explicit expiresUtc the proposal expires with its recommendation.
        Assert.Equal(AsOf.AddDays(90).ToString("o", CultureInfo.InvariantCulture), draft["expiresUtc"]);
        string proposalId = (string)draft["actionProposalId"], hash = (string)draft["payloadHash"];

        // A resent command with run-time keys is the same proposal; a proposal cannot outlive its
        // recommendation.
        var resent = new Dictionary<string, object>(intended) { ["commandId"] = "c-9", ["validateOnly"] = true };
        // commandId, validateOnly and a different requester do not change the proposal's identity.
        Assert.Equal(proposalId, Execute(handler, "prepare-recommended-action", "recommendationId", "rec-1", "intendedCommand", resent, "requestedBy", "bob")["actionProposalId"]);
        Assert.Single(store.ReadActionProposals());
        var other = new Dictionary<string, object>(intended) { ["debtorCode"] = "C2" };
        // This payload differs from the first, so it is a new proposal, and its expiry is later
        // than the recommendation's.
        Assert.Contains("cannot outlive", Assert.Throws<InvalidOperationException>(() => Execute(handler, "prepare-recommended-action", "recommendationId", "rec-1", "intendedCommand", other, "requestedBy", "ana", "expiresUtc", "2026-12-31T00:00:00Z")).Message);

        // Execution is refused before approval.
        Assert.Contains("requires approval", Assert.Throws<InvalidOperationException>(() => Execute(handler, "execute-recommended-action", "actionProposalId", proposalId, "payloadHash", hash)).Message);
        // Approval with a hash that does not match the stored payload is refused.
        Assert.Contains("hash changed", Assert.Throws<InvalidOperationException>(() => Execute(handler, "approve-recommended-action", "actionProposalId", proposalId, "payloadHash", "x", "actor", "boss")).Message);
        IDictionary<string, object> approved = Execute(handler, "approve-recommended-action", "actionProposalId", proposalId, "payloadHash", hash, "actor", "boss");
        Assert.Equal(new object[] { "approved", "boss" }, new[] { approved["status"], approved["approvedBy"] });
        // Even an approved proposal cannot run while the context has no executor configured.
        Assert.Equal("Controlled action execution is not configured.", Assert.Throws<InvalidOperationException>(() => Execute(handler, "execute-recommended-action", "actionProposalId", proposalId, "payloadHash", hash)).Message);
        // The refused execution recorded nothing.
        Assert.Empty(store.ReadActionExecutions());
        IDictionary<string, object> pending = Execute(handler, "read-recommended-action-result", "actionProposalId", proposalId);
        // The proposal stays approved with no result.
        Assert.Equal(new object[] { "approved", null }, new[] { pending["status"], pending["result"] });

        IDictionary<string, object> read = Execute(handler, "prepare-recommended-action", "recommendationId", "rec-1", "intendedCommand", new Dictionary<string, object> { { "type", "read-debtors" } }, "requestedBy", "ana");
        // A read-only command is approved at once by policy and needs no approval.
        Assert.Equal(new object[] { "approved", "policy:auto", false }, new[] { read["status"], read["approvedBy"], read["requiresApproval"] });
    }

    // ----- helpers -----

    private OntologyStore OpenStore()
    {
        // Every store uses the Company id and its database path under the current root.
        var store = new OntologyStore(Company, OntologyPaths.ResolveDatabasePath(Company));
        // The store is registered before Initialize, so a store whose Initialize throws is still
        // disposed.
        stores.Add(store);
        // Initialize migrates the file or validates it, and throws InvalidDataException when it is
        // refused.
        store.Initialize();
        return store;
    }

    /// <summary>
    /// Edits a database file directly, outside the store.
    /// </summary>
    private static void Sql(string path, string sql)
    {
        // With pooling off, disposing the connection closes the file handle, so the next OpenStore
        // sees the edit.
        using (var connection = new SQLiteConnection("Data Source=" + path + ";Pooling=False").OpenAndReturn())
        using (SQLiteCommand command = connection.CreateCommand()) { command.CommandText = sql; command.ExecuteNonQuery(); }
    }

    /// <summary>
    /// With no sources the list is empty, which a targeted refresh refuses.
    /// </summary>
    private static OntologyRefreshRequest Request(string type, params string[] sources) => new OntologyRefreshRequest { CompanyId = Company, RefreshType = type, SourceTypes = sources.ToList(), AsOfUtc = AsOf };

    /// <summary>
    /// Two debtors on one page; nine sales lines on two pages (6 in March, 2 in February and a
    /// cancelled one). secondPage, when set, answers the second sales page instead.
    /// </summary>
    private static Func<IDictionary<string, object>, IDictionary<string, object>> SourceReader(List<IDictionary<string, object>> commands, Func<IDictionary<string, object>, IDictionary<string, object>> secondPage)
    {
        // Answers commands like a source reader, choosing the page from the source type and the
        // presence of an afterKey.
        return command =>
        {
            // Every command is recorded before it is answered, including the ones that fail.
            commands.Add(command);
            // Only "debtors" gets debtor rows. Any other source, items included, gets sales pages.
            if ((string)command["sourceType"] == "debtors") return Page(false, null, Debtor("C1"), Debtor("C2"));
            // A command without an afterKey is a first page, which always says hasMore with the
            // key "p2".
            if (!command.ContainsKey("afterKey"))
                return Page(true, "p2", Sale("L1", "2026-03-02", "C1", "ITEM-1", 100m), Sale("L2", "2026-03-03", "C1", "ITEM-1", 100m),
                    Sale("L3", "2026-03-04", "C1", "ITEM-1", 100m), Sale("L4", "2026-03-05", "C1", "ITEM-1", 100m), Sale("L5", "2026-03-06", "C2", "ITEM-1", 100m));
            // Replaces only the second sales page. The debtors page and the first page stay
            // unchanged.
            if (secondPage != null) return secondPage(command);
            return Page(false, null, Sale("L6", "2026-03-07", "C2", "ITEM-1", 100m), Sale("L7", "2026-02-10", "C1", "ITEM-2", 100m),
                Sale("L8", "2026-02-15", "C1", "ITEM-2", 100m), Sale("L9", "2026-02-20", "C2", "ITEM-3", 1000m, "cancelled"));
        };
    }

    /// <summary>
    /// The envelope carries ok, rows, hasMore, nextKey and a fixed observation time.
    /// </summary>
    private static IDictionary<string, object> Page(bool hasMore, string nextKey, params IDictionary<string, object>[] rows) => new Dictionary<string, object> { { "ok", true }, { "rows", rows.ToList() }, { "hasMore", hasMore }, { "nextKey", nextKey }, { "observedAtUtc", "2026-03-31T00:00:00Z" } };
    /// <summary>
    /// The debtor code is also its source key.
    /// </summary>
    private static IDictionary<string, object> Debtor(string code) => new Dictionary<string, object> { { "canonical", new Dictionary<string, object> { { "key", code }, { "code", code }, { "name", "Customer " + code } } } };
    /// <summary>
    /// Every line has quantity 1 and a document number of "INV-" plus the key. An empty status
    /// means the line is not cancelled.
    /// </summary>
    private static IDictionary<string, object> Sale(string key, string date, string customer, string item, decimal amount, string status = "") =>
        new Dictionary<string, object> { { "canonical", new Dictionary<string, object> { { "key", key }, { "date", date }, { "customerCode", customer }, { "itemCode", item },
            { "amount", amount }, { "quantity", 1m }, { "status", status }, { "sourceReference", new Dictionary<string, object> { { "documentNo", "INV-" + key } } } } } };

    /// <summary>
    /// The pairs alternate between key and value, and a later key replaces the defaults.
    /// </summary>
    private static IDictionary<string, object> Execute(OntologyCommandHandler handler, string type, params object[] pairs)
    {
        var command = new Dictionary<string, object> { { "type", type }, { "companyId", Company } };
        for (int i = 0; i < pairs.Length; i += 2) command[(string)pairs[i]] = pairs[i + 1];
        IDictionary<string, object> result;
        // The helper fails the fact if the handler declines the command.
        Assert.True(handler.TryExecute(command, out result));
        return result;
    }

    /// <summary>
    /// Casts the rows of a read result envelope.
    /// </summary>
    private static IList<IDictionary<string, object>> Rows(IDictionary<string, object> envelope) => (IList<IDictionary<string, object>>)envelope["rows"];

    /// <summary>
    /// Creates an open or decided revenue recommendation that expires at AsOf plus 90 days.
    /// </summary>
    private static OntologyRecommendationRecord Recommendation(string id, string status, IList<string> evidence) => new OntologyRecommendationRecord {
        RecommendationId = id, CompanyId = Company, RecommendationType = "metric_change:sales.net_revenue", EntityScope = "company", Status = status, Priority = "high",
        CreatedUtc = AsOf, ExpiresUtc = AsOf.AddDays(90), Confidence = 0.9, EvidenceIds = evidence, Attributes = new Dictionary<string, object> { { "title", "Review" } } };
    /// <summary>
    /// The period is the 30 days ending at AsOf, with the sales calculation version.
    /// </summary>
    private static OntologyMetricValue Metric(string code, decimal value) => new OntologyMetricValue {
        MetricCode = code, CompanyId = Company, EntityScope = "company", PeriodStartUtc = AsOf.AddDays(-30), PeriodEndUtc = AsOf, AsOfUtc = AsOf, Value = value, Unit = "base-currency",
        CalculationVersion = OntologyCommercialMetrics.SalesVersion, SampleSize = 1, Coverage = 1.0, Confidence = 1.0, Status = "exact", EvidenceStatus = "verified" };
    /// <summary>
    /// Every result shares the id dq-1, so repeated saves address the same row.
    /// </summary>
    private static OntologyDataQualityResultRecord Quality(long affected, double coverage) => new OntologyDataQualityResultRecord {
        DataQualityResultId = "dq-1", CompanyId = Company, CheckCode = "missing-tax-code", EntityScope = "company", Status = "passed", Severity = "low",
        CheckedUtc = AsOf, AffectedCount = affected, Coverage = coverage, Details = new Dictionary<string, object>() };
    /// <summary>
    /// Every link shares the id link-1.
    /// </summary>
    private static OntologyDocumentLinkRecord Link(double confidence) => new OntologyDocumentLinkRecord {
        DocumentLinkId = "link-1", CompanyId = Company, SourceDocumentId = "SO-1", TargetDocumentId = "INV-1", LinkType = "fulfilled-by",
        VerificationStatus = "verified", Confidence = confidence, ObservedUtc = AsOf, EvidenceIds = new List<string> { "ev-1" } };
    /// <summary>
    /// Only value, exposure, confidence and sample size vary between snapshots.
    /// </summary>
    private static OntologyMetricSnapshot Snapshot(string code, decimal value, decimal exposure, double confidence, int sample) => new OntologyMetricSnapshot {
        MetricCode = code, EntityScope = "company", Status = "calculated", CalculationVersion = "v1", PeriodStartUtc = AsOf.AddDays(-30), PeriodEndUtc = AsOf,
        Value = value, Coverage = 1.0, Confidence = confidence, SampleSize = sample, BusinessExposure = exposure };
    /// <summary>
    /// The baseline id joins the code and the kind with "|". The kind is also stored in Attributes.
    /// </summary>
    private static OntologyBaselineRecord Baseline(string code, decimal value, string kind) => new OntologyBaselineRecord {
        BaselineId = code + "|" + kind, CompanyId = Company, MetricCode = code, EntityScope = "company", Value = value, CalculationVersion = "v1",
        Confidence = 1.0, Attributes = new Dictionary<string, object> { { "baselineKind", kind } } };
    /// <summary>
    /// An earlier new finding with a given relative change and detection time.
    /// </summary>
    private static OntologyFindingRecord Previous(string code, decimal relative, DateTime detected) => new OntologyFindingRecord {
        FindingId = "old-" + code, CompanyId = Company, FindingType = "metric_change:" + code, EntityScope = "company", Severity = "low", Status = "new",
        DetectedUtc = detected, Attributes = new Dictionary<string, object> { { "relativeChange", relative } } };
    /// <summary>
    /// Every call returns the same id f-1. Materiality is fixed at 1200, and only exposure and
    /// evidence vary.
    /// </summary>
    private static OntologyFindingRecord Finding(IList<string> evidence, decimal exposure) => new OntologyFindingRecord {
        FindingId = "f-1", CompanyId = Company, FindingType = "metric_change:sales.net_revenue", EntityScope = "company", Severity = "low", Status = "new", DetectedUtc = AsOf,
        Confidence = 1.0, EvidenceIds = evidence, Attributes = new Dictionary<string, object> { { "businessExposure", exposure }, { "materiality", 1200m } } };
    /// <summary>
    /// The engine's context has only a store and findings.
    /// </summary>
    private static OntologyRecommendationEngine Engine(OntologyStore store, OntologyFindingRecord finding) =>
        new OntologyRecommendationEngine(new OntologyRecommendationContext { Store = store, Findings = new List<OntologyFindingRecord> { finding } });

    /// <summary>
    /// Receivables facts for the first quarter, in one currency, with one expected sample.
    /// </summary>
    private static OntologyFinanceInput FinanceInput(IList<OntologyFinanceFact> facts) => new OntologyFinanceInput {
        CompanyId = Company, EntityScope = "company", BaseCurrency = "MYR", PeriodStartUtc = "2026-01-01T00:00:00Z", PeriodEndUtc = "2026-03-31T00:00:00Z", AsOfUtc = "2026-03-31T00:00:00Z",
        ObservedUtc = "2026-03-31T00:00:00Z", RefreshRunId = "run-1", ExpectedSampleSize = 1, Facts = facts, SourceAuthorities = new List<OntologySourceAuthority>() };
    /// <summary>
    /// The amount is both the base and the open amount. Linked effects are marked complete.
    /// </summary>
    private static OntologyFinanceFact Open(string document, decimal open, string basis, string due) => new OntologyFinanceFact {
        FactId = "open-" + document, CompanyId = Company, Type = "ar-open-invoice", EntityId = "C1", DocumentId = document, BaseCurrency = "MYR", BaseAmount = open, OpenAmount = open,
        OpenAmountBasis = basis, LinkedOpenEffectsComplete = true, Authoritative = true, DateUtc = "2026-01-01T00:00:00Z", DueDateUtc = due + "T00:00:00Z", EvidenceIds = new List<string> { "ev-" + document } };
    /// <summary>
    /// Every effect is linked to INV1, so all reductions fall on that invoice.
    /// </summary>
    private static OntologyFinanceFact Effect(string id, string type, string effect, decimal amount, string evidence) => new OntologyFinanceFact {
        FactId = id, CompanyId = Company, Type = type, EntityId = "C1", EconomicEffectId = effect, LinkedDocumentId = "INV1", Linked = true, Authoritative = true,
        BaseCurrency = "MYR", BaseAmount = amount, DateUtc = "2026-02-01T00:00:00Z", EvidenceIds = new List<string> { evidence } };
    /// <summary>
    /// Active facts in one currency, unit and date, each with evidence "ev-" plus its id.
    /// </summary>
    private static OntologyCommercialFact CommercialSale(string id, string effect, string type, decimal amount, decimal? quantity, string party, string document) => new OntologyCommercialFact {
        FactId = id, CompanyId = Company, Type = type, EconomicEffectId = effect, PartyId = party, DocumentId = document, ItemId = "ITEM-1", BaseCurrency = "MYR", BaseUom = "unit",
        BaseAmount = amount, BaseQuantity = quantity, DateUtc = "2026-02-10T00:00:00Z", VerificationStatus = "source-record", Active = true, EvidenceIds = new List<string> { "ev-" + id } };
}
