/*
 * Runs connector setup either as a WPF window, when started with no arguments, or as a
 * command-line tool. In the command-line form, the first argument picks a mode and the remaining
 * arguments are --name value pairs. Each mode validates its arguments, calls into ConnectorConfig,
 * CommandPolicy, CloudRelayConfig, DatabaseDiscovery or TelroNexSdkClient, and prints one JSON
 * object to standard output, while any exception becomes a JSON error on standard error with exit
 * code 1. Company import and export share a small CSV dialect: # comment lines, an optional header
 * row found by name, positional columns otherwise, and double-quote escaping. Connection tests and
 * health checks log in, read health, and log out in a finally block once a client exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal static class SetupWizardProgram
{
    internal const string LocalConnectorVersion = "local-mvp-2026.08.06.01";

    /// <summary>
    /// WPF needs the single-threaded apartment on the thread that runs the window, so this
    /// attribute must stay on Main even though the CLI path does not need it.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Any argument at all selects the CLI, so the window only opens with an empty command
            // line.
            if (args.Length > 0)
            {
                return RunCli(args);
            }
            WpfSetupApplication.Run();
            return 0;
        }
        catch (Exception ex)
        {
            // Argument errors from ParseArgs, Required and the unknown-mode throw also land here.
            // A script can rely on exit code 1 plus a JSON object carrying the exception type and
            // message on standard error.
            Console.Error.WriteLine(JsonWriter.Write(new Dictionary<string, object>
            {
                { "ok", false },
                { "errorType", ex.GetType().FullName },
                { "message", ex.Message }
            }));
            return 1;
        }
    }

    private static int RunCli(string[] args)
    {
        // args[0] is the mode and ParseArgs skips it. Option names match case-insensitively and a
        // repeated option keeps its last value, so '--test --Server a --server b' uses b.
        IDictionary<string, string> values = ParseArgs(args);
        // Lower-casing makes the mode case-insensitive, so --TEST and --test both reach the first
        // branch.
        string mode = args[0].ToLowerInvariant();

        if (mode == "--test")
        {
            // Credentials go only to a temporary config, so the shared config is untouched.
            // Company falls back to 'default' when omitted or blank.
            Console.WriteLine(JsonWriter.Write(TestConnection(
                Optional(values, "company", "default"),
                Required(values, "server"),
                Required(values, "database"),
                Required(values, "user"),
                Required(values, "password"),
                Optional(values, "sql-user", ""),
                Optional(values, "sql-password", ""))));
            return 0;
        }

        if (mode == "--save")
        {
            // Saves to the shared config with machine-wide DPAPI scope, passing true in the same
            // last position where ImportCompanies passes its default-company decision. The policy
            // is then seeded for saved.CompanyId as returned by Save, not for the raw argument.
            ConnectorConfig saved = ConnectorConfig.Save(
                ConnectorConfig.DefaultPath,
                Optional(values, "company", "default"),
                Required(values, "server"),
                Required(values, "database"),
                Required(values, "user"),
                Required(values, "password"),
                Optional(values, "sql-user", ""),
                Optional(values, "sql-password", ""),
                DataProtectionScope.LocalMachine,
                true);
            CommandPolicy.EnsureDefaultPolicy(saved.CompanyId);
            Console.WriteLine(JsonWriter.Write(new Dictionary<string, object>
            {
                { "ok", true },
                { "saved", true },
                { "configPath", ConnectorConfig.DefaultPath },
                { "companyId", saved.CompanyId },
                { "server", saved.Server },
                { "database", saved.Database },
                { "user", saved.User }
            }));
            return 0;
        }

        if (mode == "--import")
        {
            // Server and credential options fall back to null rather than an empty string. A row
            // that has neither a column value nor an option therefore fails the missing-value
            // check inside ImportCompanies.
            int imported = ImportCompanies(
                Required(values, "file"),
                Optional(values, "server", null),
                Optional(values, "user", null),
                Optional(values, "password", null),
                Optional(values, "sql-user", null),
                Optional(values, "sql-password", null));
            Console.WriteLine(JsonWriter.Write(new Dictionary<string, object>
            {
                { "ok", true },
                { "imported", imported },
                { "configPath", ConnectorConfig.DefaultPath }
            }));
            return 0;
        }

        if (mode == "--discover-databases")
        {
            // Only lists databases on the server and flags ones already configured; nothing is
            // written.
            List<DatabaseDiscoveryRow> discovered = DiscoverDatabases(
                Required(values, "server"),
                Optional(values, "sql-user", ""),
                Optional(values, "sql-password", ""));
            Console.WriteLine(JsonWriter.Write(new Dictionary<string, object>
            {
                { "ok", true },
                { "server", Required(values, "server") },
                { "count", discovered.Count },
                { "databases", DiscoveryRowsToJson(discovered) },
                { "note", "discovery only lists databases and does not save connector config" }
            }));
            return 0;
        }

        if (mode == "--export")
        {
            // A relative --out path is resolved against the current directory, both for writing
            // and for the path echoed back.
            int exported = ExportCompanies(Required(values, "out"));
            Console.WriteLine(JsonWriter.Write(new Dictionary<string, object>
            {
                { "ok", true },
                { "exported", exported },
                { "out", Path.GetFullPath(Required(values, "out")) }
            }));
            return 0;
        }

        if (mode == "--import-cloud-config")
        {
            // --enabled defaults to true, and only true, yes or 1 in any case enable the relay, so
            // a value such as 'on' disables it.
            CloudRelayConfig config = CloudRelayConfig.ImportPortalConfig(
                Required(values, "file"),
                IsTruthy(Optional(values, "enabled", "true")));
            Console.WriteLine(JsonWriter.Write(new Dictionary<string, object>
            {
                { "ok", true },
                { "baseUrl", config.BaseUrl },
                { "connectorId", config.ConnectorId },
                { "enabled", config.Enabled },
                { "configPath", CloudRelayConfig.DefaultPath }
            }));
            return 0;
        }

        if (mode == "--health")
        {
            // An omitted --company reaches ConnectorConfig.Load as an empty string, and Load
            // decides which company that selects.
            Console.WriteLine(JsonWriter.Write(Health(Optional(values, "company", ""))));
            return 0;
        }

        if (mode == "--set-state")
        {
            // --active is required and read with IsTruthy, so 'false', 'no', '0' and any
            // unrecognised word all deactivate the company.
            ConnectorConfig saved = SetCompanyState(Required(values, "company"), IsTruthy(Required(values, "active")));
            Console.WriteLine(JsonWriter.Write(new Dictionary<string, object>
            {
                { "ok", true },
                { "companyId", saved.CompanyId },
                { "active", saved.Active }
            }));
            return 0;
        }

        if (mode == "--set-policy")
        {
            string companyId = Required(values, "company");
            string allow = Required(values, "allow");
            // The echoed list is read back from CommandPolicy after saving, so it shows what was
            // stored rather than the raw --allow text.
            SetCompanyPolicy(companyId, allow);
            Console.WriteLine(JsonWriter.Write(new Dictionary<string, object>
            {
                { "ok", true },
                { "companyId", ConnectorConfig.NormalizeCompanyId(companyId) },
                { "allowedCommands", CommandPolicy.GetAllowedCommands(companyId) }
            }));
            return 0;
        }

        if (mode == "--set-policy-preset")
        {
            string companyId = Required(values, "company");
            string preset = Required(values, "preset");
            // The preset name is resolved to a comma-separated command list first, then stored
            // through the same path as --set-policy.
            string commands = CommandPolicy.CommandsForPublicPreset(preset);
            SetCompanyPolicy(companyId, commands);
            string allowed = CommandPolicy.GetAllowedCommands(companyId);
            // The count splits the stored list on commas and drops empty entries, so 'a,,b,'
            // counts as 2. The preset name is echoed trimmed and lower-cased.
            Console.WriteLine(JsonWriter.Write(new Dictionary<string, object>
            {
                { "ok", true },
                { "companyId", ConnectorConfig.NormalizeCompanyId(companyId) },
                { "preset", preset.Trim().ToLowerInvariant() },
                { "allowedCommandCount", allowed.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length },
                { "allowedCommands", allowed }
            }));
            return 0;
        }

        // Reaching here means none of the ten modes matched; Main turns this into a JSON error and
        // exit code 1.
        throw new ArgumentException("Unknown mode. Use --test, --save, --import, --discover-databases, --export, --import-cloud-config, --health, --set-state, --set-policy, or --set-policy-preset.");
    }

    internal static IDictionary<string, object> TestConnection(string companyId, string server, string database, string user, string password, string sqlUser, string sqlPassword)
    {
        // Delegates with an empty install path, so callers without one run the same
        // temporary-config test.
        return TestConnection(companyId, server, database, user, password, sqlUser, sqlPassword, "");
    }

    internal static IDictionary<string, object> TestConnection(string companyId, string server, string database, string user, string password, string sqlUser, string sqlPassword, string telroNexInstallPath)
    {
        // The test writes credentials to a uniquely named temporary file next to the executable,
        // not to the shared config. The finally block removes it and its profile folder even when
        // login throws.
        string tempPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup-test-config-" + Guid.NewGuid().ToString("N") + ".json");
        // Declared outside the try so the finally block can tell whether a client was built. If
        // the constructor throws, Logout is skipped but the temporary file and folder are still
        // removed.
        TelroNexSdkClient client = null;
        try
        {
            ConnectorConfig config = ConnectorConfig.Save(tempPath, companyId, server, database, user, password, sqlUser, sqlPassword, telroNexInstallPath, DataProtectionScope.LocalMachine, true);
            client = new TelroNexSdkClient(config);
            // Login must come before Health. If Login throws, the finally block still calls Logout
            // on the constructed client.
            client.Login();
            return client.Health();
        }
        finally
        {
            if (client != null)
            {
                client.Logout();
            }
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
            // The folder is derived from this test's unique temporary path, so only this test's
            // folder is deleted, recursively.
            if (Directory.Exists(ConnectorConfig.CompanyDirectory(tempPath)))
            {
                Directory.Delete(ConnectorConfig.CompanyDirectory(tempPath), true);
            }
        }
    }

    /// <summary>
    /// Follows the same login, health, logout sequence as TestConnection, but against the saved
    /// shared config. A failed load or login reaches the caller as an exception after logout.
    /// </summary>
    internal static IDictionary<string, object> Health(string companyId)
    {
        TelroNexSdkClient client = null;
        try
        {
            ConnectorConfig config = ConnectorConfig.Load(ConnectorConfig.DefaultPath, companyId);
            client = new TelroNexSdkClient(config);
            client.Login();
            return client.Health();
        }
        finally
        {
            if (client != null)
            {
                client.Logout();
            }
        }
    }

    /// <summary>
    /// The window's service check passes when service-status.json, read as the console's doctor
    /// reads it, exists and says phase running and ok true.
    /// </summary>
    internal static bool ServiceRunning(IDictionary<string, object> status)
    {
        object phase, ok;
        // Object Equals matches only when phase is exactly the string 'running', compared
        // case-sensitively, and ok is a boxed bool true. A string 'true' or 'Running' fails the
        // check.
        return status.TryGetValue("phase", out phase) && "running".Equals(phase) && status.TryGetValue("ok", out ok) && true.Equals(ok);
    }

    internal static List<DatabaseDiscoveryRow> DiscoverDatabases(string server, string sqlUser, string sqlPassword)
    {
        // Discovery builds the rows first and they are then marked in place, so the returned list
        // is the same instance.
        List<DatabaseDiscoveryRow> rows = DatabaseDiscovery.DiscoverDatabases(server, sqlUser, sqlPassword);
        ApplyExistingConfigStatus(rows, server);
        return rows;
    }

    internal static List<object> DiscoveryRowsToJson(IEnumerable<DatabaseDiscoveryRow> rows)
    {
        // Projects each row into a dictionary with fixed keys that JsonWriter can serialise,
        // keeping row order.
        List<object> values = new List<object>();
        foreach (DatabaseDiscoveryRow row in rows)
        {
            values.Add(new Dictionary<string, object>
            {
                { "selected", row.Selected },
                { "database", row.Database },
                { "suggestedCompanyId", row.SuggestedCompanyId },
                { "status", row.Status },
                { "reason", row.Reason }
            });
        }
        return values;
    }

    internal static void ApplyExistingConfigStatus(IEnumerable<DatabaseDiscoveryRow> rows, string server)
    {
        // Company IDs are collected across all servers, but databases only from configs on this
        // server. A same-named database configured on another server therefore stays selectable.
        HashSet<string> companyIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> databases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ConnectorConfig.CompanySummary config in ConnectorConfig.ListCompanies(ConnectorConfig.DefaultPath))
        {
            companyIds.Add(config.CompanyId);
            // Server names are compared as plain strings ignoring case: 'SQL01' matches 'sql01',
            // but an alias or IP for the same host does not.
            if (String.Equals(config.Server, server, StringComparison.OrdinalIgnoreCase))
            {
                databases.Add(config.Database);
            }
        }

        foreach (DatabaseDiscoveryRow row in rows)
        {
            // A row is marked when either its suggested company ID or its database name is taken.
            // Rows that match nothing keep the selection and status discovery gave them.
            bool exists = companyIds.Contains(row.SuggestedCompanyId) || databases.Contains(row.Database);
            if (exists)
            {
                row.Selected = false;
                row.Status = "Already added";
                row.Reason = "This database or company ID is already configured.";
            }
        }
    }

    private static IDictionary<string, string> ParseArgs(string[] args)
    {
        Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Starts at 1 because args[0] is the mode, and steps in pairs. An option without a value,
        // or a bare value, throws, so '--test --server' and '--test x y' both fail.
        for (int i = 1; i < args.Length; i += 2)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal) || i + 1 >= args.Length)
            {
                throw new ArgumentException("Expected --name value argument pairs.");
            }
            // Substring(2) strips the leading dashes, so '--sql-user' is stored under 'sql-user'.
            values[args[i].Substring(2)] = args[i + 1];
        }
        return values;
    }

    private static string Required(IDictionary<string, string> values, string key)
    {
        string value;
        // Whitespace-only values count as missing, so a blank --server fails the same way as
        // omitting it.
        if (!values.TryGetValue(key, out value) || String.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Missing required argument: --" + key);
        }
        return value;
    }

    private static string Optional(IDictionary<string, string> values, string key, string fallback)
    {
        string value;
        // Blank values also fall back, so an empty string cannot override a non-empty default.
        return values.TryGetValue(key, out value) && !String.IsNullOrWhiteSpace(value) ? value : fallback;
    }

    /// <summary>
    /// Two pre-passes over the whole file run before anything is saved: one rejects duplicate
    /// company IDs and one detects any makeDefault row. Rows are then saved one at a time, so an
    /// error on a later row, such as missing credentials, leaves earlier rows already saved.
    /// </summary>
    internal static int ImportCompanies(string csvPath, string defaultServer, string defaultUser, string defaultPassword, string defaultSqlUser, string defaultSqlPassword)
    {
        if (!File.Exists(csvPath))
        {
            throw new FileNotFoundException("Import file was not found.", csvPath);
        }

        // The first two bytes are compared with the signature that the error message names. A
        // workbook renamed to .csv is rejected here instead of being parsed as text.
        RejectNonCsvImportFile(csvPath);
        string[] lines = File.ReadAllLines(csvPath);
        ValidateNoDuplicateCompanyIds(lines);
        int imported = 0;
        int lineNo = 0;
        Dictionary<string, int> header = null;
        HashSet<string> importedCompanyIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool foundDefault = false;
        // This must be computed before the loop, because whether the first row becomes default
        // depends on whether any later row asks to be default.
        bool csvRequestsDefault = CsvRequestsAnyDefault(lines);
        foreach (string rawLine in lines)
        {
            lineNo++;
            string line = rawLine.Trim();
            // Blank lines and # comments are skipped but still counted, so error messages show the
            // file's real line numbers.
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }
            List<string> fields = SplitCsvLine(line);
            // Only the first line whose first field is companyId becomes the header. Data lines
            // before it are read positionally, and a later companyId line is treated as data.
            if (header == null && fields.Count > 0 && String.Equals(fields[0], "companyId", StringComparison.OrdinalIgnoreCase))
            {
                header = BuildCsvHeader(fields);
                continue;
            }
            // Applies with or without a header: every data line needs at least two fields, even if
            // the header maps the columns elsewhere.
            if (fields.Count < 2)
            {
                throw new InvalidDataException("CSV line " + lineNo + " must include at least companyId,database.");
            }

            // With a header, columns are found by name. Without one, the positional order is
            // companyId, database, server, user, password, sqlUser, sqlPassword, makeDefault, and
            // empty fields take the fallback.
            string companyId = CsvValue(fields, header, "companyId", 0, "");
            string database = CsvValue(fields, header, "database", 1, "");
            string server = CsvValue(fields, header, "server", 2, defaultServer);
            string user = CsvValue(fields, header, "user", 3, defaultUser);
            string password = CsvValue(fields, header, "password", 4, defaultPassword);
            string sqlUser = CsvValue(fields, header, "sqlUser", 5, defaultSqlUser);
            string sqlPassword = CsvValue(fields, header, "sqlPassword", 6, defaultSqlPassword);
            // Active has no positional column, so a headerless file always imports companies as
            // active. Only a header with an active column can disable one.
            bool active = IsTruthy(CsvValue(fields, header, "active", -1, "true"));
            bool makeDefault = IsTruthy(CsvValue(fields, header, "makeDefault", 7, ""));

            string normalizedCompanyId = ConnectorConfig.NormalizeCompanyId(companyId);
            // IDs are compared after NormalizeCompanyId and ignoring case, and the normalized form
            // is what gets saved.
            if (!importedCompanyIds.Add(normalizedCompanyId))
            {
                throw new InvalidDataException("Duplicate companyId in CSV import: " + normalizedCompanyId + " at line " + lineNo.ToString(CultureInfo.InvariantCulture) + ".");
            }
            companyId = normalizedCompanyId;

            if (String.IsNullOrEmpty(server) || String.IsNullOrEmpty(user) || String.IsNullOrEmpty(password))
            {
                throw new InvalidDataException("CSV line " + lineNo + " is missing server, user, or password. Provide columns or defaults.");
            }

            // With rows A, B and C and no makeDefault, csvRequestsDefault is false, so A is saved
            // as default. If only C says makeDefault, A is not default and C is. If B and C both
            // say it, foundDefault stops C once B is chosen.
            bool shouldSaveAsDefault = makeDefault && !foundDefault;
            bool isFirstCompany = imported == 0;
            if (shouldSaveAsDefault || (isFirstCompany && !csvRequestsDefault))
            {
                foundDefault = true;
            }
            ConnectorConfig.Save(
                ConnectorConfig.DefaultPath,
                companyId,
                server,
                database,
                user,
                password,
                sqlUser,
                sqlPassword,
                DataProtectionScope.LocalMachine,
                shouldSaveAsDefault || (isFirstCompany && !csvRequestsDefault));
            // Save runs first and the company is deactivated afterwards, so an inactive row is
            // still stored and can still be the default.
            if (!active)
            {
                ConnectorConfig.SetCompanyActive(ConnectorConfig.DefaultPath, companyId, false);
            }
            // Seeds a command policy for each imported company under its normalized ID.
            CommandPolicy.EnsureDefaultPolicy(companyId);
            imported++;
        }
        return imported;
    }

    private static void RejectNonCsvImportFile(string csvPath)
    {
        using (FileStream stream = File.OpenRead(csvPath))
        {
            // Length is checked first, so an empty or one-byte file goes on to the CSV reader
            // instead of being rejected.
            if (stream.Length >= 2 && stream.ReadByte() == 0x50 && stream.ReadByte() == 0x4B)
            {
                throw new InvalidDataException("This file is not a CSV text file. It looks like a ZIP/Excel/Numbers file even though the name ends with .csv. Export or Save As CSV, then import that CSV file.");
            }
        }
    }

    /// <summary>
    /// Uses the same skipping, header detection and makeDefault column rules as the import loop, so
    /// both agree on which rows ask to be default. It stops at the first truthy value.
    /// </summary>
    private static bool CsvRequestsAnyDefault(IEnumerable<string> lines)
    {
        int lineNo = 0;
        Dictionary<string, int> header = null;
        foreach (string rawLine in lines)
        {
            lineNo++;
            string line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }
            List<string> fields = SplitCsvLine(line);
            if (header == null && fields.Count > 0 && String.Equals(fields[0], "companyId", StringComparison.OrdinalIgnoreCase))
            {
                header = BuildCsvHeader(fields);
                continue;
            }
            if (IsTruthy(CsvValue(fields, header, "makeDefault", 7, "")))
            {
                return true;
            }
        }
        return false;
    }

    internal static int ExportCompanies(string outputPath)
    {
        // GetDirectoryName can return null for a root path, hence the emptiness check before
        // creating missing parent folders.
        string folder = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!String.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }
        IList<ConnectorConfig.CompanySummary> companies = ConnectorConfig.ListCompanies(ConnectorConfig.DefaultPath);
        // Overwrites any existing file and writes UTF-8 without a byte-order mark.
        using (StreamWriter writer = new StreamWriter(outputPath, false, new UTF8Encoding(false)))
        {
            // The importer skips this # line and then finds the header row by name. Column order
            // therefore does not matter on re-import, even though active and makeDefault sit one
            // column later than in the positional layout.
            writer.WriteLine("# Passwords are intentionally exported blank. Fill user,password,sqlUser,sqlPassword before importing this template.");
            writer.WriteLine("companyId,database,server,user,password,sqlUser,sqlPassword,active,makeDefault");
            foreach (ConnectorConfig.CompanySummary company in companies)
            {
                writer.Write(Csv(company.CompanyId));
                writer.Write(",");
                writer.Write(Csv(company.Database));
                writer.Write(",");
                writer.Write(Csv(company.Server));
                writer.Write(",");
                // User, password, sqlUser and sqlPassword are written empty; on import, empty
                // fields take the command-line defaults.
                writer.Write(Csv(""));
                writer.Write(",");
                writer.Write(Csv(""));
                writer.Write(",");
                writer.Write(Csv(""));
                writer.Write(",");
                writer.Write(Csv(""));
                writer.Write(",");
                writer.Write(company.Active ? "true" : "false");
                writer.Write(",");
                writer.WriteLine(company.IsDefault ? "true" : "false");
            }
        }
        return companies.Count;
    }

    /// <summary>
    /// Quotes only when needed: Acme stays as is, a,b becomes "a,b" and a"b becomes "a""b", the
    /// form SplitCsvLine reads back.
    /// </summary>
    private static string Csv(string value)
    {
        value = value ?? "";
        if (value.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) < 0)
        {
            return value;
        }
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Returns the updated config so the CLI can echo the stored active flag.
    /// </summary>
    internal static ConnectorConfig SetCompanyState(string companyId, bool active)
    {
        return ConnectorConfig.SetCompanyActive(ConnectorConfig.DefaultPath, companyId, active);
    }

    internal static void SetCompanyPolicy(string companyId, string allowedCommands)
    {
        CommandPolicy.SaveAllowedCommands(companyId, allowedCommands);
    }

    private static string FieldOrDefault(IList<string> fields, int index, string fallback)
    {
        // An index past the end and an empty field both yield the fallback, so short rows and
        // blank cells behave the same.
        return index < fields.Count && !String.IsNullOrEmpty(fields[index]) ? fields[index] : fallback;
    }

    private static Dictionary<string, int> BuildCsvHeader(IList<string> fields)
    {
        Dictionary<string, int> indexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < fields.Count; i++)
        {
            // Blank header cells are skipped, and a repeated column name keeps its first position.
            if (!String.IsNullOrWhiteSpace(fields[i]) && !indexes.ContainsKey(fields[i]))
            {
                indexes[fields[i]] = i;
            }
        }
        return indexes;
    }

    /// <summary>
    /// With a header, a name absent from it yields the fallback even if a positional column exists.
    /// Without a header, a negative positional index means the value can only ever be the fallback.
    /// </summary>
    private static string CsvValue(IList<string> fields, IDictionary<string, int> header, string name, int positionalIndex, string fallback)
    {
        if (header != null)
        {
            int index;
            return header.TryGetValue(name, out index) ? FieldOrDefault(fields, index, fallback) : fallback;
        }
        return positionalIndex >= 0 ? FieldOrDefault(fields, positionalIndex, fallback) : fallback;
    }

    /// <summary>
    /// Runs before any row is saved, so a duplicate rejects the whole file up front. IDs are
    /// normalized as in the import loop.
    /// </summary>
    private static void ValidateNoDuplicateCompanyIds(IEnumerable<string> lines)
    {
        int lineNo = 0;
        Dictionary<string, int> header = null;
        HashSet<string> companyIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string rawLine in lines)
        {
            lineNo++;
            string line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }
            List<string> fields = SplitCsvLine(line);
            if (header == null && fields.Count > 0 && String.Equals(fields[0], "companyId", StringComparison.OrdinalIgnoreCase))
            {
                header = BuildCsvHeader(fields);
                continue;
            }
            string companyId = CsvValue(fields, header, "companyId", 0, "");
            string normalized = ConnectorConfig.NormalizeCompanyId(companyId);
            if (!companyIds.Add(normalized))
            {
                throw new InvalidDataException("Duplicate companyId in CSV line " + lineNo + ": " + normalized + ". Each account book must use a unique companyId.");
            }
        }
    }

    private static bool IsTruthy(string value)
    {
        // Accepts only true, yes and 1 in any case; null, empty and every other word read as
        // false.
        return String.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
            || String.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
            || String.Equals(value, "1", StringComparison.OrdinalIgnoreCase);
    }

    private static List<string> SplitCsvLine(string line)
    {
        List<string> values = new List<string>();
        StringBuilder current = new StringBuilder();
        // quoted tracks whether the cursor is inside a quoted section, where commas are kept as
        // text.
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (ch == '"')
            {
                // Inside quotes, a doubled quote is one literal quote and the second is skipped;
                // any other quote toggles quoting, even mid-field. Example: a,"b,c","""" gives a,
                // then b,c, then a single quote.
                if (quoted && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    quoted = !quoted;
                }
            }
            else if (ch == ',' && !quoted)
            {
                // Each field is trimmed, including spaces inside quotes at its edges, so " x "
                // reads as x.
                values.Add(current.ToString().Trim());
                current.Length = 0;
            }
            else
            {
                current.Append(ch);
            }
        }
        // File.ReadAllLines has already split the text into lines, so a quoted value cannot span
        // lines. An open quote at the end of a line throws here.
        if (quoted)
        {
            throw new FormatException("CSV line has an unterminated quoted value.");
        }
        // The last field is added after the loop, so an empty line yields one empty field and a
        // trailing comma yields an empty last field.
        values.Add(current.ToString().Trim());
        return values;
    }
}
