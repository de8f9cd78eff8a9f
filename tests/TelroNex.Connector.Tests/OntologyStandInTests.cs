using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

/// <summary>
/// The ontology jobs on the SDK stand-in: every source the connector offers read from documents it
/// made, and, through the service's local API, the refresh into the ontology store, its status and
/// schedule, the intelligence answered from that data, decisions and outcomes, and a controlled
/// action that runs a real command; then the refresh, watermark and metric rules they rest on.
/// </summary>
public sealed class OntologyStandInTests : IDisposable
{
    private readonly ProgramRunner runner = new ProgramRunner();
    private readonly LocalApiServer server;
    private readonly int port;

    public OntologyStandInTests()
    {
        runner.UseStandIn();
        // Listening on port 0 lets the system pick an unused port. The port is read back and the
        // listener stopped so the server can bind to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The default configuration is loaded and only its port is replaced.
        LocalApiConfig config = LocalApiConfig.Load(LocalApiConfig.DefaultPath);
        config.Port = port;
        server = new LocalApiServer(config);
        server.Start();
    }

    public void Dispose()
    {
        server.Dispose();
        runner.Dispose();
    }

    /// <summary>
    /// The date that many days before today, counted in UTC days as the refresh counts them.
    /// </summary>
    private static string Day(int daysAgo)
    {
        // Formatted as yyyy-MM-dd with the invariant culture, the form used by docDate and by the
        // date filters below.
        return DateTime.UtcNow.Date.AddDays(-daysAgo).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Calls the local API with a JSON body written with ' for ", under a fresh commandId.
    /// </summary>
    private Dictionary<string, object> Call(string method, string path, string body = null, int status = 200)
    {
        var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
        request.Method = method;
        if (body != null)
        {
            // The body's first character is dropped and replaced by an opening brace that already
            // holds commandId and companyId, so every body must start with '{'. For example,
            // "{'source':'debtors'}" becomes
            // {"commandId":"…","companyId":"acme","source":"debtors"}.
            byte[] bytes = Encoding.UTF8.GetBytes("{\"commandId\":\"" + Guid.NewGuid().ToString("N") + "\",\"companyId\":\"acme\"," + body.Replace('\'', '"').Substring(1));
            using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
        }
        HttpWebResponse response;
        // HttpWebRequest throws for error statuses. The response carried by the exception is read
        // the same way, so tests can expect 400 or 500 and then check the message.
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
        using (response)
        using (var reader = new StreamReader(response.GetResponseStream()))
        {
            string text = reader.ReadToEnd();
            // The status is checked before parsing, with the body as the failure message.
            Assert.True(status == (int)response.StatusCode, text);
            return SimpleJsonParser.ParseObjectValues(text);
        }
    }

    private Dictionary<string, object> Execute(string body, int status = 200)
    {
        return Call("POST", "/execute", body, status);
    }

    private Dictionary<string, object> Refresh(string body)
    {
        return Call("POST", "/ontology/refresh", body);
    }

    private static List<IDictionary<string, object>> Rows(IDictionary<string, object> result, string key = "rows")
    {
        // Casts each element of the list under key to a row dictionary, and throws if any element
        // is not one.
        return ((List<object>)result[key]).Cast<IDictionary<string, object>>().ToList();
    }

    private static IDictionary<string, object> Object(IDictionary<string, object> result, string key)
    {
        return (IDictionary<string, object>)result[key];
    }

    /// <summary>
    /// Opens the acme store at the path the service resolves and initialises it before use; callers
    /// dispose it.
    /// </summary>
    private static OntologyStore Store()
    {
        var store = new OntologyStore("acme", OntologyPaths.ResolveDatabasePath("acme"));
        store.Initialize();
        return store;
    }

    [Fact]
    public void EverySourceInTheCatalogAndTheDocumentLinkageReadTheDocumentsTheConnectorMade()
    {
        // CreateBusinessData's sale becomes IV-000001 with two lines. The invoice transferred from
        // the new order becomes IV-000002 with one line.
        CreateBusinessData();
        Execute("{'type':'create-sales-order','debtorCode':'300-B001','lines':[{'itemCode':'00002','qty':4,'unitPrice':2}]}");
        string transferred = (string)Execute("{'type':'transfer-sales-order-to-sales-invoice','fromDocNo':'SO-000001'}")["docNo"];
        // The connector never submits e-invoices; the book gets one submission as MyInvois would leave it.
        using (var book = new SQLiteConnection("Data Source=" + Path.Combine(runner.Folder, "books", "ACME.db") + ";Pooling=False").OpenAndReturn())
        using (var insert = new SQLiteCommand("INSERT INTO EInvoiceSubmission (DocType, DocKey, DocNo, DocDate, Status, Uuid) VALUES ('IV', 1, 'IV-000001', '" + Day(20) + "', 'Valid', 'U-1')", book))
            insert.ExecuteNonQuery();

        // A read without a source type names the catalog; each source answers from the book.
        string catalog = (string)((List<object>)Execute("{'type':'read-ontology-source'}")["warnings"])[0];
        // The catalog follows the first ': ' in that warning as a list separated by ', '. The rows
        // of each source are kept by name for the checks after the loop.
        var read = new Dictionary<string, List<IDictionary<string, object>>>();
        foreach (string source in catalog.Substring(catalog.IndexOf(": ", StringComparison.Ordinal) + 2).Split(new[] { ", " }, StringSplitOptions.None))
        {
            // document-linkage needs one document and number, and transactional sources need a
            // date range over the last 60 days, which covers every dated document made here. Other
            // sources take no scope.
            string scope = source == "document-linkage" ? ",'document':'sales-invoice','docNo':'" + transferred + "'"
                : OntologyRefreshPlanner.IsTransactional(source) ? ",'dateFrom':'" + Day(60) + "','dateTo':'" + Day(0) + "'" : "";
            var result = Execute("{'type':'read-ontology-source','sourceType':'" + source + "'" + scope + "}");
            // Each source must answer ok with complete coverage and at least one row; on failure
            // the message carries that source's warnings.
            Assert.True(true.Equals(result["ok"]) && "complete".Equals(Object(result, "coverage")["status"]), source + ": " + string.Join("; ", (List<object>)result["warnings"]));
            read[source] = Rows(result);
            Assert.True(read[source].Count > 0, source + " read no rows");
        }
        Assert.Equal(18, read.Count);
        // DocKey 1 appears twice for IV-000001's two lines, and 2 appears for IV-000002.
        Assert.Equal(new[] { "1", "1", "2" }, read["sales-invoice-lines"].Select(r => Convert.ToString(r["DocKey"], CultureInfo.InvariantCulture)));
        // The AR line keeps its customer, amount and tax. The AP line's native reference is the
        // supplier invoice number, and the inserted Valid submission reads back as valid.
        IDictionary<string, object> arLine = Object(Assert.Single(read["ar-invoice-lines"]), "canonical");
        Assert.Equal(new object[] { "300-B001", "10.5", "0.63", "ar-invoice" }, new[] { arLine["customerCode"], arLine["amount"], arLine["taxAmount"], Object(arLine, "sourceReference")["documentType"] });
        Assert.Equal("B-9", Object(Object(Assert.Single(read["ap-invoice-lines"]), "canonical"), "sourceReference")["nativeReference"]);
        Assert.Equal("valid", Object(Assert.Single(read["einvoice-statuses"]), "canonical")["status"]);

        // The transferred invoice's linkage names its source order, and the document-linkage
        // source returns exactly that one row.
        var linkage = Execute("{'type':'read-document-linkage','document':'sales-invoice','docNo':'" + transferred + "'}");
        Assert.Equal(new object[] { "SO", "SO-000001" }, new[] { Rows(linkage, "details")[0]["FromDocType"], Rows(linkage, "details")[0]["FromDocNo"] });
        Assert.Equal("SO-000001", Assert.Single(read["document-linkage"])["FromDocNo"]);
    }

    [Fact]
    public void TheServicePullsTheBookInitiallyThenDailyAndByTargetShowsItsStatusAndTheScheduleRunsTheSamePath()
    {
        CreateBusinessData();
        // The initial run records 7 events from CreateBusinessData, and the status endpoint then
        // reports completed freshness with the same count.
        var initial = Refresh("{'refreshType':'initial'}");
        Assert.Equal(new object[] { true, "completed", "initial" }, new[] { initial["ok"], initial["status"], initial["refreshType"] });
        Assert.Equal(7m, Object(initial, "intelligence")["eventCount"]);
        var status = Call("GET", "/ontology/status?companyId=acme");
        Assert.Equal("completed", status["freshness"]);
        Assert.Equal(7m, Object(status, "result")["eventCount"]);

        // A sale made since is read by the daily run, whose watermark then stands at today.
        Sale(0, 30m);
        // The one added invoice line raises the count to 8.
        var daily = Refresh("{'refreshType':'daily'}");
        Assert.Equal(new object[] { "completed", 8m }, new[] { daily["status"], Object(daily, "intelligence")["eventCount"] });
        using (OntologyStore store = Store())
        {
            // Each source's cursor is stored as a watermark keyed by version, refresh type, source
            // and book, and Decode turns it back into the cursor.
            OntologyRefreshCursor cursor = OntologyRefreshCursor.Decode(store.ReadSourceWatermark("refresh-v1:daily:sales-invoice-lines:account-book").WatermarkValue);
            Assert.True(cursor.Complete && cursor.Promoted);
            Assert.Equal(Day(0), cursor.WatermarkDate);
        }

        // A targeted run reads only its target: one party's lines, or one document's linkage.
        var party = Refresh("{'refreshType':'targeted','source':'ar-invoice-lines','entityId':'300-B001','dateFrom':'" + Day(60) + "','dateTo':'" + Day(0) + "'}");
        Assert.Equal(new object[] { "completed", 1m, 1m }, new[] { party["status"], party["pagesCommitted"], party["rowsCommitted"] });
        // The linkage of IV-000001, the two-line sale from CreateBusinessData, commits 2 rows.
        Assert.Equal(2m, Refresh("{'refreshType':'targeted','source':'document-linkage','document':'sales-invoice','docNo':'IV-000001'}")["rowsCommitted"]);

        // The daily schedule refreshes every active company the same way.
        using (var host = new OntologyServiceHost())
        {
            // Running the schedule's callback directly records no error. The store's latest run is
            // then a completed daily run whose id differs from the daily run above, so the
            // schedule ran a refresh of its own.
            host.RunScheduledCallbackForTest();
            Assert.Null(host.LastScheduleError);
        }
        using (OntologyStore store = Store())
        {
            IDictionary<string, object> last = store.RefreshStatus();
            Assert.Equal(new object[] { "daily", "completed" }, new[] { last["refreshType"], last["status"] });
            Assert.NotEqual(daily["refreshRunId"], last["refreshRunId"]);
        }
    }

    [Fact]
    public void IntelligenceReadsFindingsAndRecommendationsAnswerFromTheRefreshedBook()
    {
        // Revenue grew from 50 in the earlier period to 300 (40 + 60 + 25 + 25 + 80 + 70) in the
        // current one.
        string recommendationId = GrowingSalesRefreshed();
        foreach (string type in new[] { "read-business-overview", "read-supplier-intelligence", "read-customer-intelligence", "read-item-intelligence", "read-bom-intelligence",
            "read-inventory-intelligence", "read-sales-intelligence", "read-purchase-intelligence", "read-ar-intelligence", "read-ap-intelligence", "read-cashflow-intelligence",
            "read-gl-intelligence", "read-project-intelligence", "read-tax-compliance-intelligence", "read-workflow-intelligence" })
        {
            // Each intelligence read must answer ok from completed data.
            var read = Execute("{'type':'" + type + "','limit':500}");
            Assert.True(true.Equals(read["ok"]) && "completed".Equals(read["freshness"]), type);
        }
        // Ordering by period start puts the earlier period first: 50, then 300.
        var revenue = Rows(Execute("{'type':'read-sales-intelligence','metricCode':'sales.net_revenue'}")).OrderBy(r => (string)r["period_start_utc"], StringComparer.Ordinal).ToList();
        Assert.Equal(new[] { 50m, 300m }, revenue.Select(r => Convert.ToDecimal(r["value"], CultureInfo.InvariantCulture)));
        // Counted from 300 days back, the book shows 2 active customers and a spend of 45.
        Assert.Equal(2m, Convert.ToDecimal(Assert.Single(Rows(Execute("{'type':'read-customer-intelligence','metricCode':'customer.active_count','fromUtc':'" + Day(300) + "'}")))["value"], CultureInfo.InvariantCulture));
        Assert.Equal(45m, Convert.ToDecimal(Rows(Execute("{'type':'read-purchase-intelligence','metricCode':'purchase.spend','fromUtc':'" + Day(300) + "'}")).Single()["value"], CultureInfo.InvariantCulture));

        // The revenue change produced exactly one new finding of this type, which Single enforces.
        IDictionary<string, object> finding = Rows(Execute("{'type':'list-business-findings','status':'new','limit':500}")).Single(f => (string)f["finding_type"] == "metric_change:sales.net_revenue");
        var detail = Execute("{'type':'get-business-finding','findingId':'" + finding["finding_id"] + "'}");
        Assert.Equal(true, detail["ok"]);
        // Its evidence is the six current sales lines (events, which the evidence table does not hold).
        Assert.Equal(6, ((List<object>)SimpleJsonParser.ParseObjectValues("{\"ids\":" + Object(detail, "result")["evidence_ids_json"] + "}")["ids"]).Count);
        // The recommendation id computed by GrowingSalesRefreshed is listed, and the
        // recommendation starts open.
        Assert.Contains(Rows(Execute("{'type':'list-business-recommendations','limit':500}")), r => (string)r["recommendation_id"] == recommendationId);
        var recommendation = Execute("{'type':'get-business-recommendation','recommendationId':'" + recommendationId + "'}");
        Assert.Equal(new object[] { true, "open" }, new[] { recommendation["ok"], Object(recommendation, "result")["status"] });
    }

    [Fact]
    public void DecisionsAndOutcomesAreRecordedOnTheRecommendation()
    {
        string recommendationId = GrowingSalesRefreshed();
        // A completed decision sets the recommendation's status, and the decision is stored with
        // the actor as its decider.
        var decided = Execute("{'type':'record-recommendation-decision','recommendationId':'" + recommendationId + "','decision':'completed','actor':'controller','reason':'Promotion ran'}");
        Assert.Equal("completed", Rows(decided)[0]["status"]);
        using (OntologyStore store = Store())
            Assert.Equal("controller", Assert.Single(store.ReadRecommendationDecisions()).DecidedBy);

        // The first measurement is the baseline; a rise of the revenue metric then counts as success.
        Execute("{'type':'record-recommendation-outcome','recommendationId':'" + recommendationId + "','metricCode':'sales.net_revenue','value':'300'}");
        // 360 against the 300 baseline is a change of 60, recorded as measured and successful.
        var measured = Execute("{'type':'record-recommendation-outcome','recommendationId':'" + recommendationId + "','metricCode':'sales.net_revenue','value':'360'}");
        IDictionary<string, object> attributes = SimpleJsonParser.ParseObjectValues((string)Rows(measured)[0]["attributes_json"]);
        Assert.Equal(new object[] { "measured", 60m, true }, new[] { attributes["outcomeStatus"], attributes["outcomeChange"], attributes["successAchieved"] });
    }

    [Fact]
    public void AnApprovedActionRunsItsCommandOnTheBookAndReadsItBack()
    {
        string recommendationId = GrowingSalesRefreshed();
        // The proposal wraps a real create-sales-order command. It starts as a draft that needs
        // approval under sales.write.
        var proposal = Execute("{'type':'prepare-recommended-action','recommendationId':'" + recommendationId + "','requestedBy':'ana',"
            + "'intendedCommand':{'type':'create-sales-order','debtorCode':'300-A001','description':'Follow-up','lines':[{'itemCode':'00001','qty':5,'unitPrice':2}]}}");
        Assert.Equal(new object[] { "draft", true, "sales.write" }, new[] { proposal["status"], proposal["requiresApproval"], proposal["permission"] });
        // Later calls identify the proposal by its id and payload hash together.
        string ids = "'actionProposalId':'" + proposal["actionProposalId"] + "','payloadHash':'" + proposal["payloadHash"] + "'";
        // Executing before approval fails with status 500.
        Assert.Contains("requires approval", (string)Execute("{'type':'execute-recommended-action'," + ids + "}", 500)["message"]);
        Assert.Equal("approved", Execute("{'type':'approve-recommended-action'," + ids + ",'actor':'boss'}")["status"]);

        // After approval by a second actor the command runs and its result is read back and
        // matched. The order then exists with the given description, and the recommendation moves
        // to action_executed.
        var executed = Execute("{'type':'execute-recommended-action'," + ids + "}");
        Assert.Equal(new object[] { true, "completed", true }, new[] { executed["ok"], executed["status"], executed["readBackMatched"] });
        // The command's own result is nested inside the action's result.
        string docNo = (string)Object(Object(executed, "result"), "result")["docNo"];
        Assert.Equal("Follow-up", Execute("{'type':'get-sales-order','docNo':'" + docNo + "'}")["description"]);
        Assert.Equal("completed", Execute("{'type':'read-recommended-action-result','actionProposalId':'" + proposal["actionProposalId"] + "'}")["status"]);
        Assert.Equal("action_executed", Object(Execute("{'type':'get-business-recommendation','recommendationId':'" + recommendationId + "'}"), "result")["status"]);
    }

    [Fact]
    public void ARefreshThatCannotBePlannedIsRefusedBeforeAnyReadAndAHeldLeaseAnswersBusy()
    {
        // Three plans that cannot run answer 400: document-linkage outside its allowed use, a
        // targeted run without dates, and a page size of 0. Status still reads never-run, so none
        // of them ran.
        Assert.Contains("document-linkage is available only", (string)Call("POST", "/ontology/refresh", "{'source':'document-linkage'}", 400)["message"]);
        Assert.Contains("require DateFrom and DateTo", (string)Call("POST", "/ontology/refresh", "{'refreshType':'targeted','source':'sales-invoice-lines'}", 400)["message"]);
        Assert.Contains("--page-size must be from 1 through 1000", (string)Call("POST", "/ontology/refresh", "{'pageSize':'0'}", 400)["message"]);
        Assert.Equal("never-run", Call("GET", "/ontology/status?companyId=acme")["freshness"]);

        // Another process's lease makes the run busy without reading; once released it runs.
        DateTime now = DateTime.UtcNow;
        // The lease is taken by another owner for ten minutes.
        using (OntologyStore store = Store()) Assert.True(store.TryAcquireRefreshLease("other-process", now, now.AddMinutes(10)));
        var busy = Refresh("{'source':'debtors'}");
        // A busy run maps to exit code 5 and writes nothing, so the store still holds no entities.
        Assert.Equal(new object[] { false, "busy", 5 }, new[] { busy["ok"], busy["status"], OntologyServiceHost.ExitCode(busy) });
        using (OntologyStore store = Store())
        {
            Assert.Equal(0L, store.Status()["entityCount"]);
            // Once the lease is released, the same refresh commits 2 debtor rows.
            store.ReleaseRefreshLease("other-process");
        }
        Assert.Equal(2m, Refresh("{'source':'debtors'}")["rowsCommitted"]);
    }

    [Fact]
    public void AnInitialRefreshWalksBackAYearAtATimeUntilAnEmptyYearAndSmallPagesFollowTheSourcesNextKey()
    {
        // 1250 days back lies before the first 36-month window but inside the year before it. The
        // sale a day ago is one invoice with three lines.
        Sale(1250, 70m);
        Sale(1, 10m, 20m, 30m);
        // The first 36 months give three one-line pages; the year before them the old sale; the
        // year before that nothing, which ends the walk.
        var initial = Refresh("{'refreshType':'initial','source':'sales-invoice-lines','pageSize':'1'}");
        // Four rows in all, three recent and one old, are committed over 5 pages.
        Assert.Equal(new object[] { "completed", 5m, 4m }, new[] { initial["status"], initial["pagesCommitted"], initial["rowsCommitted"] });
        // The first window runs from the day after today minus 36 months through today. Each
        // earlier window is the year ending the day before the previous start, so lastEnd is the
        // end of the third, empty window, which is where the cursor stops.
        DateTime firstStart = DateTime.UtcNow.Date.AddMonths(-36).AddDays(1);
        DateTime lastEnd = firstStart.AddDays(-1).AddYears(-1);
        using (OntologyStore store = Store())
        {
            Assert.Equal(4L, store.Status()["eventCount"]);
            OntologyRefreshCursor cursor = OntologyRefreshCursor.Decode(store.ReadSourceWatermark("refresh-v1:initial:sales-invoice-lines:account-book").WatermarkValue);
            Assert.True(cursor.HistoryExhausted && cursor.Complete && cursor.Promoted);
            Assert.Equal(new DateTime?[] { lastEnd.AddYears(-1).AddDays(1), lastEnd }, new[] { cursor.PeriodStart, cursor.PeriodEnd });
        }
        // A later initial run starts from that exhausted cursor and reads nothing again.
        Assert.Equal(0m, Refresh("{'refreshType':'initial','source':'sales-invoice-lines'}")["pagesCommitted"]);
    }

    [Fact]
    public void RevenueCountsEachLineOnceLeavesOutAVoidedInvoiceAndAveragesOverItsInvoices()
    {
        // The current lines are 40 + 60 for 300-A001 and 2 × 12.5 = 25 for 300-B001; the 500
        // invoice is voided.
        Sale(10, 40m, 60m);
        Execute("{'type':'void-sales-invoice','docNo':'" + Sale(11, 500m) + "'}");
        Execute("{'type':'create-sales-invoice','debtorCode':'300-B001','docDate':'" + Day(12) + "','lines':[{'itemCode':'00001','qty':2,'unitPrice':12.5}]}");
        // Only debtors and sales invoice lines are refreshed.
        Refresh("{'refreshType':'initial','source':'debtors,sales-invoice-lines'}");
        Func<string, decimal> current = code => Convert.ToDecimal(Rows(Execute("{'type':'read-sales-intelligence','metricCode':'" + code + "','fromUtc':'" + Day(300) + "'}")).Single()["value"], CultureInfo.InvariantCulture);
        // Revenue is 100 + 25 = 125, and quantity is 1 + 1 + 2 = 4. The average order is 125 over
        // 2 invoices = 62.5, and 0.8 equals 300-A001's 100 out of 125.
        Assert.Equal(new[] { 125m, 4m, 62.5m, 0.8m }, new[] { "sales.net_revenue", "sales.quantity", "sales.average_order_value", "sales.concentration" }.Select(current));
        // The voided line forms no customer-item edge either.
        using (OntologyStore store = Store())
            Assert.Equal(125m, store.Query("relationships", new Dictionary<string, object> { { "predicate", "purchased-item" } }).Sum(edge => Convert.ToDecimal(edge["amount_total"], CultureInfo.InvariantCulture)));
    }

    [Fact]
    public void ProjectLinesCountAsProjectRevenueAndPurchasesOnceTheBookKeepsProjects()
    {
        // The project exists before the lines tagged with it, and both lines count: sales of 3 × 2
        // = 6 and purchases of 4 × 1.5 = 6.
        Execute("{'type':'create-general-project','projectNo':'P1','description':'Fit-out'}");
        Execute("{'type':'create-sales-invoice','debtorCode':'300-A001','docDate':'" + Day(5) + "','lines':[{'itemCode':'00001','qty':3,'unitPrice':2,'projNo':'P1'}]}");
        Execute("{'type':'create-purchase-invoice','creditorCode':'400-A001','docDate':'" + Day(4) + "','lines':[{'itemCode':'00001','qty':4,'unitPrice':1.5,'projNo':'P1'}]}");
        Refresh("{'refreshType':'initial'}");
        Func<string, object> current = code => Rows(Execute("{'type':'read-project-intelligence','metricCode':'" + code + "','fromUtc':'" + Day(300) + "'}")).Single()["value"];
        Assert.Equal(new object[] { 6m, 6m }, new[] { current("project.revenue"), current("project.purchases") });
    }

    [Fact]
    public void ADeliveryOrderTransferredToAnInvoiceFormsAnOrderToCashCaseWithItsLinkAndReconciliation()
    {
        // The delivery order is dated 10 days back and its invoice 9, and only sales invoice lines
        // are refreshed.
        Execute("{'type':'create-delivery-order','debtorCode':'300-A001','docDate':'" + Day(10) + "','lines':[{'itemCode':'00001','qty':3,'unitPrice':2}]}");
        Execute("{'type':'transfer-delivery-order-to-sales-invoice','fromDocNo':'DO-000001','docDate':'" + Day(9) + "'}");
        Refresh("{'refreshType':'initial','source':'sales-invoice-lines'}");
        // The single case holds both documents, linked as fulfils, and lacks the sales order and
        // customer payment stages.
        var model = Execute("{'type':'read-company-workflow-model'}");
        IDictionary<string, object> order = Assert.Single(Rows(model));
        Assert.Equal(new object[] { "order-to-cash", "incomplete", "[\"DO-000001\",\"IV-000001\"]", "[\"customer_payment\",\"sales_order\"]" },
            new[] { order["workflow_type"], order["state"], order["document_ids_json"], order["missing_stages_json"] });
        IDictionary<string, object> link = Assert.Single(Rows(model, "documentLinks"));
        Assert.Equal(new object[] { "DO-000001", "IV-000001", "fulfils" }, new[] { link["source_document_id"], link["target_document_id"], link["link_type"] });
        // The delivery order's own lines are not a source, so its side cannot be reconciled.
        IDictionary<string, object> reconciliation = Assert.Single(Rows(Execute("{'type':'read-ontology-coverage'}")));
        Assert.Equal(new object[] { "DO-000001->IV-000001", "unavailable" }, new[] { reconciliation["entity_scope"], reconciliation["status"] });
        // A later sale of the company leaves the stored case as it was.
        Sale(0, 5m);
        // Only the new invoice is read by the daily run, and the case holding DO-000001 keeps its
        // state.
        Refresh("{'refreshType':'daily'}");
        Assert.Equal("incomplete", Rows(Execute("{'type':'read-company-workflow-model'}")).Single(row => ((string)row["document_ids_json"]).Contains("DO-000001"))["state"]);
    }

    [Fact]
    public void AFindingFollowsOnFromTheOneAnEarlierRefreshStored()
    {
        // The first refresh leaves the revenue finding as new.
        GrowingSalesRefreshed();
        Func<string> revenueFinding = () => (string)Rows(Execute("{'type':'list-business-findings','limit':500}")).Single(f => (string)f["finding_type"] == "metric_change:sales.net_revenue")["status"];
        Assert.Equal("new", revenueFinding());
        // A 500 sale today followed by a daily refresh moves the stored finding to worsening
        // instead of adding another, since Single would fail on two.
        Sale(0, 500m);
        Refresh("{'refreshType':'daily'}");
        Assert.Equal("worsening", revenueFinding());
    }

    /// <summary>
    /// A year of sales that grew from 50 a year before to 300 in six lines, refreshed through the
    /// service; the id of the revenue finding's recommendation.
    /// </summary>
    private string GrowingSalesRefreshed()
    {
        // The sale 400 days back gives the earlier period's 50. The current 300 is 40 + 60 from
        // CreateBusinessData plus 25 + 25 and 80 + 70 below.
        Sale(400, 50m);
        CreateBusinessData();
        Sale(30, 25m, 25m);
        Sale(40, 80m, 70m);
        Assert.Equal("completed", Refresh("{'refreshType':'initial'}")["status"]);
        // The id is computed from kind, company and finding key with the engine's StableId, so it
        // matches the one the refresh stored without having to be read back.
        return OntologyForecastEngine.StableId("recommendation", "acme", "metric_change:sales.net_revenue|company");
    }

    /// <summary>
    /// A sales invoice of one line per amount (one of each item), dated that many days ago.
    /// </summary>
    private string Sale(int daysAgo, params decimal[] amounts)
    {
        // Items cycle from 00001 to 00004 by line index, and each line has quantity 1 with the
        // amount as its invariant-form price. Sale(0, 40, 60) therefore writes 00001 at 40 and
        // 00002 at 60.
        string lines = string.Join(",", amounts.Select((amount, index) => "{'itemCode':'0000" + (index % 4 + 1) + "','qty':1,'unitPrice':" + amount.ToString(CultureInfo.InvariantCulture) + "}"));
        // Returns the new invoice's number, which the revenue test uses for its void.
        return (string)Execute("{'type':'create-sales-invoice','debtorCode':'300-A001','docDate':'" + Day(daysAgo) + "','lines':[" + lines + "]}")["docNo"];
    }

    /// <summary>
    /// One document of each family the sources read: sales and purchase invoices, AR and AP
    /// invoices, a stock receive, a journal entry and a project.
    /// </summary>
    private void CreateBusinessData()
    {
        // Dates run from 20 down to 9 days back, inside the 60-day ranges and 300-day reads used
        // above. The purchase invoice is 30 × 1.5 = 45, and the journal balances 50 against 50.
        Sale(20, 40m, 60m);
        Execute("{'type':'create-purchase-invoice','creditorCode':'400-A001','docDate':'" + Day(15) + "','lines':[{'itemCode':'00001','qty':30,'unitPrice':1.5}]}");
        Execute("{'type':'create-ar-invoice','debtorCode':'300-B001','docDate':'" + Day(12) + "','lines':[{'amount':'10.50','taxAmount':'0.63'}]}");
        Execute("{'type':'create-ap-invoice','creditorCode':'400-B001','supplierInvoiceNo':'B-9','docDate':'" + Day(11) + "','amount':'45'}");
        Execute("{'type':'create-stock-receive','location':'HQ','docDate':'" + Day(10) + "','lines':[{'itemCode':'00001','qty':'10','unitCost':'0.2'}]}");
        Execute("{'type':'create-journal-entry','docDate':'" + Day(9) + "','lines':[{'accountNo':'310-0000','dr':'50'},{'accountNo':'200-0000','cr':'50'}]}");
        Execute("{'type':'create-general-project','projectNo':'P1','description':'Fit-out'}");
    }
}
