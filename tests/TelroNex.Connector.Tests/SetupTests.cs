/*
 * Drives SetupWizardProgram through the ProgramRunner, passing command-line modes and reading the
 * JSON it writes to its output or error stream. Effects are then checked through ConnectorConfig,
 * CommandPolicy and CloudRelayConfig. The constructor points TELRONEX_CLOUD_CONFIG_PATH at a file
 * in the runner's folder so that cloud relay settings land there, and Dispose clears the variable
 * again. Exit code 0 means success and 1 a refused or failed mode. The last test runs the built
 * self-extracting setup under mono and checks the package folders it leaves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// The setup wizard's command-line modes, run through SetupWizardProgram.Main, and the
/// self-extracting setup run as a user starts it.
/// </summary>
public sealed class SetupTests : IDisposable
{
    private readonly ProgramRunner runner = new ProgramRunner();

    public SetupTests()
    {
        Environment.SetEnvironmentVariable("TELRONEX_CLOUD_CONFIG_PATH", Path.Combine(runner.Folder, "cloud-relay-config.json"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TELRONEX_CLOUD_CONFIG_PATH", null);
        runner.Dispose();
    }

    private int Wizard(params string[] args)
    {
        return runner.Run(typeof(SetupWizardProgram), args);
    }

    /// <summary>
    /// The company name is passed as given: for Acme, the saved id is acme while the database keeps
    /// DB_Acme.
    /// </summary>
    private void Save(string company)
    {
        Assert.Equal(0, Wizard("--save", "--company", company, "--server", "sql01", "--database", "DB_" + company, "--user", "ADMIN", "--password", "pw"));
    }

    [Fact]
    public void SaveStoresTheCompanyWithADefaultPolicy()
    {
        Save("Acme");
        var json = runner.OutJson();
        Assert.Equal("acme", json["companyId"]);
        Assert.Equal(true, json["saved"]);
        Assert.Equal("DB_Acme", ConnectorConfig.Load(runner.ConfigPath, "acme").Database);
        Assert.Contains("create-sales-invoice", CommandPolicy.GetAllowedCommands("acme"));
        // A save without --database fails with exit code 1 and names the missing argument.
        Assert.Equal(1, Wizard("--save", "--company", "acme", "--server", "sql01"));
        Assert.Contains("Missing required argument: --database", runner.Error);
    }

    [Fact]
    public void ImportSavesRowsAndRefusesANonCsvFile()
    {
        // Row two sets makeDefault, which makes south the default, and its active value of false
        // is kept.
        string csv = runner.File("books.csv", "companyId,database,server,user,password,active,makeDefault\nnorth,DB1,sql01,ADMIN,pw,true,\nsouth,DB2,sql01,ADMIN,pw,false,true\n");
        Assert.Equal(0, Wizard("--import", "--file", csv));
        Assert.Equal(2m, runner.OutJson()["imported"]);
        Assert.Equal("south", ConnectorConfig.DefaultCompanyId(runner.ConfigPath));
        Assert.False(ConnectorConfig.Load(runner.ConfigPath, "south").Active);

        // The content begins with the ZIP file signature, as a workbook would, so the .csv name
        // does not get it imported and the error JSON reports InvalidDataException.
        string workbook = runner.File("book.csv", "PK\u0003\u0004");
        Assert.Equal(1, Wizard("--import", "--file", workbook));
        Assert.Equal("System.IO.InvalidDataException", runner.OutJsonOf(runner.Error)["errorType"]);
    }

    [Fact]
    public void ImportRulesMatchTheConsole()
    {
        // With no header row, the first column is the company id; a1 and A1 count as duplicates,
        // and nothing from the file is saved.
        string duplicates = runner.File("dupes.csv", "a1,DB1,sql01,ADMIN,pw\nA1,DB2,sql01,ADMIN,pw\n");
        Assert.Equal(1, Wizard("--import", "--file", duplicates));
        Assert.Contains("Duplicate companyId", runner.Error);
        Assert.Empty(ConnectorConfig.ListCompanies(runner.ConfigPath));

        string partial = runner.File("partial.csv", "one,DB1,sql01,ADMIN,pw\ntwo,DB2\n");
        Assert.Equal(1, Wizard("--import", "--file", partial));
        Assert.Contains("CSV line 2 is missing server, user, or password", runner.Error);
        Assert.Equal("one", Assert.Single(ConnectorConfig.ListCompanies(runner.ConfigPath)).CompanyId);
        // Values given on the command line fill the missing fields, so two is saved with server
        // sql02.
        Assert.Equal(0, Wizard("--import", "--file", partial, "--server", "sql02", "--user", "ADMIN", "--password", "pw"));
        Assert.Equal("sql02", ConnectorConfig.Load(runner.ConfigPath, "two").Server);
    }

    [Fact]
    public void ExportWritesTheTemplate()
    {
        Save("acme");
        string csv = Path.Combine(runner.Folder, "export", "books.csv");
        Assert.Equal(0, Wizard("--export", "--out", csv));
        Assert.Equal(1m, runner.OutJson()["exported"]);
        // The exported row holds the saved company id, database and server.
        Assert.Contains("acme,DB_acme,sql01,,,,,true,true", File.ReadAllText(csv));
    }

    [Fact]
    public void ImportCloudConfigStoresTheConnectorKeyEncrypted()
    {
        // The key is stored encrypted: it does not appear in the written file, but ApiKey returns
        // it in plain form.
        string portal = runner.File("portal.json", "{\"cloudBaseUrl\":\"https://relay.test\",\"connectorId\":\"conn-7\",\"connectorKey\":\"k-secret-9\"}");
        Assert.Equal(0, Wizard("--import-cloud-config", "--file", portal));
        var json = runner.OutJson();
        Assert.Equal("conn-7", json["connectorId"]);
        Assert.Equal(true, json["enabled"]);
        Assert.DoesNotContain("k-secret-9", File.ReadAllText(CloudRelayConfig.DefaultPath));
        CloudRelayConfig stored = CloudRelayConfig.Load();
        Assert.Equal("k-secret-9", stored.ApiKey());
        Assert.True(CloudRelayConfig.IsEnabled());

        // Importing the same file again with --enabled no turns the relay off.
        Assert.Equal(0, Wizard("--import-cloud-config", "--file", portal, "--enabled", "no"));
        Assert.False(CloudRelayConfig.IsEnabled());
        string incomplete = runner.File("incomplete.json", "{\"cloudBaseUrl\":\"https://relay.test\",\"connectorId\":\"conn-7\"}");
        Assert.Equal(1, Wizard("--import-cloud-config", "--file", incomplete));
        Assert.Contains("Missing cloud relay config value: connectorKey", runner.Error);
    }

    [Fact]
    public void SetStateAndPoliciesChangeTheCompany()
    {
        Save("acme");
        Assert.Equal(0, Wizard("--set-state", "--company", "acme", "--active", "false"));
        Assert.Equal(false, runner.OutJson()["active"]);
        Assert.Equal(0, Wizard("--set-policy", "--company", "acme", "--allow", "read-items,read-debtors"));
        Assert.Equal("read-items,read-debtors", runner.OutJson()["allowedCommands"]);
        Assert.Equal(0, Wizard("--set-policy-preset", "--company", "acme", "--preset", "stock"));
        var json = runner.OutJson();
        Assert.Equal("stock", json["preset"]);
        Assert.Contains("create-stock-adjustment", (string)json["allowedCommands"]);
        Assert.Equal(1, Wizard("--set-policy-preset", "--company", "acme", "--preset", "nothing"));
        Assert.Contains("Unknown policy preset", runner.Error);
    }

    [Fact]
    public void TestAndHealthReachTheSdkLogin()
    {
        // Without the SDK install, the test fails at the login, and no setup-test-config-* files
        // are left behind in the base directory.
        Assert.Equal(1, Wizard("--test", "--server", "sql01", "--database", "DB1", "--user", "ADMIN", "--password", "pw"));
        Assert.Contains("install path not found", runner.Error);
        Assert.Empty(Directory.GetFileSystemEntries(AppDomain.CurrentDomain.BaseDirectory, "setup-test-config-*"));
        Save("acme");
        Assert.Equal(1, Wizard("--health", "--company", "acme"));
        Assert.Equal("System.IO.DirectoryNotFoundException", runner.OutJsonOf(runner.Error)["errorType"]);
        Assert.Equal(1, Wizard("--bogus"));
        Assert.Contains("Unknown mode", runner.Error);
    }

    [Fact]
    public void FullCheckPassesTheServiceOnlyWhenItsStatusFileSaysRunningAndOk()
    {
        // ServiceRunning is true only when the status file has ok true and phase running; when the
        // file is missing, it is false.
        string path = Path.Combine(LocalApiConfig.ServiceFolder, "service-status.json");
        Directory.CreateDirectory(LocalApiConfig.ServiceFolder);
        File.WriteAllText(path, "{\"ok\":false,\"phase\":\"running\"}");
        Assert.False(SetupWizardProgram.ServiceRunning(LocalApiConfig.ReadServiceStatus()));
        File.WriteAllText(path, "{\"ok\":true,\"phase\":\"running\"}");
        Assert.True(SetupWizardProgram.ServiceRunning(LocalApiConfig.ReadServiceStatus()));
        File.Delete(path);
        Assert.False(SetupWizardProgram.ServiceRunning(LocalApiConfig.ReadServiceStatus()));
    }

    [Fact]
    public void DiscoverDatabasesReportsItsConnectionError()
    {
        // Port 1 on loopback is not expected to answer, so the mode fails with exit code 1 and
        // reports ok false on its error output.
        Assert.Equal(1, Wizard("--discover-databases", "--server", "127.0.0.1,1", "--sql-user", "sa", "--sql-password", "pw"));
        Assert.Equal(false, runner.OutJsonOf(runner.Error)["ok"]);
    }

    [Fact]
    public void SelfExtractingSetupUnpacksThePayloadRemovesOlderPackagesAndStartsTheLauncher()
    {
        // The tests run from tests/<project>/bin/<Configuration>/net48; the programs sit in bin/<Configuration>.
        string testFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // From .../bin/<Configuration>/net48, five levels up is the repository root, and the
        // configuration name comes from the parent folder, giving root/bin/<Configuration>.
        string bin = Path.GetFullPath(Path.Combine(testFolder, "..", "..", "..", "..", "..", "bin", Path.GetFileName(Path.GetDirectoryName(testFolder))));
        string packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelroNexConnector", "packages");
        // A folder named with 14 digits is expected to be removed as an older package, while a
        // folder named differently must survive.
        string older = Path.Combine(packages, "20200101000000");
        string other = Path.Combine(packages, "keep-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(older);
        Directory.CreateDirectory(other);
        // This snapshot lets the new package be found as the only folder that was not present
        // before the run.
        var before = Directory.GetDirectories(packages);
        try
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "TelroNexConnectorSetup.exe") + "\"") { UseShellExecute = false };
            using (Process setup = Process.Start(start))
            {
                // Waits up to 120000 ms, two minutes, for the setup to finish.
                Assert.True(setup.WaitForExit(120000));
                // The wizard without arguments needs WPF; its JSON error becomes the setup's exit code.
                Assert.Equal(1, setup.ExitCode);
            }
            Assert.False(Directory.Exists(older));
            Assert.True(Directory.Exists(other));
            string unpacked = Assert.Single(Directory.GetDirectories(packages).Except(before));
            // The unpacked package is named with 14 digits, the same form as the older package
            // removed above.
            Assert.Matches("^[0-9]{14}$", Path.GetFileName(unpacked));
            foreach (string program in new[] { "TelroNexConnectorSetupLauncher.exe", "TelroNex.Connector.Console.exe", "TelroNex.Connector.Service.exe", "TelroNex.Connector.Core.dll", "SQLite.Interop.dll" })
                Assert.True(File.Exists(Path.Combine(unpacked, program)), program);
            // The payload archive itself must not be left in the unpacked folder.
            Assert.False(File.Exists(Path.Combine(unpacked, "payload.zip")));
            Directory.Delete(unpacked, true);
        }
        finally
        {
            Directory.Delete(other, true);
        }
    }
}
