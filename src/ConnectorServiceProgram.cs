using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

/// <summary>
/// The connector service: starts the daily ontology refresh and the local API with the settings
/// LocalApiConfig provides, and runs until it is stopped (Ctrl+C or a termination signal).
/// </summary>
internal static class ConnectorServiceProgram
{
    private static int Main(string[] args)
    {
        try
        {
            using (var stopped = new ManualResetEvent(false))
            using (var ontology = new OntologyServiceHost())
            using (var server = new LocalApiServer(LocalApiConfig.Load(LocalApiConfig.DefaultPath)))
            {
                ontology.Start();
                ConnectorServiceWorker.Ontology = ontology;
                server.Start();
                IDictionary<string, object> status = server.Status();
                status["serviceHost"] = "TelroNex.Connector.Service";
                status["phase"] = "running";
                status["timestampUtc"] = DateTime.UtcNow.ToString("o");
                status["configuredCompanyCount"] = ConnectorConfig.ListCompanies(ConnectorConfig.DefaultPath).Count;
                // The console's doctor and support-bundle read this file.
                Directory.CreateDirectory(LocalApiConfig.ServiceFolder);
                File.WriteAllText(Path.Combine(LocalApiConfig.ServiceFolder, "service-status.json"), JsonWriter.Write(status));
                Console.WriteLine(JsonWriter.Write(status));
                Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) { e.Cancel = true; stopped.Set(); };
                stopped.WaitOne();
                return 0;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }
    }
}
