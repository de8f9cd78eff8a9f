using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

// The console, the config path variable and the policy folder are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs a program's Main as a user would start it, with its own scratch config file, and keeps
/// what it printed.
/// </summary>
internal sealed class ProgramRunner : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "telronex-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string previousConfigPath = Environment.GetEnvironmentVariable("TELRONEX_CONNECTOR_CONFIG_PATH");

    public ProgramRunner()
    {
        Directory.CreateDirectory(Folder);
        // Policies and stored results sit beside the test assembly, so each test starts without them.
        foreach (string shared in new[] { CommandPolicy.DefaultRoot, IdempotencyStore.DefaultRoot })
            if (Directory.Exists(shared)) Directory.Delete(shared, true);
        Environment.SetEnvironmentVariable("TELRONEX_CONNECTOR_CONFIG_PATH", ConfigPath);
        Environment.SetEnvironmentVariable("TELRONEX_ACCOUNTING_PATH", Path.Combine(Folder, "no-install"));
        Environment.SetEnvironmentVariable("TELRONEX_ONTOLOGY_TEST_ROOT", Path.Combine(Folder, "ontology"));
        Environment.SetEnvironmentVariable("TELRONEX_LOCAL_API_CONFIG_PATH", Path.Combine(Folder, "local-api-config.json"));
    }

    public string ConfigPath { get { return Path.Combine(Folder, "connector-config.json"); } }
    public string Out { get; private set; }
    public string Error { get; private set; }

    public string File(string name, string text)
    {
        string path = Path.Combine(Folder, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public int Run(Type program, params string[] args)
    {
        TextWriter oldOut = Console.Out, oldError = Console.Error;
        var output = new StringWriter();
        var error = new StringWriter();
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            MethodInfo main = program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            return (int)main.Invoke(null, new object[] { args });
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
            Out = output.ToString();
            Error = error.ToString();
        }
    }

    public int RunConsole(params string[] args)
    {
        return Run(typeof(Program), args);
    }

    public Dictionary<string, object> OutJson()
    {
        return OutJsonOf(Out);
    }

    public Dictionary<string, object> OutJsonOf(string printed)
    {
        return SimpleJsonParser.ParseObjectValues(printed.Trim());
    }

    public void Configure(string company)
    {
        Assert.Equal(0, RunConsole("configure", "--company", company, "--server", "sql01", "--database", "DB_" + company, "--user", "ADMIN", "--password", "secret"));
    }

    /// <summary>
    /// Points the connector at the SDK stand-in that the build puts in bin/&lt;Configuration&gt;/telronex-standin,
    /// with its account books in this runner's folder, and configures company acme on book ACME.
    /// </summary>
    public void UseStandIn()
    {
        string testFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        Environment.SetEnvironmentVariable("TELRONEX_ACCOUNTING_PATH", Path.GetFullPath(Path.Combine(testFolder, "..", "..", "..", "..", "..", "bin", Path.GetFileName(Path.GetDirectoryName(testFolder)), "telronex-standin")));
        Environment.SetEnvironmentVariable("TELRONEX_STANDIN_DATA_PATH", Path.Combine(Folder, "books"));
        Assert.Equal(0, RunConsole("configure", "--company", "acme", "--server", "local", "--database", "ACME", "--user", "ADMIN", "--password", "admin"));
    }

    /// <summary>
    /// Runs one command through the console's execute and returns what it printed, from stdout
    /// when it exits 0 and from stderr otherwise.
    /// </summary>
    public Dictionary<string, object> Execute(string json, int exitCode = 0)
    {
        Assert.Equal(exitCode, RunConsole("execute", "--file", File("command-" + Guid.NewGuid().ToString("N") + ".json", json)));
        return OutJsonOf(exitCode == 0 ? Out : Error);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TELRONEX_CONNECTOR_CONFIG_PATH", previousConfigPath);
        Environment.SetEnvironmentVariable("TELRONEX_ACCOUNTING_PATH", null);
        Environment.SetEnvironmentVariable("TELRONEX_ONTOLOGY_TEST_ROOT", null);
        Environment.SetEnvironmentVariable("TELRONEX_LOCAL_API_CONFIG_PATH", null);
        Environment.SetEnvironmentVariable("TELRONEX_STANDIN_DATA_PATH", null);
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
