/*
 * Runs each console job end to end through ProgramRunner.RunConsole and checks four things: the
 * exit code, stdout parsed by OutJson, stderr text, and the config or policy state left behind. In
 * every case here success is 0 and refusal is 2. Numbers in parsed output are decimals, which is
 * why counts compare with values like 1m. Companies and Company pull the companies array, or one
 * entry of it, from the output of the companies, doctor and support-bundle jobs. runner.Configure
 * sets up a company before the tests that need one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

/// <summary>
/// One test a console job, run through Program.Main with a scratch config file.
/// </summary>
public sealed class ConsoleJobTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each Fact, so each test has its own scratch folder and config
    /// through this runner.
    /// </summary>
    private readonly ProgramRunner runner = new ProgramRunner();

    public void Dispose()
    {
        runner.Dispose();
    }

    /// <summary>
    /// Throws if the output lacks a companies member or it is not a list, which fails the test.
    /// </summary>
    private static List<object> Companies(Dictionary<string, object> json)
    {
        return (List<object>)json["companies"];
    }

    /// <summary>
    /// Entries are cast to IDictionary; the index must be within the company count.
    /// </summary>
    private static IDictionary<string, object> Company(Dictionary<string, object> json, int index)
    {
        return (IDictionary<string, object>)Companies(json)[index];
    }

    [Fact]
    public void HelpVersionAndUnknownCommand()
    {
        // Help exits 0 and lists the import-companies job.
        Assert.Equal(0, runner.RunConsole("--help"));
        Assert.Contains("import-companies", runner.Out);
        Assert.Equal(0, runner.RunConsole("--version"));
        // The version text is compared exactly after trimming.
        Assert.Equal("TelroNex Connector Console Phase 1", runner.Out.Trim());
        // An unknown command is exit 2 with the command named on stderr.
        Assert.Equal(2, runner.RunConsole("frobnicate"));
        Assert.Contains("Unknown command: frobnicate", runner.Error);
    }

    [Fact]
    public void ConfigureThenCompaniesListsTheCompanyWithoutItsPassword()
    {
        // The id " Acme " is trimmed and lowercased, so the output reports acme.
        Assert.Equal(0, runner.RunConsole("configure", "--company", " Acme ", "--server", "sql01", "--database", "AED_ACME", "--user", "ADMIN", "--password", "s3cret!"));
        Assert.Equal("acme", runner.OutJson()["companyId"]);
        // Every file under the scratch folder is scanned, so the plain password must not appear in
        // any stored text.
        foreach (string file in Directory.GetFiles(runner.Folder, "*", SearchOption.AllDirectories))
            Assert.DoesNotContain("s3cret!", File.ReadAllText(file));

        Assert.Equal(0, runner.RunConsole("companies"));
        var json = runner.OutJson();
        // The count parses as decimal 1m, not int.
        Assert.Equal(1m, json["count"]);
        Assert.Equal("acme", json["defaultCompanyId"]);
        Assert.Equal("AED_ACME", Company(json, 0)["database"]);
        // The stored password still decrypts to the value given to configure.
        Assert.Equal("s3cret!", ConnectorConfig.Load(runner.ConfigPath, "acme").UnprotectPassword());
    }

    [Fact]
    public void ConfigureRefusesAMissingOption()
    {
        // database is not given, so the job exits 2 naming it and creates no config file.
        Assert.Equal(2, runner.RunConsole("configure", "--company", "acme", "--server", "sql01"));
        Assert.Contains("database", runner.Error);
        Assert.False(File.Exists(runner.ConfigPath));
    }

    [Fact]
    public void SetCompanyStateDeactivatesAndReactivates()
    {
        runner.Configure("acme");
        // The output echoes the new active value, and the companies listing shows it as stored.
        Assert.Equal(0, runner.RunConsole("set-company-state", "--company", "acme", "--active", "false"));
        Assert.Equal(false, runner.OutJson()["active"]);
        runner.RunConsole("companies");
        Assert.Equal(false, Company(runner.OutJson(), 0)["active"]);
        // "yes" is accepted as true.
        Assert.Equal(0, runner.RunConsole("set-company-state", "--company", "acme", "--active", "yes"));
        Assert.Equal(true, runner.OutJson()["active"]);
        // An id with no saved company is exit 2 with an Unknown companyId message.
        Assert.Equal(2, runner.RunConsole("set-company-state", "--company", "nobody", "--active", "true"));
        Assert.Contains("Unknown companyId: nobody", runner.Error);
    }

    [Fact]
    public void RemoveCompanyMovesTheDefaultToTheNextCompany()
    {
        // After first is removed, the default is expected to land on second.
        runner.Configure("first");
        runner.Configure("second");
        Assert.Equal(0, runner.RunConsole("remove-company", "--company", "first"));
        Assert.Equal(true, runner.OutJson()["removed"]);
        runner.RunConsole("companies");
        var json = runner.OutJson();
        Assert.Equal(1m, json["count"]);
        Assert.Equal("second", json["defaultCompanyId"]);
        // Removing an id that is already gone still exits 0, but reports removed as false.
        Assert.Equal(0, runner.RunConsole("remove-company", "--company", "first"));
        Assert.Equal(false, runner.OutJson()["removed"]);
    }

    [Fact]
    public void ImportCompaniesSavesEachRowAndItsDefault()
    {
        // The # line is skipped, and the header maps columns by name. Quoted fields lose their
        // quotes and keep an inner comma ("DB, SOUTH"). "South" is stored as south.
        string csv = runner.File("books.csv",
            "# two books\n" +
            "companyId,database,server,user,password,sqlUser,sqlPassword,active,makeDefault\n" +
            "north,DB_NORTH,sql01,ADMIN,pw1,,,true,false\n" +
            "\"South\",\"DB, SOUTH\",sql02,ADMIN,pw2,sa,sqlpw,false,true\n");
        Assert.Equal(0, runner.RunConsole("import-companies", "--file", csv));
        Assert.Equal(2m, runner.OutJson()["imported"]);

        runner.RunConsole("companies");
        var json = runner.OutJson();
        // The south row's makeDefault true makes it the default even though north comes first.
        Assert.Equal("south", json["defaultCompanyId"]);
        ConnectorConfig south = ConnectorConfig.Load(runner.ConfigPath, "south");
        Assert.Equal("DB, SOUTH", south.Database);
        Assert.False(south.Active);
        // Both passwords are stored and the SQL one decrypts back to sqlpw.
        Assert.Equal("sqlpw", south.UnprotectSqlPassword());
        Assert.True(ConnectorConfig.Load(runner.ConfigPath, "north").Active);
    }

    [Fact]
    public void ImportCompaniesRefusesAZipFileAndDuplicateIdsWithoutSavingAnything()
    {
        // Content that opens like a zip archive is refused as not CSV text, even with a .csv name.
        string zip = runner.File("book.csv", "PK\u0003\u0004 not really text");
        Assert.Equal(2, runner.RunConsole("import-companies", "--file", zip));
        Assert.Contains("not a CSV text file", runner.Error);

        // ALPHA repeats alpha ignoring case. The whole import fails and the count stays 0, so
        // unlike a missing-field failure, no earlier row is saved.
        string duplicates = runner.File("dupes.csv", "alpha,DB1,sql01,ADMIN,pw\nbeta,DB2,sql01,ADMIN,pw\nALPHA,DB3,sql01,ADMIN,pw\n");
        Assert.Equal(2, runner.RunConsole("import-companies", "--file", duplicates));
        Assert.Contains("alpha", runner.Error);
        runner.RunConsole("companies");
        Assert.Equal(0m, runner.OutJson()["count"]);
    }

    [Fact]
    public void ExportCompaniesWritesATemplateThatImportsBackWithDefaults()
    {
        runner.Configure("acme");
        runner.Configure("beta");
        runner.RunConsole("set-company-state", "--company", "beta", "--active", "false");
        // The out subfolder does not exist yet; export still exits 0 and writes there.
        string csv = Path.Combine(runner.Folder, "out", "books.csv");
        Assert.Equal(0, runner.RunConsole("export-companies", "--out", csv));
        Assert.Equal(2m, runner.OutJson()["exported"]);
        string text = File.ReadAllText(csv);
        // Export leaves user, password, sqlUser and sqlPassword blank; the last two columns carry
        // active and makeDefault, here false and true for beta.
        Assert.Contains("acme,DB_acme,sql01,,,,,true,false", text);
        Assert.Contains("beta,DB_beta,sql01,,,,,false,true", text);
        Assert.DoesNotContain("secret", text);

        runner.RunConsole("remove-company", "--company", "acme");
        runner.RunConsole("remove-company", "--company", "beta");
        // The blank user and password columns are filled from --user and --password, and the
        // exported flags bring beta back as default and inactive.
        Assert.Equal(0, runner.RunConsole("import-companies", "--file", csv, "--user", "ADMIN", "--password", "pw"));
        runner.RunConsole("companies");
        var json = runner.OutJson();
        Assert.Equal(2m, json["count"]);
        Assert.Equal("beta", json["defaultCompanyId"]);
        Assert.False(ConnectorConfig.Load(runner.ConfigPath, "beta").Active);
    }

    [Fact]
    public void PolicyStoresTheAllowListNormalized()
    {
        runner.Configure("acme");
        // Entries are trimmed and the repeated read-items is dropped, keeping first-seen order.
        Assert.Equal(0, runner.RunConsole("policy", "--company", "acme", "--allow", " read-items , read-debtors,read-items"));
        Assert.Equal("read-items,read-debtors", CommandPolicy.GetAllowedCommands("acme"));
        CommandPolicy.EnsureAllowed("acme", "read-debtors");
        // Commands outside the saved list throw UnauthorizedAccessException.
        Assert.Throws<UnauthorizedAccessException>(() => CommandPolicy.EnsureAllowed("acme", "create-sales-invoice"));
    }

    [Fact]
    public void PolicyPresetsListAndApply()
    {
        Assert.Equal(0, runner.RunConsole("policy-presets"));
        // Presets are listed as one comma-joined string in this order.
        Assert.Equal("read-only,ai-safe,sales,purchase,stock,accounting,full-write", runner.OutJson()["presets"]);

        runner.Configure("acme");
        // The preset name " Read-Only " is trimmed and lowercased to read-only.
        Assert.Equal(0, runner.RunConsole("policy-preset", "--company", "acme", "--preset", " Read-Only "));
        var json = runner.OutJson();
        Assert.Equal("read-only", json["preset"]);
        string allowed = (string)json["allowedCommands"];
        Assert.Contains("read-debtors", allowed);
        Assert.DoesNotContain("create-sales-invoice", allowed);
        // The count is cast to decimal to match the parsed JSON number.
        Assert.Equal((decimal)allowed.Split(',').Length, json["allowedCommandCount"]);

        // An unknown preset name is exit 2.
        Assert.Equal(2, runner.RunConsole("policy-preset", "--company", "acme", "--preset", "everything"));
        Assert.Contains("Unknown policy preset", runner.Error);
    }

    [Fact]
    public void DoctorReportsCompaniesAndTheMissingInstallWithoutLogin()
    {
        runner.Configure("acme");
        // doctor exits 0 and reports the missing install path on stdout, not as a failure.
        Assert.Equal(0, runner.RunConsole("doctor"));
        var json = runner.OutJson();
        Assert.Contains("install path not found", runner.Out);
        var check = Company(json, 0);
        Assert.Equal("acme", check["companyId"]);
        // A fresh company has the full-write set by default, hence more than 100 policy commands.
        Assert.Equal(true, check["loginOk"]);
        Assert.True((decimal)check["policyCommands"] > 100);
    }

    [Fact]
    public void SupportBundleWritesCompaniesAndPoliciesWithoutSecrets()
    {
        runner.Configure("acme");
        string bundle = Path.Combine(runner.Folder, "support", "bundle.json");
        // The support folder is created for the bundle; the bundle is valid JSON for
        // SimpleJsonParser.
        Assert.Equal(0, runner.RunConsole("support-bundle", "--out", bundle));
        string text = File.ReadAllText(bundle);
        var json = SimpleJsonParser.ParseObjectValues(text);
        Assert.Equal("acme", Company(json, 0)["companyId"]);
        // One policy entry for the one configured company.
        Assert.Single((List<object>)json["policies"]);
        Assert.DoesNotContain("secret", text);
        // Neither secrets nor the encryptedPassword field name reach the bundle.
        Assert.DoesNotContain("encryptedPassword", text);
    }

    [Fact]
    public void HealthReportsTheMissingInstallPath()
    {
        runner.Configure("acme");
        // health fails with exit 2, writes the reason to stderr and leaves stdout empty.
        Assert.Equal(2, runner.RunConsole("health"));
        Assert.Contains("install path not found", runner.Error);
        Assert.Equal("", runner.Out);
    }

    [Fact]
    public void ExecuteReportsTheMissingInstallPathAsJson()
    {
        runner.Configure("acme");
        string command = runner.File("cmd.json", "{\"commandId\":\"c-1\",\"type\":\"read-debtors\",\"companyId\":\"acme\"}");
        Assert.Equal(2, runner.RunConsole("execute", "--file", command));
        // The error on stderr is itself JSON and carries the commandId c-1 from the command file.
        var error = SimpleJsonParser.ParseObjectValues(runner.Error.Trim());
        Assert.Contains("install path not found", runner.Error);
        Assert.Equal("c-1", error["commandId"]);
    }

    [Fact]
    public void ExecuteRefusesAnInactiveCompanyBeforeCompanyDiscovery()
    {
        runner.Configure("acme");
        runner.RunConsole("set-company-state", "--company", "acme", "--active", "false");
        // The command names no companyId, and the only configured company, acme, is inactive, so
        // execute refuses before discovery runs.
        string command = runner.File("cmd.json", "{\"commandId\":\"c-2\",\"type\":\"run-company-discovery\"}");
        Assert.Equal(2, runner.RunConsole("execute", "--file", command));
        Assert.Contains("Company is inactive", runner.Error);
    }

    [Fact]
    public void DiscoverDatabasesReportsItsConnectionError()
    {
        Assert.Equal(2, runner.RunConsole("discover-databases", "--server", "127.0.0.1,1", "--sql-user", "sa", "--sql-password", "pw"));
        Assert.NotEqual("", runner.Error.Trim());
        Assert.Equal("", runner.Out);
    }
}
