/*
 * Command-line tool that dispatches on its first argument to subcommands for configuring company
 * connections, managing per-company command policies, importing and exporting company lists as
 * CSV, running diagnostics and executing JSON command files through an SDK client. Each subcommand
 * reads its remaining "--key value" pairs with ParseArgs, works against the shared config at
 * ConnectorConfig.DefaultPath, and prints one JSON object to standard output. Errors mostly return
 * exit code 2 with a message or a JSON error object on standard error, though execute can report
 * some update and void failures as structured results with exit code 0. Every path that creates an
 * SDK client logs it out in a finally block once the client exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal static class Program
{
    private const string ProductName = "TelroNex Connector Console";
    /// <summary>
    /// Printed by --version and embedded in both the support bundle and the doctor report.
    /// </summary>
    private const string VersionText = "TelroNex Connector Console Phase 1";
    /// <summary>
    /// Captured once during type initialization and assigned as BaseDirectory to each config loaded
    /// by health, execute and doctor, so they all share the same base directory.
    /// </summary>
    private static readonly string StartupDirectory = Directory.GetCurrentDirectory();

    private static int Main(string[] args)
    {
        // Only args[0] is checked for help, so "configure --help" is not treated as a help
        // request. It reaches ParseArgs instead, which throws because the option has no value.
        if (args.Length == 0 || args[0] == "--help" || args[0] == "-h")
        {
            PrintHelp();
            return 0;
        }

        if (args[0] == "--version")
        {
            Console.WriteLine(VersionText);
            return 0;
        }

        if (args[0] == "configure")
        {
            try
            {
                // Starting at index 1 skips the subcommand name, so only the --key value pairs are
                // parsed.
                Dictionary<string, string> options = ParseArgs(args, 1);
                // When --company is absent or empty the config is saved under "default".
                string company = Optional(options, "company", "default");
                // Secrets are protected with the machine-wide data protection scope. The final
                // true fills the same parameter slot that ImportCompanies fills with
                // shouldBeDefault, so configure always marks this company as the default.
                ConnectorConfig.Save(
                    ConnectorConfig.DefaultPath,
                    company,
                    Require(options, "server"),
                    Require(options, "database"),
                    Require(options, "user"),
                    Require(options, "password"),
                    Optional(options, "sql-user", ""),
                    Optional(options, "sql-password", ""),
                    DataProtectionScope.LocalMachine,
                    true);
                // Runs only after the save succeeds. If the save throws, no policy is touched and
                // the catch returns 2.
                CommandPolicy.EnsureDefaultPolicy(company);
                Console.WriteLine(JsonWriter.Write(new Dictionary<string, object>
                {
                    { "ok", true },
                    { "companyId", ConnectorConfig.NormalizeCompanyId(company) },
                    { "configPath", ConnectorConfig.DefaultPath }
                }));
                return 0;
            }
            catch (Exception ex)
            {
                // Unlike health and execute, this branch writes only the plain message to stderr,
                // not a JSON error object.
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
        }

        if (args[0] == "policy")
        {
            try
            {
                Dictionary<string, string> options = ParseArgs(args, 1);
                string company = Require(options, "company");
                // The allow list is passed through as typed and echoed back unchanged in the
                // output.
                string allow = Require(options, "allow");
                CommandPolicy.SaveAllowedCommands(company, allow);
                Console.WriteLine(JsonWriter.Write(new Dictionary<string, object>
                {
                    { "ok", true },
                    { "companyId", ConnectorConfig.NormalizeCompanyId(company) },
                    { "allowedCommands", allow }
                }));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
        }

        if (args[0] == "policy-presets")
        {
            // This branch has no try/catch, so an exception from PresetNames propagates out of
            // Main instead of producing exit code 2.
            Console.WriteLine(JsonWriter.Write(new Dictionary<string, object>
            {
                { "ok", true },
                { "presets", CommandPolicy.PresetNames() }
            }));
            return 0;
        }

        if (args[0] == "policy-preset")
        {
            try
            {
                Dictionary<string, string> options = ParseArgs(args, 1);
                string company = Require(options, "company");
                string preset = Require(options, "preset");
                // ApplyPreset returns the resulting comma-separated allow list. The count below
                // splits on commas and drops empty entries, so "a,,b" counts as 2.
                string allow = CommandPolicy.ApplyPreset(company, preset);
                Console.WriteLine(JsonWriter.Write(new Dictionary<string, object>
                {
                    { "ok", true },
                    { "companyId", ConnectorConfig.NormalizeCompanyId(company) },
                    { "preset", preset.Trim().ToLowerInvariant() },
                    { "allowedCommandCount", allow.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length },
                    { "allowedCommands", allow }
                }));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
        }

        if (args[0] == "companies")
        {
            try
            {
                IList<ConnectorConfig.CompanySummary> companies = ConnectorConfig.ListCompanies(ConnectorConfig.DefaultPath);
                List<object> values = new List<object>();
                foreach (ConnectorConfig.CompanySummary company in companies)
                {
                    values.Add(company.ToJsonObject());
                }
                Console.WriteLine(JsonWriter.Write(new Dictionary<string, object>
                {
                    { "ok", true },
                    { "count", values.Count },
                    { "defaultCompanyId", companies.Count == 0 ? "" : ConnectorConfig.DefaultCompanyId(ConnectorConfig.DefaultPath) },
                    { "companies", values }
                }));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
        }

        if (args[0] == "import-companies")
        {
            try
            {
                Dictionary<string, string> options = ParseArgs(args, 1);
                // The fallbacks are null rather than "". CSV rows that have no value for server,
                // user or password therefore stay empty, and ImportCompanies rejects them.
                int imported = ImportCompanies(
                    Require(options, "file"),
                    Optional(options, "server", null),
                    Optional(options, "user", null),
                    Optional(options, "password", null),
                    Optional(options, "sql-user", null),
                    Optional(options, "sql-password", null));
                Console.WriteLine(JsonWriter.Write(new Dictionary<string, object>
                {
                    { "ok", true },
                    { "imported", imported },
                    { "configPath", ConnectorConfig.DefaultPath }
                }));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
        }

        if (args[0] == "discover-databases")
        {
            try
            {
                Dictionary<string, string> options = ParseArgs(args, 1);
                string server = Require(options, "server");
                // Uses only the server and optional SQL credentials, and writes nothing to the
                // connector config.
                List<DatabaseDiscoveryRow> rows = DatabaseDiscovery.DiscoverDatabases(
                    server,
                    Optional(options, "sql-user", ""),
                    Optional(options, "sql-password", ""));
                Console.WriteLine(JsonWriter.Write(new Dictionary<string, object>
                {
                    { "ok", true },
                    { "server", server },
                    { "count", rows.Count },
                    { "databases", DiscoveryRowsToJson(rows) },
                    { "note", "discovery only lists databases and does not save connector config" }
                }));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
        }

        if (args[0] == "export-companies")
        {
            try
            {
                Dictionary<string, string> options = ParseArgs(args, 1);
                string outputPath = Require(options, "out");
                int exported = ExportCompanies(outputPath);
                Console.WriteLine(JsonWriter.Write(new Dictionary<string, object>
                {
                    { "ok", true },
                    { "exported", exported },
                    { "out", Path.GetFullPath(outputPath) }
                }));
                // The out value is the resolved full path, so a relative --out is reported against
                // the current working directory.
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
        }

        if (args[0] == "remove-company")
        {
            try
            {
                Dictionary<string, string> options = ParseArgs(args, 1);
                string company = Require(options, "company");
                // Whether a company was actually deleted is reported as the removed flag rather
                // than raised as an error.
                bool removed = ConnectorConfig.RemoveCompany(ConnectorConfig.DefaultPath, company);
                Console.WriteLine(JsonWriter.Write(new Dictionary<string, object>
                {
                    { "ok", true },
                    { "companyId", ConnectorConfig.NormalizeCompanyId(company) },
                    { "removed", removed }
                }));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
        }

        if (args[0] == "set-company-state")
        {
            try
            {
                Dictionary<string, string> options = ParseArgs(args, 1);
                string company = Require(options, "company");
                // ParseBool treats anything other than true, yes or 1 as false. A typo such as
                // "--active ture" therefore deactivates the company.
                bool active = ParseBool(Require(options, "active"));
                ConnectorConfig updated = ConnectorConfig.SetCompanyActive(ConnectorConfig.DefaultPath, company, active);
                // The reported id and state come from the config that SetCompanyActive returned,
                // not from the command-line input.
                Console.WriteLine(JsonWriter.Write(new Dictionary<string, object>
                {
                    { "ok", true },
                    { "companyId", updated.CompanyId },
                    { "active", updated.Active }
                }));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
        }

        if (args[0] == "support-bundle")
        {
            try
            {
                Dictionary<string, string> options = ParseArgs(args, 1);
                string outputPath = Require(options, "out");
                IDictionary<string, object> bundle = BuildSupportBundle();
                // The parent folder is created first because File.WriteAllText does not create
                // missing directories. GetDirectoryName returns null for a root path, and the
                // check below skips that case.
                string parent = Path.GetDirectoryName(Path.GetFullPath(outputPath));
                if (!String.IsNullOrEmpty(parent))
                {
                    Directory.CreateDirectory(parent);
                }
                File.WriteAllText(outputPath, JsonWriter.Write(bundle));
                Console.WriteLine(JsonWriter.Write(new Dictionary<string, object>
                {
                    { "ok", true },
                    { "out", Path.GetFullPath(outputPath) }
                }));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
        }

        if (args[0] == "doctor")
        {
            try
            {
                Dictionary<string, string> options = ParseArgs(args, 1);
                // Login checks are off unless --login is true, yes or 1; when on, each active
                // company gets a real SDK login and logout.
                bool loginCheck = ParseBool(Optional(options, "login", "false"));
                IDictionary<string, object> doctor = BuildDoctorReport(loginCheck);
                Console.WriteLine(JsonWriter.Write(doctor));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
        }

        if (args[0] == "health")
        {
            // Declared outside the try so the finally block can log out even when Health throws
            // after a successful Login.
            TelroNexSdkClient client = null;
            try
            {
                Dictionary<string, string> options = ParseArgs(args, 1);
                // Passes null when --company is absent or empty; which config Load then picks is
                // decided by ConnectorConfig.
                ConnectorConfig config = ConnectorConfig.Load(ConnectorConfig.DefaultPath, Optional(options, "company", null));
                config.BaseDirectory = StartupDirectory;
                client = new TelroNexSdkClient(config);
                client.Login();
                IDictionary<string, object> health = client.Health();
                // Health only logs in and reads, so the write license state is always reported as
                // unknown, overwriting any such key returned by Health.
                health["writeApiLicenseStatus"] = "unknown";
                health["writeApiLicenseMessage"] = "TelroNex API/Control API license is required for external write/save transactions.";
                Console.WriteLine(JsonWriter.Write(health));
                return 0;
            }
            catch (Exception ex)
            {
                // Errors here are JSON on stderr with empty command fields, since no command file
                // is involved.
                Console.Error.WriteLine(JsonWriter.Write(DecorateExecutionException(ex, "", "", "", "")));
                return 2;
            }
            finally
            {
                if (client != null) client.Logout();
            }
        }

        if (args[0] == "execute")
        {
            TelroNexSdkClient client = null;
            // These are declared outside the try so the catch can build its failure report from
            // whatever was set before the error. If reading the file fails, for example, command
            // and config stay null and the ids stay empty.
            IDictionary<string, object> command = null;
            ConnectorConfig config = null;
            string commandId = "";
            string type = "";
            try
            {
                Dictionary<string, string> options = ParseArgs(args, 1);
                string file = Require(options, "file");
                // The command file is parsed into a flat key/value object, and its companyId
                // selects which company config to load.
                command = SimpleJsonParser.ParseObjectValues(File.ReadAllText(file));
                commandId = Optional(command, "commandId", "");
                type = Optional(command, "type", "");
                config = ConnectorConfig.Load(ConnectorConfig.DefaultPath, Optional(command, "companyId", null));
                config.BaseDirectory = StartupDirectory;
                // Discovery commands never log in to the SDK. The inactive check, policy check,
                // idempotency cache, SQL fallback, result save and audit entry are all done here,
                // in that order.
                if (String.Equals(type, "run-company-discovery", StringComparison.OrdinalIgnoreCase))
                {
                    if (!config.Active)
                    {
                        throw new UnauthorizedAccessException("Company is inactive and cannot execute commands: " + config.CompanyId);
                    }
                    CommandPolicy.EnsureAllowed(config.CompanyId, type);
                    IDictionary<string, object> cached;
                    // A repeated commandId for the same company returns the stored result without
                    // rerunning the query or writing another audit entry.
                    if (IdempotencyStore.TryLoad(config.CompanyId, commandId, out cached))
                    {
                        Console.WriteLine(JsonWriter.Write(cached));
                        return 0;
                    }
                    IDictionary<string, object> fallbackResult = CompanyDiscoverySqlFallback.Run(config);
                    // The result is cached before the audit write, so a retry after an audit
                    // failure returns the cached result instead of running discovery again.
                    IdempotencyStore.Save(config.CompanyId, commandId, fallbackResult);
                    AuditLog.Write(config.CompanyId, config.Database, commandId, type, true);
                    Console.WriteLine(JsonWriter.Write(fallbackResult));
                    return 0;
                }
                // All other command types go through CommandExecutor with a logged-in client.
                // Checks for inactive companies and policy are not made in this method for these
                // types.
                client = new TelroNexSdkClient(config);
                client.Login();
                CommandExecutor executor = new CommandExecutor(client, config);
                // The cast succeeds only if the parser's result is a Dictionary<string, object> at
                // runtime.
                IDictionary<string, object> result = executor.Execute((Dictionary<string, object>)command);
                Console.WriteLine(JsonWriter.Write(result));
                return 0;
            }
            catch (Exception ex)
            {
                // Update and void failures that match known SDK phrases become an ok-style
                // structured result on stdout with exit code 0. Any other failure is a JSON error
                // on stderr with exit code 2.
                IDictionary<string, object> structuredFailure = BuildStructuredExecutionFailure(ex, command, config, commandId, type);
                if (structuredFailure != null)
                {
                    Console.WriteLine(JsonWriter.Write(structuredFailure));
                    return 0;
                }
                // connectorId is always passed empty here, while the structured path reads it from
                // the command.
                Console.Error.WriteLine(JsonWriter.Write(DecorateExecutionException(ex, commandId, type, config == null ? "" : config.CompanyId, "")));
                return 2;
            }
            finally
            {
                if (client != null) client.Logout();
            }
        }

        // Any unrecognized subcommand ends here with exit code 2.
        Console.Error.WriteLine("Unknown command: " + args[0]);
        Console.Error.WriteLine("Run with --help for usage.");
        return 2;
    }

    /// <summary>
    /// Returns null when the failure matches neither known case, which Main takes as the signal to
    /// report a plain error. An update- type is tested only against the edit phrases and a
    /// void-/cancel- type only against the void phrases. For example, type "update-invoice" with an
    /// inner message "Record not found" lowercases to a match and yields a blocked-edit result with
    /// documentNotFound set to true.
    /// </summary>
    private static IDictionary<string, object> BuildStructuredExecutionFailure(
        Exception ex,
        IDictionary<string, object> command,
        ConnectorConfig config,
        string commandId,
        string type)
    {
        if (IsUpdateCommand(type) && IsDocumentNotFoundOrNotEditable(ex))
        {
            IDictionary<string, object> result = CommandExecutor.GuardedEditBlocked(type, ex.Message);
            result["documentNotFound"] = true;
            DecorateStructuredExecutionFailure(result, ex, command, config, commandId, type);
            return result;
        }
        if (IsVoidCommand(type) && IsDocumentAlreadyVoidOrCannotCancel(ex))
        {
            IDictionary<string, object> result = CommandExecutor.GuardedVoidBlocked(type, ex.Message);
            result["alreadyVoidOrCannotCancel"] = true;
            DecorateStructuredExecutionFailure(result, ex, command, config, commandId, type);
            return result;
        }
        return null;
    }

    /// <summary>
    /// Overwrites any keys of the same name in the result. companyId falls back to the command's
    /// own companyId when the config was never loaded, for example when Load threw.
    /// </summary>
    private static void DecorateStructuredExecutionFailure(
        IDictionary<string, object> result,
        Exception ex,
        IDictionary<string, object> command,
        ConnectorConfig config,
        string commandId,
        string type)
    {
        result["originalErrorType"] = ex.GetType().FullName;
        result["originalMessage"] = ex.Message;
        result["commandId"] = commandId;
        result["type"] = type;
        result["companyId"] = config == null ? Optional(command, "companyId", "") : config.CompanyId;
        result["connectorId"] = Optional(command, "connectorId", "");
        result["writeApiLicenseStatus"] = "unknown";
        result["writeApiLicenseMessage"] = "TelroNex API/Control API license was not confirmed.";
    }

    /// <summary>
    /// The prefix match ignores case, so "Update-Invoice" counts; null or empty types never match.
    /// </summary>
    private static bool IsUpdateCommand(string type)
    {
        return !String.IsNullOrEmpty(type) && type.StartsWith("update-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Either the void- or the cancel- prefix qualifies, with case ignored.
    /// </summary>
    private static bool IsVoidCommand(string type)
    {
        return !String.IsNullOrEmpty(type) && (type.StartsWith("void-", StringComparison.OrdinalIgnoreCase)
            || type.StartsWith("cancel-", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Matches against the lowercased text of the whole exception chain, type names included, so a
    /// phrase found only in an inner exception still counts. The last test matches any text
    /// containing "void document".
    /// </summary>
    private static bool IsDocumentNotFoundOrNotEditable(Exception ex)
    {
        string text = FlattenExceptionText(ex).ToLowerInvariant();
        return text.IndexOf("not found or cannot be edited", StringComparison.Ordinal) >= 0
            || text.IndexOf("document was not found", StringComparison.Ordinal) >= 0
            || text.IndexOf("record not found", StringComparison.Ordinal) >= 0
            || text.IndexOf("not allowed to save void document", StringComparison.Ordinal) >= 0
            || text.IndexOf("void document", StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Uses the same whole-chain lowercased text as the edit check. Any of the four phrases marks
    /// the document as already void or not cancellable.
    /// </summary>
    private static bool IsDocumentAlreadyVoidOrCannotCancel(Exception ex)
    {
        string text = FlattenExceptionText(ex).ToLowerInvariant();
        return text.IndexOf("current document status (void)", StringComparison.Ordinal) >= 0
            || text.IndexOf("already void", StringComparison.Ordinal) >= 0
            || text.IndexOf("unable to (cancel document)", StringComparison.Ordinal) >= 0
            || text.IndexOf("cannot cancel", StringComparison.Ordinal) >= 0;
    }

    private static void PrintHelp()
    {
        Console.WriteLine("TelroNex Connector Console Usage: TelroNex.Connector.Console.exe [--help|--version] commands: configure discover-databases import-companies export-companies companies remove-company set-company-state policy policy-presets policy-preset doctor health execute support-bundle");
    }

    /// <summary>
    /// Accepts the same values as IsTruthy: true, yes or 1 in any case. Null and every other value
    /// give false.
    /// </summary>
    private static bool ParseBool(string value)
    {
        return String.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
            || String.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
            || String.Equals(value, "1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Two pre-passes run before anything is saved: one rejects duplicate ids across the whole
    /// file, the other checks whether any row asks to be the default. Rows are then saved one at a
    /// time, so an error on a later row leaves the earlier rows already saved.
    /// </summary>
    private static int ImportCompanies(
        string csvPath,
        string defaultServer,
        string defaultUser,
        string defaultPassword,
        string defaultSqlUser,
        string defaultSqlPassword)
    {
        if (!File.Exists(csvPath))
        {
            throw new FileNotFoundException("Import file was not found.", csvPath);
        }

        // Runs after the existence check, so a missing file fails with FileNotFoundException
        // rather than an open error.
        RejectNonCsvImportFile(csvPath);
        string[] lines = File.ReadAllLines(csvPath);
        ValidateNoDuplicateCompanyIds(lines);
        int count = 0;
        int lineNumber = 0;
        Dictionary<string, int> columns = null;
        // Rechecks duplicates against each normalized id as rows are saved, using the same
        // case-insensitive comparison as the pre-pass.
        HashSet<string> importedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool defaultAssigned = false;
        // Computed up front because the default choice for the first data row depends on whether
        // any later row asks for it.
        bool csvRequestsAnyDefault = CsvRequestsAnyDefault(lines);
        foreach (string raw in lines)
        {
            lineNumber++;
            string trimmed = raw.Trim();
            // Blank and # comment lines are skipped but still counted, so error messages report
            // 1-based physical line numbers.
            if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            List<string> fields = SplitCsvLine(trimmed);
            // A header is recognized only while none has been seen and only if its first field is
            // companyId. Without one, fields are read by position: companyId, database, server,
            // user, password, sqlUser, sqlPassword, makeDefault.
            if (columns == null && fields.Count > 0 && String.Equals(fields[0], "companyId", StringComparison.OrdinalIgnoreCase))
            {
                columns = BuildCsvHeader(fields);
                continue;
            }

            // Applies with or without a header, so a row with a single field is rejected even if
            // the header names other columns.
            if (fields.Count < 2)
            {
                throw new InvalidDataException("CSV line " + lineNumber + " must include at least companyId,database.");
            }

            string companyId = CsvValue(fields, columns, "companyId", 0, "");
            string database = CsvValue(fields, columns, "database", 1, "");
            string server = CsvValue(fields, columns, "server", 2, defaultServer);
            string user = CsvValue(fields, columns, "user", 3, defaultUser);
            string password = CsvValue(fields, columns, "password", 4, defaultPassword);
            string sqlUser = CsvValue(fields, columns, "sqlUser", 5, defaultSqlUser);
            string sqlPassword = CsvValue(fields, columns, "sqlPassword", 6, defaultSqlPassword);
            // The positional index -1 means files without a header always import rows as active;
            // only a header with an active column can mark rows inactive.
            bool active = IsTruthy(CsvValue(fields, columns, "active", -1, "true"));
            bool makeDefault = IsTruthy(CsvValue(fields, columns, "makeDefault", 7, ""));
            string normalizedCompanyId = ConnectorConfig.NormalizeCompanyId(companyId);
            if (!importedIds.Add(normalizedCompanyId))
            {
                throw new InvalidDataException("Duplicate companyId in CSV import: " + normalizedCompanyId + " at line " + lineNumber.ToString(CultureInfo.InvariantCulture) + ".");
            }
            companyId = normalizedCompanyId;
            if (String.IsNullOrEmpty(server) || String.IsNullOrEmpty(user) || String.IsNullOrEmpty(password))
            {
                throw new InvalidDataException("CSV line " + lineNumber + " is missing server, user, or password. Provide columns or --server --user --password defaults.");
            }

            // If only row B of rows A, B, C asks to be the default, anyRequested is true, so A is
            // not the default, B is, and C is not. If no row asks, the first data row becomes the
            // default. If several rows ask, only the first of them gets it.
            bool shouldBeDefault = (makeDefault && !defaultAssigned) || (count == 0 && !csvRequestsAnyDefault);
            if (shouldBeDefault) defaultAssigned = true;
            // Inactive rows are saved first and then switched off, so the save itself never
            // receives the active flag.
            ConnectorConfig.Save(ConnectorConfig.DefaultPath, companyId, server, database, user, password, sqlUser, sqlPassword, DataProtectionScope.LocalMachine, shouldBeDefault);
            if (!active)
            {
                ConnectorConfig.SetCompanyActive(ConnectorConfig.DefaultPath, companyId, false);
            }
            // Each imported company gets its policy entry ensured, the same step configure
            // performs.
            CommandPolicy.EnsureDefaultPolicy(companyId);
            count++;
        }

        return count;
    }

    /// <summary>
    /// Only the first two bytes are inspected; the rest of the file is not validated here.
    /// </summary>
    private static void RejectNonCsvImportFile(string csvPath)
    {
        using (FileStream stream = File.OpenRead(csvPath))
        {
            // The length guard keeps empty and one-byte files from being read. Short-circuiting
            // means the second byte is read only when the first one matched.
            if (stream.Length >= 2 && stream.ReadByte() == 0x50 && stream.ReadByte() == 0x4B)
            {
                throw new InvalidDataException("This file is not a CSV text file. It looks like a ZIP/Excel/Numbers file even though the name ends with .csv. Export or Save As CSV, then import that CSV file.");
            }
        }
    }

    /// <summary>
    /// Applies the same skipping and header rules as the import loop, so its answer matches the
    /// rows the import will actually see.
    /// </summary>
    private static bool CsvRequestsAnyDefault(IEnumerable<string> lines)
    {
        int lineNumber = 0;
        Dictionary<string, int> columns = null;
        foreach (string raw in lines)
        {
            lineNumber++;
            string trimmed = raw.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            List<string> fields = SplitCsvLine(trimmed);
            if (columns == null && fields.Count > 0 && String.Equals(fields[0], "companyId", StringComparison.OrdinalIgnoreCase))
            {
                columns = BuildCsvHeader(fields);
                continue;
            }

            if (IsTruthy(CsvValue(fields, columns, "makeDefault", 7, "")))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Starts from the config-level bundle and adds queue counts, service status and up to the last
    /// 20 audit entries.
    /// </summary>
    private static IDictionary<string, object> BuildSupportBundle()
    {
        IDictionary<string, object> bundle = ConnectorConfig.SupportBundle(VersionText);
        bundle["queue"] = QueueCounts();
        bundle["serviceStatus"] = LocalApiConfig.ReadServiceStatus();
        bundle["auditTail"] = ReadAuditTail(20);
        return bundle;
    }

    /// <summary>
    /// Builds a health report without throwing for an install lookup failure or for individual
    /// login failures; each problem is recorded as a field instead.
    /// </summary>
    private static IDictionary<string, object> BuildDoctorReport(bool checkLogin)
    {
        IList<ConnectorConfig.CompanySummary> companies = ConnectorConfig.ListCompanies(ConnectorConfig.DefaultPath);
        string telroNexPath = "";
        string telroNexSource = "";
        string telroNexError = "";
        try
        {
            // A resolution failure is captured as telroNexError rather than rethrown, so the rest
            // of the report can still be built.
            telroNexPath = TelroNexAssemblyLoader.ResolveInstallPath("");
            telroNexSource = TelroNexAssemblyLoader.TelroNexInstallSource;
        }
        catch (Exception ex)
        {
            telroNexError = ex.Message;
        }

        List<object> companyChecks = new List<object>();
        // Stays true when no login was attempted, including when there are no companies at all.
        bool allLoginOk = true;
        foreach (ConnectorConfig.CompanySummary company in companies)
        {
            Dictionary<string, object> check = new Dictionary<string, object>
            {
                { "companyId", company.CompanyId },
                { "database", company.Database },
                { "server", company.Server },
                { "sqlAuth", company.SqlAuth },
                { "active", company.Active },
                { "policyCommands", CommandPolicy.GetAllowedCommands(company.CompanyId).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length },
                { "writeApiLicenseStatus", "unknown" },
                { "writeApiLicenseMessage", "TelroNex API/Control API license not tested. Read commands may work while create, edit, void, and delete are blocked." }
            };
            // Only active companies are logged in, and only when the login check was requested.
            if (checkLogin && company.Active)
            {
                TelroNexSdkClient client = null;
                try
                {
                    ConnectorConfig config = ConnectorConfig.Load(ConnectorConfig.DefaultPath, company.CompanyId);
                    config.BaseDirectory = StartupDirectory;
                    client = new TelroNexSdkClient(config);
                    client.Login();
                    check["loginOk"] = true;
                }
                catch (Exception ex)
                {
                    allLoginOk = false;
                    check["loginOk"] = false;
                    check["loginError"] = ex.Message;
                }
                finally
                {
                    if (client != null) client.Logout();
                }
            }
            else
            {
                // True whenever no login was attempted. With checkLogin on, an inactive company
                // reports true without any login.
                check["loginOk"] = !checkLogin || !company.Active;
            }
            companyChecks.Add(check);
        }

        bool configExists = File.Exists(ConnectorConfig.DefaultPath);
        // When install resolution failed, telroNexPath stays empty and this is false.
        bool installExists = Directory.Exists(telroNexPath);
        bool hasCompanies = companies.Count > 0;
        object serviceStatus = LocalApiConfig.ReadServiceStatus();
        // ok requires an existing install folder, an existing config file, at least one company
        // and, when requested, every login succeeding.
        return new Dictionary<string, object>
        {
            { "ok", installExists && configExists && hasCompanies && (!checkLogin || allLoginOk) },
            { "version", VersionText },
            { "telroNexInstallPath", telroNexPath },
            { "telroNexInstallSource", telroNexSource },
            { "telroNexInstallExists", installExists },
            { "telroNexInstallError", telroNexError },
            { "configPath", ConnectorConfig.DefaultPath },
            { "configExists", configExists },
            { "companyCount", companies.Count },
            { "loginChecked", checkLogin },
            { "loginOk", !checkLogin ? true : allLoginOk },
            { "writeApiLicenseStatus", "unknown" },
            { "writeApiLicenseMessage", "TelroNex API/Control API license is required for external write/save transactions." },
            { "queue", QueueCounts() },
            { "serviceStatus", serviceStatus },
            { "companies", companyChecks }
        };
    }

    /// <summary>
    /// When the chain looks like a license problem, errorType and message are replaced with fixed
    /// license text. Otherwise they come from the innermost exception. The outer exception, the
    /// root exception and the full chain text are all reported as well.
    /// </summary>
    private static IDictionary<string, object> DecorateExecutionException(
        Exception ex,
        string commandId,
        string type,
        string companyId,
        string connectorId)
    {
        bool licenseError = ClassifyTelroNexApiLicenseError(ex);
        Exception root = InnermostException(ex);
        return new Dictionary<string, object>
        {
            { "ok", false },
            { "errorType", licenseError ? "TelroNexApiLicenseRequired" : root.GetType().FullName },
            { "message", licenseError ? "TelroNex API/Control API license or write permission is required for external save transactions. Read commands may work, but create, edit, void, and delete can be blocked by TelroNex until the license is enabled for this account book." : root.Message },
            { "originalErrorType", ex.GetType().FullName },
            { "originalMessage", ex.Message },
            { "rootErrorType", root.GetType().FullName },
            { "rootMessage", root.Message },
            { "exceptionText", FlattenExceptionText(ex).Trim() },
            { "writeApiLicenseStatus", licenseError ? "blocked" : "unknown" },
            { "writeApiLicenseMessage", licenseError ? "TelroNex blocked or failed an external save. Enable/check TelroNex API/Control API license for this account book." : "TelroNex API/Control API license was not confirmed." },
            { "commandId", commandId },
            { "type", type },
            { "companyId", companyId },
            { "connectorId", connectorId }
        };
    }

    /// <summary>
    /// Tests the lowercased chain text for each phrase in turn, and any single hit is enough. The
    /// last rule needs both phrases: a save-failed wrapper around a NullReferenceException matches
    /// because the inner type name appears in the flattened text as
    /// "system.nullreferenceexception".
    /// </summary>
    private static bool ClassifyTelroNexApiLicenseError(Exception ex)
    {
        string text = FlattenExceptionText(ex).ToLowerInvariant();
        if (text.IndexOf("api license", StringComparison.Ordinal) >= 0)
        {
            return true;
        }
        if (text.IndexOf("control api", StringComparison.Ordinal) >= 0)
        {
            return true;
        }
        if (text.IndexOf("api/control api", StringComparison.Ordinal) >= 0)
        {
            return true;
        }
        if (text.IndexOf("not licensed", StringComparison.Ordinal) >= 0)
        {
            return true;
        }
        if (text.IndexOf("license required", StringComparison.Ordinal) >= 0)
        {
            return true;
        }
        if (text.IndexOf("external save", StringComparison.Ordinal) >= 0)
        {
            return true;
        }
        return text.IndexOf("save failed inside telronex sdk", StringComparison.Ordinal) >= 0
            && text.IndexOf("nullreferenceexception", StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Walks InnerException links to the deepest one; an exception with no inner exception is
    /// returned as is.
    /// </summary>
    private static Exception InnermostException(Exception ex)
    {
        Exception current = ex;
        while (current != null && current.InnerException != null)
        {
            current = current.InnerException;
        }
        return current ?? ex;
    }

    /// <summary>
    /// Produces "Type: Message " for each level, outermost first. The trailing space is left in
    /// place; DecorateExecutionException trims it for its exceptionText field.
    /// </summary>
    private static string FlattenExceptionText(Exception ex)
    {
        StringBuilder builder = new StringBuilder();
        Exception current = ex;
        while (current != null)
        {
            builder.Append(current.GetType().FullName).Append(": ").Append(current.Message).Append(" ");
            current = current.InnerException;
        }
        return builder.ToString();
    }

    /// <summary>
    /// The written header matches the import column names, so the file can be imported again once
    /// credentials are filled in. An existing file at the path is overwritten, and the text is
    /// UTF-8 without a byte order mark.
    /// </summary>
    private static int ExportCompanies(string outputPath)
    {
        string parent = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!String.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        IList<ConnectorConfig.CompanySummary> companies = ConnectorConfig.ListCompanies(ConnectorConfig.DefaultPath);
        using (StreamWriter writer = new StreamWriter(outputPath, false, new UTF8Encoding(false)))
        {
            // Starts with #, so the import loops skip this line as a comment.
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
                // The four credential columns are always written empty, whatever the stored config
                // holds.
                writer.Write(Csv(""));
                writer.Write(",");
                writer.Write(Csv(""));
                writer.Write(",");
                writer.Write(Csv(""));
                writer.Write(",");
                writer.Write(Csv(""));
                writer.Write(",");
                // Written as literal true/false so that IsTruthy reads them back unchanged on
                // import.
                writer.Write(company.Active ? "true" : "false");
                writer.Write(",");
                writer.WriteLine(company.IsDefault ? "true" : "false");
            }
        }
        return companies.Count;
    }

    private static List<object> DiscoveryRowsToJson(IEnumerable<DatabaseDiscoveryRow> rows)
    {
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

    /// <summary>
    /// Values containing a comma, quote or line break are wrapped in quotes with inner quotes
    /// doubled, so a,b becomes "a,b" and say "x" becomes "say ""x""". Null is written as empty.
    /// </summary>
    private static string Csv(string value)
    {
        value = value ?? "";
        if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
        {
            return value;
        }
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    private static IDictionary<string, object> QueueCounts()
    {
        // Resolved two levels above the executable's base directory, not the working directory, so
        // the counts do not depend on where the tool is launched from.
        string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "outputs", "telronex-service", "queue"));
        return new Dictionary<string, object>
        {
            { "pending", CountFiles(Path.Combine(root, "pending")) },
            { "processed", CountFiles(Path.Combine(root, "processed")) },
            { "retry", CountFiles(Path.Combine(root, "retry")) },
            { "failed", CountFiles(Path.Combine(root, "failed")) },
            { "results", CountFiles(Path.Combine(root, "results")) }
        };
    }

    private static int CountFiles(string path)
    {
        // A missing folder counts as 0, and only *.json files are counted.
        return Directory.Exists(path) ? Directory.GetFiles(path, "*.json").Length : 0;
    }

    /// <summary>
    /// Reads the whole file and keeps the last maxLines physical lines. Blank lines among them are
    /// skipped, so fewer entries may come back, and each remaining line is parsed as a JSON object.
    /// </summary>
    private static IList<object> ReadAuditTail(int maxLines)
    {
        List<object> values = new List<object>();
        if (!File.Exists(AuditLog.DefaultPath))
        {
            return values;
        }
        string[] lines = File.ReadAllLines(AuditLog.DefaultPath);
        int start = Math.Max(0, lines.Length - maxLines);
        for (int i = start; i < lines.Length; i++)
        {
            if (String.IsNullOrWhiteSpace(lines[i])) continue;
            values.Add(SimpleJsonParser.ParseObjectValues(lines[i]));
        }
        return values;
    }

    /// <summary>
    /// An empty field is treated the same as a missing one, so the fallback applies to both.
    /// </summary>
    private static string FieldOrDefault(IList<string> fields, int index, string fallback)
    {
        if (index < fields.Count && !String.IsNullOrEmpty(fields[index])) return fields[index];
        return fallback;
    }

    /// <summary>
    /// Header names are matched case-insensitively. Blank header cells are ignored, and when a name
    /// repeats, its first column wins.
    /// </summary>
    private static Dictionary<string, int> BuildCsvHeader(IList<string> fields)
    {
        Dictionary<string, int> header = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < fields.Count; i++)
        {
            if (!String.IsNullOrWhiteSpace(fields[i]) && !header.ContainsKey(fields[i]))
            {
                header[fields[i]] = i;
            }
        }
        return header;
    }

    /// <summary>
    /// With a header, the value is looked up by name and a missing column gives the fallback.
    /// Without one, the positional index is used, and a negative index always gives the fallback.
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
    /// Checks the whole file before any row is saved, so a duplicate id stops the import before
    /// anything is written.
    /// </summary>
    private static void ValidateNoDuplicateCompanyIds(IEnumerable<string> lines)
    {
        int lineNumber = 0;
        Dictionary<string, int> columns = null;
        HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string raw in lines)
        {
            lineNumber++;
            string trimmed = raw.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            List<string> fields = SplitCsvLine(trimmed);
            if (columns == null && fields.Count > 0 && String.Equals(fields[0], "companyId", StringComparison.OrdinalIgnoreCase))
            {
                columns = BuildCsvHeader(fields);
                continue;
            }

            string companyId = CsvValue(fields, columns, "companyId", 0, "");
            string normalized = ConnectorConfig.NormalizeCompanyId(companyId);
            if (!ids.Add(normalized))
            {
                throw new InvalidDataException("Duplicate companyId in CSV line " + lineNumber + ": " + normalized + ". Each account book must use a unique companyId.");
            }
        }
    }

    private static bool IsTruthy(string value)
    {
        return String.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
            || String.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
            || String.Equals(value, "1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits one line on commas outside quotes; the quote characters themselves are dropped and
    /// each field is trimmed, spaces inside quotes included. For example, a,"b,c","""" gives a,
    /// then b,c, then a single quote character. A line that ends inside quotes throws.
    /// </summary>
    private static List<string> SplitCsvLine(string line)
    {
        List<string> values = new List<string>();
        StringBuilder current = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (ch == '"')
            {
                // Inside quotes, a doubled quote stands for one literal quote, and the index skips
                // the second one.
                if (quoted && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    // Any other quote toggles the quoted state, so a quote in the middle of a
                    // field also switches comma handling on or off.
                    quoted = !quoted;
                }
                continue;
            }
            if (ch == ',' && !quoted)
            {
                values.Add(current.ToString().Trim());
                current.Length = 0;
                continue;
            }
            current.Append(ch);
        }
        if (quoted)
        {
            throw new FormatException("CSV line has an unterminated quoted value.");
        }
        // The last field is added after the loop, so a trailing comma yields an empty final field.
        values.Add(current.ToString().Trim());
        return values;
    }

    /// <summary>
    /// Expects strict "--key value" pairs. A bare "--" key and a missing value are rejected, and
    /// values cannot begin with "--". Keys are matched case-sensitively, and a repeated key keeps
    /// its last value.
    /// </summary>
    internal static Dictionary<string, string> ParseArgs(string[] args, int start)
    {
        Dictionary<string, string> options = new Dictionary<string, string>();
        for (int i = start; i < args.Length; i++)
        {
            string key = args[i];
            if (!key.StartsWith("--", StringComparison.Ordinal) || key.Length == 2)
            {
                throw new ArgumentException("Unexpected argument: " + key);
            }
            if (i + 1 >= args.Length)
            {
                throw new ArgumentException("Missing value for option: " + key);
            }
            string value = args[++i];
            if (value.StartsWith("--", StringComparison.Ordinal))
            {
                throw new ArgumentException("Missing value for option: " + key);
            }
            options[key.Substring(2)] = value;
        }
        return options;
    }

    /// <summary>
    /// A key that is present with an empty value counts as missing and throws the same error.
    /// </summary>
    internal static string Require(IDictionary<string, string> options, string key)
    {
        string value;
        if (!options.TryGetValue(key, out value) || String.IsNullOrEmpty(value))
        {
            throw new ArgumentException("Missing required option: --" + key);
        }
        return value;
    }

    /// <summary>
    /// An empty value falls back just like a missing key.
    /// </summary>
    internal static string Optional(IDictionary<string, string> options, string key, string fallback)
    {
        string value;
        return options.TryGetValue(key, out value) && !String.IsNullOrEmpty(value) ? value : fallback;
    }

    /// <summary>
    /// Non-string values are converted with Convert.ToString, so a numeric commandId of 42 comes
    /// back as "42". Null and values that convert to empty give the fallback.
    /// </summary>
    internal static string Optional(IDictionary<string, object> options, string key, string fallback)
    {
        object value;
        return options.TryGetValue(key, out value) && value != null && !String.IsNullOrEmpty(Convert.ToString(value))
            ? Convert.ToString(value)
            : fallback;
    }
}
