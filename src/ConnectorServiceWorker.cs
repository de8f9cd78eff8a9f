using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

/// <summary>
/// What the local API does for each route, the same way the console does it: health and commands
/// log in to TelroNex for one company and log out again, ontology commands run on the company's
/// ontology store through the service's OntologyServiceHost.
/// </summary>
internal static class ConnectorServiceWorker
{
    private static readonly object UsageSync = new object();

    /// <summary>
    /// Set by the service's start; a host without a timer serves ontology commands until then.
    /// </summary>
    public static OntologyServiceHost Ontology = new OntologyServiceHost();

    public static string UsagePath
    {
        get { return Path.Combine(LocalApiConfig.ServiceFolder, "local-usage.jsonl"); }
    }

    /// <summary>
    /// A null companyId checks the default company.
    /// </summary>
    public static IDictionary<string, object> HealthOnce(string companyId)
    {
        TelroNexSdkClient client = null;
        try
        {
            ConnectorConfig config = ConnectorConfig.Load(ConnectorConfig.DefaultPath, companyId);
            config.BaseDirectory = Directory.GetCurrentDirectory();
            client = new TelroNexSdkClient(config);
            client.Login();
            return client.Health();
        }
        finally
        {
            if (client != null) client.Logout();
        }
    }

    public static IDictionary<string, object> Companies()
    {
        IList<ConnectorConfig.CompanySummary> companies = ConnectorConfig.ListCompanies(ConnectorConfig.DefaultPath);
        List<object> values = new List<object>();
        foreach (ConnectorConfig.CompanySummary company in companies)
        {
            values.Add(company.ToJsonObject());
        }
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "count", values.Count },
            { "defaultCompanyId", companies.Count == 0 ? "" : ConnectorConfig.DefaultCompanyId(ConnectorConfig.DefaultPath) },
            { "companies", values }
        };
    }

    /// <summary>
    /// A command without companyId runs for the default company. Ontology commands are checked
    /// against the company's state and policy here; every other command is checked by
    /// CommandExecutor after login. Only an authorized /execute call may run controlled actions.
    /// </summary>
    public static IDictionary<string, object> ExecuteCommand(Dictionary<string, object> command, bool privateLocalAuthorized = false)
    {
        object value;
        ConnectorConfig config = ConnectorConfig.Load(ConnectorConfig.DefaultPath, command.TryGetValue("companyId", out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null);
        config.BaseDirectory = Directory.GetCurrentDirectory();
        command["companyId"] = config.CompanyId;
        string type = command.TryGetValue("type", out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        if (OntologyCommandHandler.IsCommand(type))
        {
            if (!config.Active)
                throw new UnauthorizedAccessException("Company is inactive and cannot execute commands: " + config.CompanyId);
            CommandPolicy.EnsureAllowed(config.CompanyId, type);
            IDictionary<string, object> result;
            Ontology.TryExecute(command, out result, privateLocalAuthorized);
            return result;
        }
        TelroNexSdkClient client = null;
        try
        {
            client = new TelroNexSdkClient(config);
            client.Login();
            return new CommandExecutor(client, config).Execute(command);
        }
        finally
        {
            if (client != null) client.Logout();
        }
    }

    /// <summary>
    /// Appends one JSON line per API call to local-usage.jsonl beside the audit log.
    /// </summary>
    public static void RecordLocalUsageEvent(IDictionary<string, object> usage)
    {
        lock (UsageSync)
        {
            Directory.CreateDirectory(LocalApiConfig.ServiceFolder);
            File.AppendAllText(UsagePath, JsonWriter.Write(usage) + Environment.NewLine, new UTF8Encoding(false));
        }
    }
}
