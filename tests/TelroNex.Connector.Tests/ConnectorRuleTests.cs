/*
 * Checks the connector's rules by calling ConnectorConfig, CommandPolicy, JsonWriter and
 * SimpleJsonParser directly, and runs CSV import through ProgramRunner.RunConsole, whose exit
 * code, Error text and ConfigPath file the assertions read. Each test works through its own
 * runner. CommandPolicy calls take only a company id, not a path, so each test picks its own ids
 * such as trimmed or older. A fresh GUID id makes sure no stored policy exists for that company.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Xunit;

/// <summary>
/// The rules the console jobs rest on: CSV import checks, policy presets and allow-lists, config
/// load/save and company state, and the JSON the connector writes and reads back.
/// </summary>
public sealed class ConnectorRuleTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each Fact, so every test gets its own runner and
    /// config path.
    /// </summary>
    private readonly ProgramRunner runner = new ProgramRunner();

    /// <summary>
    /// xUnit calls Dispose after each test, and Dispose hands cleanup to the runner.
    /// </summary>
    public void Dispose()
    {
        runner.Dispose();
    }

    [Fact]
    public void CsvImportReadsHeaderlessRowsByPositionAndKeepsRowsBeforeAFailingLine()
    {
        // Three headerless rows: the first two have all eight positional columns, and the third
        // has only id and database.
        string csv = runner.File("books.csv", "one,DB1,sql01,ADMIN,pw,,,false\ntwo,DB2,sql01,ADMIN,pw,,,true\nthree,DB3\n");
        Assert.Equal(2, runner.RunConsole("import-companies", "--file", csv));
        // Import exits 2 at the third line, yet the two complete rows before it are still saved,
        // as the count of 2 below confirms.
        Assert.Contains("CSV line 3 is missing server, user, or password", runner.Error);
        // Without a header the active column is not read, and the makeDefault column picks two.
        Assert.True(ConnectorConfig.Load(runner.ConfigPath, "one").Active);
        Assert.Equal("two", ConnectorConfig.DefaultCompanyId(runner.ConfigPath));
        Assert.Equal(2, ConnectorConfig.ListCompanies(runner.ConfigPath).Count);
    }

    [Fact]
    public void CsvImportFillsBlankColumnsFromTheCommandLineAndRejectsBadIds()
    {
        // The header names only companyId and database, so the missing server, user and password
        // come from --server, --user and --password; sql09 is expected to be stored.
        string csv = runner.File("books.csv", "companyId,database\nacme,DB1\n");
        Assert.Equal(0, runner.RunConsole("import-companies", "--file", csv, "--server", "sql09", "--user", "ADMIN", "--password", "pw"));
        Assert.Equal("sql09", ConnectorConfig.Load(runner.ConfigPath, "acme").Server);

        // The space in "acme corp" breaks the companyId character rule, so the whole import is
        // refused with exit 2.
        string bad = runner.File("bad.csv", "acme corp,DB1,sql01,ADMIN,pw\n");
        Assert.Equal(2, runner.RunConsole("import-companies", "--file", bad));
        Assert.Contains("companyId may only contain", runner.Error);
        // A path to a file that does not exist is also exit 2, with its own message.
        Assert.Equal(2, runner.RunConsole("import-companies", "--file", Path.Combine(runner.Folder, "missing.csv")));
        Assert.Contains("Import file was not found", runner.Error);
    }

    [Fact]
    public void PresetsAreSupersetsOfTheReadSetAndOnlyFullWriteHoldsControlledCommands()
    {
        // read-only is the base set: every preset in the loop must contain it, and ai-safe must
        // produce the identical string.
        var readOnly = new HashSet<string>(CommandPolicy.CommandsForPublicPreset("read-only").Split(','));
        Assert.Equal(CommandPolicy.CommandsForPublicPreset("read-only"), CommandPolicy.CommandsForPublicPreset("ai-safe"));
        foreach (string preset in new[] { "sales", "purchase", "stock", "accounting", "full-write" })
        {
            var commands = new HashSet<string>(CommandPolicy.CommandsForPublicPreset(preset).Split(','));
            Assert.Subset(commands, readOnly);
            // Comparing against the bool ties membership to the name: true only for full-write and
            // false for the other four presets, for both controlled commands.
            Assert.Equal(preset == "full-write", commands.Contains("execute-recommended-action"));
            Assert.Equal(preset == "full-write", commands.Contains("create-account-book"));
        }
        // sales and purchase differ at least in create-sales-invoice.
        Assert.Contains("create-sales-invoice", CommandPolicy.CommandsForPublicPreset("sales").Split(','));
        Assert.DoesNotContain("create-sales-invoice", CommandPolicy.CommandsForPublicPreset("purchase").Split(','));
    }

    [Fact]
    public void AllowListsAreExactAndAReadSetPolicyIsToppedUpButATrimmedOneIsNot()
    {
        // The stored list holds lowercase read-debtors, and EnsureAllowed with READ-DEBTORS
        // throws, so command matching is case-sensitive.
        CommandPolicy.SaveAllowedCommands("trimmed", "read-debtors");
        Assert.Throws<UnauthorizedAccessException>(() => CommandPolicy.EnsureAllowed("trimmed", "READ-DEBTORS"));
        // Unlike the read-set list below, this one-command list reads back exactly as saved, with
        // nothing added.
        Assert.Equal("read-debtors", CommandPolicy.GetAllowedCommands("trimmed"));

        // A company without a policy file gets the full-write set.
        Assert.Equal(CommandPolicy.CommandsForPublicPreset("full-write"), CommandPolicy.GetAllowedCommands("new-company-" + Guid.NewGuid().ToString("N")));

        string readSet = CommandPolicy.CommandsForPublicPreset("read-only");
        // This is the read set without read-company-profile. On load it is returned with
        // ",read-company-profile" appended after the saved commands.
        string older = readSet.Replace(",read-company-profile", "");
        CommandPolicy.SaveAllowedCommands("older", older);
        string loaded = CommandPolicy.GetAllowedCommands("older");
        Assert.StartsWith(older + ",", loaded);
        Assert.EndsWith(",read-company-profile", loaded);
        // EnsureDefaultPolicy leaves the existing policy as it is, so the topped-up list is
        // unchanged.
        CommandPolicy.EnsureDefaultPolicy("older");
        Assert.Equal(loaded, CommandPolicy.GetAllowedCommands("older"));
    }

    [Fact]
    public void ConfigSaveLoadsBackByIdAndReadsALegacySingleCompanyFile()
    {
        // The longer Save overload also stores SQL user, SQL password and install path; its last
        // argument false keeps acme from being the default.
        ConnectorConfig.Save(runner.ConfigPath, "acme", "sql01", "DB1", "ADMIN", "pw", "sa", "sqlpw", "/opt/telronex", DataProtectionScope.CurrentUser, false);
        // The shorter overload ends with true, which makes beta the company that Load without an
        // id resolves to.
        ConnectorConfig.Save(runner.ConfigPath, "beta", "sql02", "DB2", "ADMIN", "pw2", DataProtectionScope.LocalMachine, true);
        // Id lookup ignores case: ACME finds acme.
        ConnectorConfig acme = ConnectorConfig.Load(runner.ConfigPath, "ACME");
        Assert.Equal("/opt/telronex", acme.TelroNexInstallPath);
        Assert.True(acme.HasSqlCredentials());
        Assert.Equal("beta", ConnectorConfig.Load(runner.ConfigPath).CompanyId);
        Assert.Equal("pw2", ConnectorConfig.Load(runner.ConfigPath).UnprotectPassword());
        // An unknown id throws InvalidDataException instead of returning nothing.
        Assert.Throws<InvalidDataException>(() => ConnectorConfig.Load(runner.ConfigPath, "gamma"));

        // A flat file with no companies list is read as one company whose id is default; the
        // string "false" for active is read as false.
        string legacy = runner.File("legacy.json", "{\"server\":\"sql03\",\"database\":\"DB3\",\"user\":\"ADMIN\",\"encryptedPassword\":\"\",\"active\":\"false\"}");
        ConnectorConfig old = ConnectorConfig.Load(legacy);
        Assert.Equal("default", old.CompanyId);
        Assert.False(old.Active);
        Assert.Equal("sql03", Assert.Single(ConnectorConfig.ListCompanies(legacy)).Server);
        // A legacy file holding only server is rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => ConnectorConfig.Load(runner.File("broken.json", "{\"server\":\"sql03\"}")));
    }

    [Fact]
    public void CompanyStateIsKeptPerCompanyAndRemovalOfTheLastCompanyClearsTheDefault()
    {
        ConnectorConfig.Save(runner.ConfigPath, "acme", "sql01", "DB1", "ADMIN", "pw", DataProtectionScope.CurrentUser, true);
        ConnectorConfig.Save(runner.ConfigPath, "beta", "sql01", "DB2", "ADMIN", "pw", DataProtectionScope.CurrentUser, false);
        // Turning beta off leaves acme's active flag alone.
        ConnectorConfig.SetCompanyActive(runner.ConfigPath, "beta", false);
        Assert.True(ConnectorConfig.Load(runner.ConfigPath, "acme").Active);
        Assert.False(ConnectorConfig.Load(runner.ConfigPath, "beta").Active);
        // RemoveCompany returns true for each existing id. Once the last one is gone,
        // DefaultCompanyId is empty and Load without an id throws.
        Assert.True(ConnectorConfig.RemoveCompany(runner.ConfigPath, "acme"));
        Assert.True(ConnectorConfig.RemoveCompany(runner.ConfigPath, "beta"));
        Assert.Equal("", ConnectorConfig.DefaultCompanyId(runner.ConfigPath));
        Assert.Throws<InvalidDataException>(() => ConnectorConfig.Load(runner.ConfigPath));
    }

    [Fact]
    public void JsonWrittenByTheConnectorReadsBackTheSame()
    {
        // The ordinal SortedDictionary fixes the key order a, b, c, which the exact string
        // comparison below depends on.
        var sorted = new SortedDictionary<string, object>(StringComparer.Ordinal)
        {
            { "b", new object[] { 1, 2.5m, true, null } },
            { "a", "line\n\"quoted\" \\ \u0001 ü" },
            { "c", new Dictionary<string, object> { { "when", new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) } } }
        };
        string json = JsonWriter.Write(sorted);
        Assert.Equal("{\"a\":\"line\\n\\\"quoted\\\" \\\\ \\u0001 ü\",\"b\":[1,2.5,true,null],\"c\":{\"when\":\"2026-01-02T03:04:05.0000000Z\"}}", json);
        // Whitespace around the object is accepted, and back["A"] finding key a shows the parsed
        // dictionary looks up keys ignoring case.
        var back = SimpleJsonParser.ParseObjectValues(" " + json + " ");
        Assert.Equal(sorted["a"], back["A"]);
        // Numbers come back as decimal, so int 1 returns as 1m, and arrays come back as
        // List<object>.
        Assert.Equal(new List<object> { 1m, 2.5m, true, null }, back["b"]);
        // Writing the parsed values again reproduces the same text, nested object included.
        Assert.Equal(json, JsonWriter.Write(back));
        // ParseObject, unlike ParseObjectValues, yields string values, so JSON true becomes the
        // text "true".
        Assert.Equal("true", SimpleJsonParser.ParseObject("{\"flag\":true,\"n\":-1.5e2,\"x\":null}")["flag"]);
        // A trailing comma and a top-level array both throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => SimpleJsonParser.ParseObjectValues("{\"a\":1,}"));
        Assert.Throws<InvalidDataException>(() => SimpleJsonParser.ParseObjectValues("[1]"));
    }
}
