using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

/// <summary>
/// The connector's jobs on the SDK stand-in, run as the programs join the client: the console's
/// execute, the wizard's modes and the service's routes.
/// </summary>
public sealed class StandInTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own runner, set up by the
    /// constructor and released by Dispose.
    /// </summary>
    private readonly ProgramRunner runner = new ProgramRunner();

    public StandInTests()
    {
        runner.UseStandIn();
    }

    public void Dispose()
    {
        runner.Dispose();
    }

    /// <summary>
    /// Fails the test with an exception if the result has no "data" entry or the entry is not a
    /// list.
    /// </summary>
    private static List<object> Rows(IDictionary<string, object> result)
    {
        return (List<object>)result["data"];
    }

    /// <summary>
    /// The index is zero-based into the "data" list, and each row must itself be a dictionary.
    /// </summary>
    private static IDictionary<string, object> Row(IDictionary<string, object> result, int index)
    {
        return (IDictionary<string, object>)Rows(result)[index];
    }

    [Fact]
    public void LoginChecksTheUserInEveryProgram()
    {
        Assert.Equal(0, runner.RunConsole("health"));
        Assert.Equal(true, runner.OutJson()["login"]);
        Assert.Equal(0, runner.RunConsole("doctor", "--login", "true"));
        Assert.Equal(true, runner.OutJson()["loginOk"]);
        Assert.Equal(0, runner.Run(typeof(SetupWizardProgram), "--test", "--server", "local", "--database", "ACME", "--user", "admin", "--password", "admin"));
        Assert.Equal(0, runner.Run(typeof(SetupWizardProgram), "--health", "--company", "acme"));
        Assert.Equal("ACME", runner.OutJson()["database"]);

        // The configure command itself returns 0 even though the password is wrong, because the
        // credentials are stored without a login check.
        Assert.Equal(0, runner.RunConsole("configure", "--company", "intruder", "--server", "local", "--database", "ACME", "--user", "ADMIN", "--password", "guess"));
        // A failed login makes the console health check exit with 2 and write the SDK's false
        // login result to the error stream.
        Assert.Equal(2, runner.RunConsole("health", "--company", "intruder"));
        Assert.Contains("UserSession.Login returned false", runner.Error);
        Assert.Equal(0, runner.RunConsole("doctor", "--login", "true"));
        Assert.Equal(false, runner.OutJson()["loginOk"]);
        // The wizard signals a failed test login with exit code 1, not the console's 2.
        Assert.Equal(1, runner.Run(typeof(SetupWizardProgram), "--test", "--server", "local", "--database", "ACME", "--user", "nobody", "--password", "admin"));
    }

    [Fact]
    public void CompanyProfileContextAndCommandGuidanceReadTheBook()
    {
        var profile = runner.Execute("{\"type\":\"read-company-profile\",\"commandId\":\"c-1\"}");
        Assert.Equal("Stand-in Trading", profile["companyName"]);
        Assert.Equal("Profile", profile["source"]);
        var context = runner.Execute("{\"type\":\"read-company-ai-context\",\"commandId\":\"c-2\"}");
        Assert.Equal(true, context["ok"]);
        Assert.Equal("Stand-in Trading", ((IDictionary<string, object>)context["companyProfile"])["companyName"]);
        Assert.Equal("v1", runner.Execute("{\"type\":\"read-field-catalog\",\"commandId\":\"c-3\"}")["catalogVersion"]);

        // With no accNo in the payload the command is reported as not ready to save instead of
        // failing outright.
        var validation = runner.Execute("{\"type\":\"validate-command\",\"commandId\":\"c-4\",\"targetType\":\"create-debtor\",\"payload\":{\"companyName\":\"No Code\"}}");
        Assert.Equal(false, validation["readyToSave"]);
        // Suggestions come back for the target type even with no payload given.
        Assert.NotEmpty((List<object>)runner.Execute("{\"type\":\"suggest-command-fixes\",\"commandId\":\"c-5\",\"targetType\":\"create-debtor\"}")["suggestions"]);
        Assert.Equal(true, runner.Execute("{\"type\":\"explain-command-error\",\"commandId\":\"c-6\",\"message\":\"UserSession.Login returned false\"}")["ok"]);
    }

    [Fact]
    public void TheServiceRunsCompanyDiscoveryAndHealthOnTheBook()
    {
        // Binding a listener to port 0 lets the OS choose a free port; the listener is stopped
        // before the server binds that port.
        var config = LocalApiConfig.Loopback();
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        config.Port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using (var server = new LocalApiServer(config))
        using (var web = new System.Net.WebClient())
        {
            server.Start();
            string baseUrl = "http://127.0.0.1:" + config.Port;
            // The company is chosen per request through the companyId query value.
            Assert.Equal(true, runner.OutJsonOf(web.DownloadString(baseUrl + "/health?companyId=acme"))["login"]);
            // WebClient.UploadString sends a POST, so discovery goes through the same command JSON
            // that Execute uses.
            var discovery = runner.OutJsonOf(web.UploadString(baseUrl + "/execute", "{\"type\":\"run-company-discovery\",\"commandId\":\"d-1\",\"companyId\":\"acme\"}"));
            Assert.Equal("Stand-in Trading", discovery["companyName"]);
            var counts = (IDictionary<string, object>)discovery["masterDataCounts"];
            // Counts are decimals because the JSON reader yields decimal for numbers, hence the
            // casts here and the m suffixes elsewhere.
            Assert.True((decimal)counts["debtors"] >= 2);
            Assert.True((decimal)counts["items"] >= 2);
        }
    }

    [Fact]
    public void DebtorsAndCreditorsAreCreatedUpdatedAndReadBack()
    {
        Assert.Equal(2m, runner.Execute("{\"type\":\"read-debtors\",\"commandId\":\"m-1\"}")["rows"]);
        var created = runner.Execute("{\"type\":\"create-debtor\",\"commandId\":\"m-2\",\"accNo\":\"300-C001\",\"companyName\":\"Cahaya Sdn Bhd\",\"creditLimit\":\"7500.50\",\"contacts\":[{\"name\":\"Gina\",\"emailAddress\":\"gina@cahaya.example\"}]}");
        Assert.Equal(true, created["ok"]);
        var detail = runner.Execute("{\"type\":\"get-debtor-detail\",\"commandId\":\"m-3\",\"accNo\":\"300-C001\"}");
        Assert.Contains("Cahaya Sdn Bhd", JsonWriter.Write(detail));
        Assert.Contains("Gina", JsonWriter.Write(detail));
        Assert.Equal(true, runner.Execute("{\"type\":\"update-debtor\",\"commandId\":\"m-4\",\"accNo\":\"300-C001\",\"companyName\":\"Cahaya Berhad\"}")["ok"]);
        // This command takes the code as debtorCode while the detail and update commands take
        // accNo.
        var credit = runner.Execute("{\"type\":\"get-debtor-credit-control\",\"commandId\":\"m-5\",\"debtorCode\":\"300-C001\"}");
        Assert.Equal("Cahaya Berhad", credit["companyName"]);
        // The two updates each name a single field; the read-back shows the phone-only update
        // leaves ControlAccount at 300-1000.
        runner.Execute("{\"type\":\"update-debtor\",\"commandId\":\"m-5a\",\"accNo\":\"300-C001\",\"controlAccount\":\"300-1000\"}");
        runner.Execute("{\"type\":\"update-debtor\",\"commandId\":\"m-5b\",\"accNo\":\"300-C001\",\"phone1\":\"03-7777 0000\"}");
        Assert.Contains("\"ControlAccount\":\"300-1000\"", JsonWriter.Write(runner.Execute("{\"type\":\"get-debtor-detail\",\"commandId\":\"m-5c\",\"accNo\":\"300-C001\"}")));
        Assert.Equal(3m, runner.Execute("{\"type\":\"read-debtors\",\"commandId\":\"m-6\"}")["rows"]);
        Assert.Contains("debtor was not found: 300-NOPE", (string)runner.Execute("{\"type\":\"update-debtor\",\"commandId\":\"m-7\",\"accNo\":\"300-NOPE\",\"companyName\":\"X\"}", 2)["message"]);
        Assert.Contains("Missing command value: accNo", (string)runner.Execute("{\"type\":\"create-creditor\",\"commandId\":\"m-8\",\"companyName\":\"No Code\"}", 2)["message"]);

        Assert.Equal(true, runner.Execute("{\"type\":\"create-creditor\",\"commandId\":\"m-9\",\"accNo\":\"400-C001\",\"companyName\":\"Pembekal Jaya\"}")["ok"]);
        Assert.Equal(true, runner.Execute("{\"type\":\"update-creditor\",\"commandId\":\"m-10\",\"accNo\":\"400-C001\",\"phone1\":\"03-5555 0000\"}")["ok"]);
        Assert.Contains("03-5555 0000", JsonWriter.Write(runner.Execute("{\"type\":\"get-creditor-detail\",\"commandId\":\"m-11\",\"creditorCode\":\"400-C001\"}")));
        // Like debtors, the book starts with two creditors, so one create yields 3.
        Assert.Equal(3m, runner.Execute("{\"type\":\"read-creditors\",\"commandId\":\"m-12\"}")["rows"]);
    }

    [Fact]
    public void ItemsBomsAndStockReadsUseTheBooksItems()
    {
        Assert.Equal(4m, runner.Execute("{\"type\":\"read-items\",\"commandId\":\"i-1\"}")["rows"]);
        Assert.Equal(true, runner.Execute("{\"type\":\"create-item\",\"commandId\":\"i-2\",\"itemCode\":\"W100\",\"description\":\"Washer\",\"uom\":\"PCS\",\"uom2\":\"BOX\",\"rate2\":\"50\"}")["ok"]);
        var item = JsonWriter.Write(runner.Execute("{\"type\":\"get-stock-item-detail\",\"commandId\":\"i-3\",\"itemCode\":\"W100\"}"));
        Assert.Contains("Washer", item);
        Assert.Contains("BOX", item);
        Assert.Equal(true, runner.Execute("{\"type\":\"update-item\",\"commandId\":\"i-4\",\"itemCode\":\"W100\",\"description\":\"Steel washer\"}")["ok"]);
        Assert.Equal(5m, runner.Execute("{\"type\":\"read-items-all\",\"commandId\":\"i-5\",\"search\":\"\"}")["rows"]);
        // The export is filtered by itemCode, so row 0 is W100 and shows the description set by
        // the update.
        Assert.Equal("Steel washer", Row(runner.Execute("{\"type\":\"export-items\",\"commandId\":\"i-6\",\"itemCode\":\"W100\"}"), 0)["Description"]);
        Assert.Contains("Item code already exists: 00001", (string)runner.Execute("{\"type\":\"create-item\",\"commandId\":\"i-7\",\"itemCode\":\"00001\",\"description\":\"Again\"}", 2)["message"]);
        Assert.Contains("stock item was not found: NOPE", (string)runner.Execute("{\"type\":\"get-stock-item-detail\",\"commandId\":\"i-8\",\"itemCode\":\"NOPE\"}", 2)["message"]);

        Assert.Equal(true, runner.Execute("{\"type\":\"validate-item-bom\",\"commandId\":\"b-1\",\"itemCode\":\"W100\",\"subItemCode\":\"00001\",\"qty\":\"2\"}")["ok"]);
        Assert.Equal(true, runner.Execute("{\"type\":\"create-item-bom\",\"commandId\":\"b-2\",\"itemCode\":\"W100\",\"subItemCode\":\"00001\",\"qty\":\"2\"}")["ok"]);
        // Updating with a sub-item not yet in the BOM adds it, since the BOM JSON then contains
        // both 00001 and 00002.
        Assert.Equal(true, runner.Execute("{\"type\":\"update-item-bom\",\"commandId\":\"b-3\",\"itemCode\":\"W100\",\"subItemCode\":\"00002\",\"qty\":\"3\"}")["ok"]);
        var bom = JsonWriter.Write(runner.Execute("{\"type\":\"get-item-bom\",\"commandId\":\"b-4\",\"itemCode\":\"W100\"}"));
        Assert.Contains("00001", bom);
        Assert.Contains("00002", bom);
        Assert.Contains("W100", JsonWriter.Write(runner.Execute("{\"type\":\"list-bom-items\",\"commandId\":\"b-5\"}")));
        Assert.Contains("Sub-item was not found: NOPE", (string)runner.Execute("{\"type\":\"update-item-bom\",\"commandId\":\"b-6\",\"itemCode\":\"W100\",\"subItemCode\":\"NOPE\"}", 2)["message"]);

        Assert.Equal(2m, runner.Execute("{\"type\":\"read-locations\",\"commandId\":\"s-1\"}")["rows"]);
        var balance = runner.Execute("{\"type\":\"stock-balance\",\"commandId\":\"s-2\",\"itemCode\":\"00001\"}");
        Assert.Contains("HQ", JsonWriter.Write(balance));
        var movement = runner.Execute("{\"type\":\"read-stock-movement\",\"commandId\":\"s-3\",\"fromDate\":\"2026-01-01\"}");
        // Movement since the given date comes back as a single table of at least four rows.
        Assert.Equal(1m, movement["tables"]);
        Assert.True((decimal)movement["rows"] >= 4);
    }

    [Fact]
    public void DefaultAccountsAndPaymentMethodsComeFromTheBookSettings()
    {
        var accounts = runner.Execute("{\"type\":\"read-default-accounts\",\"commandId\":\"a-1\"}");
        Assert.Equal("500-0000", accounts["saleAccNo"]);
        Assert.Equal("610-0000", accounts["purchaseAccNo"]);
        var methods = runner.Execute("{\"type\":\"read-payment-methods\",\"commandId\":\"a-2\"}");
        // Payment methods keep their book order: CASH first, then a method posting to 310-0000.
        Assert.Equal("CASH", Row(methods, 0)["PaymentMethod"]);
        Assert.Equal("310-0000", Row(methods, 1)["AccNo"]);
    }

    [Fact]
    public void TheExecutorValidatesBulkCreatesCachesAndRefusesByPolicyAndState()
    {
        // validateOnly checks the debtor without saving it, which the failed lookup on the next
        // line confirms.
        var preflight = runner.Execute("{\"type\":\"create-debtor\",\"commandId\":\"r-1\",\"accNo\":\"300-V001\",\"companyName\":\"Only Checked\",\"validateOnly\":true}");
        Assert.Equal(true, preflight["validateOnly"]);
        Assert.Contains("debtor was not found", (string)runner.Execute("{\"type\":\"get-debtor-credit-control\",\"commandId\":\"r-2\",\"accNo\":\"300-V001\"}", 2)["message"]);

        // The middle record lacks accNo; the other two are still created, so ok is false while
        // success counts 2.
        var bulk = runner.Execute("{\"type\":\"bulk-create-debtors\",\"commandId\":\"r-3\",\"records\":[{\"accNo\":\"300-D001\",\"companyName\":\"Dua\"},{\"companyName\":\"No Code\"},{\"accNo\":\"300-D002\",\"companyName\":\"Tiga\"}]}");
        Assert.Equal(false, bulk["ok"]);
        Assert.Equal(2m, bulk["success"]);
        // Per-record results keep input order, so index 1 holds the error for the record without a
        // code.
        Assert.Equal("Missing command value: accNo", ((IDictionary<string, object>)((List<object>)bulk["rows"])[1])["message"]);
        // The externalIds are single punctuation characters; reading back 300-E002 shows such
        // values do not stop a record being saved.
        runner.Execute("{\"type\":\"bulk-create-debtors\",\"commandId\":\"r-3a\",\"records\":[{\"accNo\":\"300-E001\",\"companyName\":\"Satu\",\"externalId\":\"#\"},{\"accNo\":\"300-E002\",\"companyName\":\"Lima\",\"externalId\":\"/\"}]}");
        Assert.Equal("Lima", runner.Execute("{\"type\":\"get-debtor-credit-control\",\"commandId\":\"r-3b\",\"debtorCode\":\"300-E002\"}")["companyName"]);

        var first = runner.Execute("{\"type\":\"read-debtors\",\"commandId\":\"r-4\"}");
        Assert.Equal(true, runner.Execute("{\"type\":\"create-debtor\",\"commandId\":\"r-5\",\"accNo\":\"300-D003\",\"companyName\":\"Empat\"}")["ok"]);
        var replay = runner.Execute("{\"type\":\"read-debtors\",\"commandId\":\"r-4\"}");
        Assert.Equal(true, replay["idempotentReplay"]);
        Assert.Equal(first["rows"], replay["rows"]);

        // The stored SQL password goes only to the config's own server.
        Assert.Equal(0, runner.RunConsole("configure", "--company", "acme", "--server", "local", "--database", "ACME", "--user", "ADMIN", "--password", "admin", "--sql-user", "sa", "--sql-password", "stored"));
        // Naming a different server without an sqlPassword is refused, because the stored one is
        // not sent there.
        Assert.Contains("requires sqlPassword", (string)runner.Execute("{\"type\":\"create-account-book\",\"commandId\":\"r-5a\",\"confirm\":true,\"server\":\"elsewhere\",\"databaseName\":\"NEW_BOOK\",\"companyName\":\"New Book\"}", 2)["message"]);

        // After this, the allow list holds only read-debtors, so any other command type is refused
        // by policy.
        Assert.Equal(0, runner.RunConsole("policy", "--company", "acme", "--allow", "read-debtors"));
        Assert.Contains("not allowed", (string)runner.Execute("{\"type\":\"read-creditors\",\"commandId\":\"r-6\"}", 2)["message"]);
        // An inactive company is refused even for read-debtors, which the policy still allows.
        Assert.Equal(0, runner.RunConsole("set-company-state", "--company", "acme", "--active", "false"));
        Assert.Contains("inactive", (string)runner.Execute("{\"type\":\"read-debtors\",\"commandId\":\"r-7\"}", 2)["message"]);
    }
}
