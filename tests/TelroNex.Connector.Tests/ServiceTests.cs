/*
 * Runs the connector's local HTTP API in-process on a loopback port, with two companies, acme and
 * beta, configured through the ProgramRunner. Each test calls Start, which can first write a
 * local-api-config.json, and then sends requests through Call. Call returns the status code and
 * the parsed JSON body even for error statuses, and Get and Execute wrap it and assert the
 * expected status. Store opens a company's ontology store directly, so a test can seed rows before
 * the server starts or check what a command wrote. Dispose stops the server, if one was started,
 * before disposing the runner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

/// <summary>
/// The connector service: its routes on loopback, the ontology commands through POST /execute,
/// the authorization rules in front of them and the daily schedule.
/// </summary>
public sealed class ServiceTests : IDisposable
{
    /// <summary>
    /// AuthConfig stores only the SHA-256 hashes of these two tokens, so the plain values exist
    /// only here and in the Authorization headers the tests send.
    /// </summary>
    private const string ReaderToken = "reader-token-1";
    private const string OperatorToken = "operator-token-2";
    private readonly ProgramRunner runner = new ProgramRunner();
    /// <summary>
    /// Stays null in tests that never call Start, which is why Dispose checks it.
    /// </summary>
    private LocalApiServer server;
    private int port;

    public ServiceTests()
    {
        runner.Configure("acme");
        runner.Configure("beta");
    }

    public void Dispose()
    {
        if (server != null) server.Dispose();
        runner.Dispose();
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick an unused loopback port; the listener is stopped again so
    /// that the server can bind that port.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int free = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return free;
    }

    /// <summary>
    /// Produces lowercase hex with the dashes removed, so a 32-byte digest becomes 64 characters,
    /// the form AuthConfig writes into tokenSha256.
    /// </summary>
    private static string Sha256(string text)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// LocalApiConfig.Load reads the default path, so a config written just before is what the
    /// server uses; with no configJson, the path keeps whatever it already holds.
    /// </summary>
    private void Start(string configJson = null)
    {
        port = FreePort();
        if (configJson != null) runner.File("local-api-config.json", configJson);
        LocalApiConfig config = LocalApiConfig.Load(LocalApiConfig.DefaultPath);
        // The probed port always replaces the loaded one, so two tests never depend on a port
        // named in a config file.
        config.Port = port;
        server = new LocalApiServer(config);
        server.Start();
    }

    /// <summary>
    /// Builds two clients: bot is a reader limited to acme, given as a JSON array, and ops is an
    /// operator for acme and beta, given as one comma-separated string. Both forms of companyIds
    /// are therefore exercised.
    /// </summary>
    private string AuthConfig(int requestsPerMinute = 100)
    {
        return "{\"requireAuth\":true,\"requestsPerMinute\":" + requestsPerMinute + ",\"clients\":["
            + "{\"clientId\":\"bot\",\"tokenSha256\":\"" + Sha256(ReaderToken) + "\",\"role\":\"reader\",\"companyIds\":[\"acme\"]},"
            + "{\"clientId\":\"ops\",\"tokenSha256\":\"" + Sha256(OperatorToken) + "\",\"role\":\"operator\",\"companyIds\":\"acme,beta\"}]}";
    }

    /// <summary>
    /// A token, when given, is sent as a Bearer header, and a body, when given, is sent as UTF-8
    /// JSON.
    /// </summary>
    private int Call(string method, string path, string body, out Dictionary<string, object> json, string token = null)
    {
        var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
        request.Method = method;
        if (token != null) request.Headers["Authorization"] = "Bearer " + token;
        if (body != null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            request.ContentType = "application/json";
            using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
        }
        HttpWebResponse response;
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
        using (response)
        using (var reader = new StreamReader(response.GetResponseStream()))
        {
            // The asserts in this class compare numbers with decimals such as 2m, which shows that
            // the parser yields numbers as decimal.
            json = SimpleJsonParser.ParseObjectValues(reader.ReadToEnd());
            return (int)response.StatusCode;
        }
    }

    private Dictionary<string, object> Get(string path, int status = 200, string token = null)
    {
        Dictionary<string, object> json;
        Assert.Equal(status, Call("GET", path, null, out json, token));
        return json;
    }

    private Dictionary<string, object> Execute(string body, int status = 200, string token = null)
    {
        Dictionary<string, object> json;
        Assert.Equal(status, Call("POST", "/execute", body, out json, token));
        return json;
    }

    /// <summary>
    /// Initialize runs before the store is returned, so callers can read or upsert straight away.
    /// </summary>
    private static OntologyStore Store(string companyId)
    {
        var store = new OntologyStore(companyId, OntologyPaths.ResolveDatabasePath(companyId));
        store.Initialize();
        return store;
    }

    [Fact]
    public void CompaniesCapabilitiesAndOpenApiAnswerOnLoopback()
    {
        Start();
        var companies = Get("/companies");
        // With no auth required, every configured company is listed, and beta is expected as the
        // default.
        Assert.Equal(2m, companies["count"]);
        Assert.Equal("beta", companies["defaultCompanyId"]);

        var capabilities = Get("/capabilities?companyId=acme");
        Assert.Contains("read-ontology-status", (List<object>)capabilities["allowedCommands"]);
        Assert.Equal(false, ((IDictionary<string, object>)capabilities["usage"])["authRequired"]);

        var openApi = Get("/openapi.json");
        Assert.Equal("3.0.0", openApi["openapi"]);
        Assert.Contains("/execute", ((IDictionary<string, object>)openApi["paths"]).Keys);
        Assert.Equal("Not found", Get("/nowhere", 404)["message"]);
        // The audit log has recorded the earlier request for /openapi.json by the time it is read.
        Assert.Contains("\"path\":\"/openapi.json\"", File.ReadAllText(LocalApiConfig.AuditPath));
    }

    [Fact]
    public void HealthAndExecuteReachTheSdkLoginAndReportItsError()
    {
        Start();
        // The SDK install path is not present here, so health reaches the login and fails with 500
        // and the SDK's message.
        Assert.Contains("install path not found", (string)Get("/health?companyId=acme", 500)["message"]);
        var failed = Execute("{\"type\":\"read-debtors\",\"commandId\":\"h-1\",\"companyId\":\"acme\"}", 500);
        Assert.Equal("System.IO.DirectoryNotFoundException", failed["errorType"]);
        // The usage log records the command type even though the command failed.
        Assert.Contains("\"type\":\"read-debtors\"", File.ReadAllText(ConnectorServiceWorker.UsagePath));
    }

    [Fact]
    public void OntologyStatusAndCoverageReadTheCompanyStore()
    {
        Start();
        var status = Execute("{\"type\":\"read-ontology-status\",\"commandId\":\"o-1\",\"companyId\":\"acme\"}");
        Assert.Equal(true, status["ok"]);
        Assert.Equal("never-run", status["freshness"]);
        Assert.Equal("acme", ((IDictionary<string, object>)status["result"])["companyId"]);
        // With no companyId, the command runs against the default company, beta, whose store holds
        // no rows.
        var coverage = Execute("{\"type\":\"read-ontology-coverage\",\"commandId\":\"o-2\"}");
        Assert.Equal("beta", coverage["companyId"]);
        Assert.Empty((List<object>)coverage["rows"]);
        Assert.Equal("never-run", Get("/ontology/status?companyId=acme")["freshness"]);
    }

    [Fact]
    public void BusinessOverviewFindingsRecommendationsAndDecisionsUseStoredIntelligence()
    {
        // The store is seeded and disposed before the server starts, so the commands below read
        // these rows from the company's database.
        using (OntologyStore store = Store("acme"))
        {
            store.UpsertFinding(new OntologyFindingRecord { FindingId = "f-1", CompanyId = "acme", FindingType = "overdue_receivables", EntityScope = "debtor:300-A001", Severity = "high", Status = "open", DetectedUtc = DateTime.UtcNow, Confidence = 0.9, EvidenceIds = new List<string>(), Attributes = new Dictionary<string, object>() });
            store.UpsertRecommendation(new OntologyRecommendationRecord { RecommendationId = "r-1", CompanyId = "acme", RecommendationType = "collect_receivable", EntityScope = "debtor:300-A001", Status = "open", Priority = "high", CreatedUtc = DateTime.UtcNow, Confidence = 0.8, EvidenceIds = new List<string> { "f-1" }, Attributes = new Dictionary<string, object> { { "evidenceFingerprint", "fp-1" }, { "businessImpact", 1200m } } });
        }
        Start();
        Assert.Equal("f-1", ((IDictionary<string, object>)((List<object>)Execute("{\"type\":\"list-business-findings\",\"commandId\":\"b-1\",\"companyId\":\"acme\"}")["rows"])[0])["finding_id"]);
        Assert.Single((List<object>)Execute("{\"type\":\"list-business-recommendations\",\"commandId\":\"b-2\",\"companyId\":\"acme\"}")["rows"]);
        var overview = Execute("{\"type\":\"read-business-overview\",\"commandId\":\"b-3\",\"companyId\":\"acme\"}");
        Assert.Single((List<object>)overview["findings"]);
        Assert.Single((List<object>)overview["recommendations"]);

        // An operator-style decision on r-1 is written to the store and read back through a fresh
        // store below; an unknown recommendation id r-9 fails with 500 and a not-found message.
        var decision = Execute("{\"type\":\"record-recommendation-decision\",\"commandId\":\"b-4\",\"companyId\":\"acme\",\"recommendationId\":\"r-1\",\"decision\":\"accepted\",\"actor\":\"controller\"}");
        Assert.Equal(true, decision["ok"]);
        using (OntologyStore store = Store("acme"))
            Assert.Equal("accepted", Assert.Single(store.ReadRecommendationDecisions()).Decision);
        Assert.Contains("not found", (string)Execute("{\"type\":\"record-recommendation-decision\",\"commandId\":\"b-5\",\"companyId\":\"acme\",\"recommendationId\":\"r-9\",\"decision\":\"accepted\",\"actor\":\"controller\"}", 500)["message"]);
    }

    [Fact]
    public void OntologyCommandsKeepToTheCompanyPolicyAndState()
    {
        Start();
        // The policy is saved after the server has started, and the next request is already
        // refused with 403, so the policy is read for each request.
        CommandPolicy.SaveAllowedCommands("acme", "read-debtors");
        Assert.Equal(403, Call("POST", "/execute", "{\"type\":\"read-ontology-status\",\"commandId\":\"p-1\",\"companyId\":\"acme\"}", out var denied));
        Assert.Contains("not allowed", (string)denied["message"]);
        // The console marks beta inactive, and ontology commands for beta are then refused with
        // 403.
        runner.RunConsole("set-company-state", "--company", "beta", "--active", "false");
        Assert.Contains("inactive", (string)Execute("{\"type\":\"read-ontology-status\",\"commandId\":\"p-2\",\"companyId\":\"beta\"}", 403)["message"]);
    }

    [Fact]
    public void BearerTokensScopeCompaniesAndRoles()
    {
        Start(AuthConfig());
        // A missing token and an unknown token both get 401, with different reasons.
        Assert.Equal("bearer_token_required", Get("/companies", 401)["message"]);
        Assert.Equal("invalid_bearer_token", Get("/companies", 401, "wrong-token")["message"]);
        var companies = Get("/companies", 200, ReaderToken);
        // The reader is scoped to acme only, so it sees one company and acme becomes its default.
        Assert.Equal(1m, companies["count"]);
        Assert.Equal("acme", companies["defaultCompanyId"]);
        Assert.Equal(2m, Get("/companies", 200, OperatorToken)["count"]);
        Assert.Equal("company_not_allowed", Get("/capabilities?companyId=beta", 403, ReaderToken)["message"]);
        Assert.Equal(true, Execute("{\"type\":\"read-ontology-status\",\"commandId\":\"a-1\",\"companyId\":\"acme\"}", 200, ReaderToken)["ok"]);
        Dictionary<string, object> refused;
        // Refresh needs the operator role; naming a read command in the body, as on the next
        // request, does not lower that requirement.
        Assert.Equal(403, Call("POST", "/ontology/refresh", "{\"companyId\":\"acme\"}", out refused, ReaderToken));
        Assert.Equal("operator_role_required", refused["message"]);
        Assert.Equal(403, Call("POST", "/ontology/refresh", "{\"type\":\"read-ontology-status\",\"companyId\":\"acme\"}", out refused, ReaderToken));
        // The reader's read commands run, though not named read-; with no company named, the
        // default company beta is checked.
        Assert.Contains("install path not found", (string)Execute("{\"type\":\"list-tax-codes\",\"commandId\":\"a-2\",\"companyId\":\"acme\"}", 500, ReaderToken)["message"]);
        Assert.Equal("company_not_allowed", Get("/ontology/status", 403, ReaderToken)["message"]);
        Assert.Equal("company_not_allowed", Execute("{\"type\":\"read-debtors\",\"commandId\":\"a-3\"}", 403, ReaderToken)["message"]);
        // Refused requests are audited with their reason.
        Assert.Contains("\"reason\":\"invalid_bearer_token\"", File.ReadAllText(LocalApiConfig.AuditPath));
    }

    [Fact]
    public void ARepeatedCommandIdAndABurstPastTheLimitAreRefused()
    {
        // With a limit of 3 per minute for ops: the first execute counts 1, the replayed one 2
        // even though it gets 409, the first GET 3, and the second GET is the fourth and gets 429.
        Start(AuthConfig(3));
        Execute("{\"type\":\"read-ontology-status\",\"commandId\":\"same\",\"companyId\":\"acme\"}", 200, OperatorToken);
        Assert.Equal("replayed_command_id", Execute("{\"type\":\"read-ontology-status\",\"commandId\":\"same\",\"companyId\":\"acme\"}", 409, OperatorToken)["message"]);
        Get("/companies", 200, OperatorToken);
        Assert.Equal("rate_limited", Get("/companies", 429, OperatorToken)["message"]);
        // The limit is counted per client.
        Get("/companies", 200, ReaderToken);
        // Without a trusted proxy, a made-up X-Forwarded-For neither starts a fresh count nor is audited.
        var config = LocalApiConfig.Loopback();
        config.RequestsPerMinute = 1;
        var authorizer = new LocalApiAuthorizer(config, new LocalApiRateLimiter(), new LocalApiReplayGuard());
        var first = new LocalApiRequestContext { Method = "GET", Path = "/companies", RemoteIp = "127.0.0.1", ForwardedForIp = "10.0.0.1" };
        Assert.True(authorizer.Authorize(first).Allowed);
        // The authorizer blanks the forwarded address in the context it was given.
        Assert.Equal("", first.ForwardedForIp);
        Assert.Equal("rate_limited", authorizer.Authorize(new LocalApiRequestContext { Method = "GET", Path = "/companies", RemoteIp = "127.0.0.1", ForwardedForIp = "10.0.0.2" }).Reason);
    }

    [Fact]
    public void ARefusedConfigurationNeverListens()
    {
        // A non-loopback bind is refused on its own; with auth and a trusted HTTPS proxy it is
        // still refused until at least one client grant exists.
        var lan = LocalApiConfig.Loopback();
        lan.BindAddress = "0.0.0.0";
        Assert.Contains("non-loopback", lan.ValidateForStart().Reason);
        lan.RequireAuth = true;
        lan.RequireTrustedHttpsProxy = true;
        Assert.Contains("at least one client", lan.ValidateForStart().Reason);
        lan.Clients.Add(new LocalApiClientGrant { ClientId = "bot", TokenSha256 = Sha256("t"), Role = "reader" });
        Assert.True(lan.ValidateForStart().Ok);

        int free = FreePort();
        lan.Port = free;
        // This address cannot be parsed, so Start throws InvalidOperationException although the
        // config passed ValidateForStart.
        lan.BindAddress = "10.0.0.500";
        Assert.Throws<InvalidOperationException>(() => new LocalApiServer(lan).Start());
        Assert.True(LocalApiConfig.Loopback().ValidateForStart().Ok);
        // A missing config file falls back to the loopback defaults.
        Assert.Equal("127.0.0.1", LocalApiConfig.Load(Path.Combine(runner.Folder, "missing.json")).BindAddress);
        runner.File("local-api-config.json", "{\"port\":70000}");
        // An out-of-range port makes the service program exit with code 2 and the range message on
        // its error output.
        Assert.Equal(2, runner.Run(typeof(ConnectorServiceProgram)));
        Assert.Contains("port must be from 1 through 65535", runner.Error);
    }

    [Fact]
    public void TheDailyScheduleReadsItsLocalTimeAndRefusesABadValue()
    {
        try
        {
            // An hour of 25 is not a valid HH:mm time, so both the host and the service program
            // refuse it; the finally block clears the variable for the other tests.
            Environment.SetEnvironmentVariable("TELRONEX_ONTOLOGY_REFRESH_LOCAL_TIME", "25:00");
            using (var host = new OntologyServiceHost())
                Assert.Contains("HH:mm", Assert.Throws<ArgumentException>(() => host.Start()).Message);
            Assert.Equal(2, runner.Run(typeof(ConnectorServiceProgram)));
            Environment.SetEnvironmentVariable("TELRONEX_ONTOLOGY_REFRESH_LOCAL_TIME", "06:30");
            Assert.Equal("06:30", new OntologyServiceHost().Status("acme")["scheduleLocalTime"]);
            // A schedule time of 06:30 that is reached exactly moves to the next day, while one
            // minute earlier, at 06:29, gives the same day.
            Assert.Equal(new DateTime(2026, 3, 2, 6, 30, 0), OntologyServiceHost.NextOccurrence(new DateTime(2026, 3, 1, 6, 30, 0), TimeSpan.FromHours(6.5)));
            Assert.Equal(new DateTime(2026, 3, 1, 6, 30, 0), OntologyServiceHost.NextOccurrence(new DateTime(2026, 3, 1, 6, 29, 0), TimeSpan.FromHours(6.5)));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TELRONEX_ONTOLOGY_REFRESH_LOCAL_TIME", null);
        }
    }
}
