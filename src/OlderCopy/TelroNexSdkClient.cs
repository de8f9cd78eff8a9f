/*
 * Exposes TelroNex accounting operations as string-keyed result maps by reaching the SDK through
 * reflection, with types and methods looked up by name at run time. Account-book creation refuses
 * to run without a confirm flag. It then validates the name, resolves the password and data
 * folder, and checks that the login list has a row for the server before the SDK creates the
 * database. After that it sets up access rights, appends the book to the A2006.dmf login list, and
 * can save a connector company config. AR/AP reads, listings and single-document fetches pass type
 * and method names to shared helpers, while void and delete go through ArapMutationSpec and
 * InvokeArapMutation. The bank/cash lookup uses the instance dbSetting and session, which must be
 * set first.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using System.Xml;

internal sealed partial class TelroNexSdkClient
{
    private const int AllTableResultRows = -1;
    private const int DefaultTableResultRowLimit = -1;
    /// <summary>
    /// 900 seconds is a 15-minute time-to-live.
    /// </summary>
    private const int IntelligenceCacheTtlSeconds = 900;
    private const int IntelligenceMasterSampleLimit = 20;
    private const int IntelligenceSuggestionLimit = 10;
    private const int IntelligenceTransactionLookbackLimit = 100;
    private const int IntelligenceProbeTimeoutSeconds = 8;
    /// <summary>
    /// Each default sits under its cap: 500 of 1000 for ontology pages, and 100 of 500 for read
    /// items below.
    /// </summary>
    private const int DefaultOntologyPageSize = 500;
    private const int MaxOntologyPageSize = 1000;
    private const int DefaultReadItemsLimit = 100;
    private const int MaxReadItemsLimit = 500;

    private static readonly string[,] ArapKnockOffDocTypeAliases;
    /// <summary>
    /// Supplies the default server, the SQL user, the protected SQL password, the install path and
    /// the protection scope that CreateAccountBook copies into a new connector company.
    /// </summary>
    private readonly ConnectorConfig config;
    /// <summary>
    /// Typed as object because DBSetting is only resolved from the SDK at run time. Its runtime
    /// type selects the ReceiptPaymentSql constructor, so it must be set before any bank/cash
    /// lookup, or GetType on null throws.
    /// </summary>
    private object dbSetting;
    /// <summary>
    /// Its runtime type selects the GetBankCashAcc overload, and it is passed as that call's only
    /// argument.
    /// </summary>
    private object session;
    private static readonly object FieldCatalogLock;
    private static DateTime fieldCatalogCachedAtUtc;
    private static IDictionary<string, object> fieldCatalogCache;
    private static string fieldCatalogCacheKey;
    private static readonly object ItemTemporaryKeyLock;
    private static long itemTemporaryKeySeed;
    private static readonly IDictionary<string, OntologySourceDefinition> OntologySources;
    private static readonly IDictionary<string, OntologyTargetCapability> OntologyTargetCapabilities;

    /// <summary>
    /// Runs the whole creation in this order: guard, credentials, validation, template check, SDK
    /// create, access rights, login-list registration, then the optional connector company. A
    /// failure after the SDK create leaves the new database in place and surfaces as an exception
    /// rather than a result map.
    /// </summary>
    public IDictionary<string, object> CreateAccountBook(IDictionary<string, object> command)
    {
        var payload = PayloadOrCommand(command);
        // Both key names are accepted, and "confirm" is looked up first. Unless the value parses
        // as true, the guarded response comes back before any SQL connection or file access.
        var confirmed = ParseBool(Optional(payload, "confirm", Optional(payload, "confirmed", "false")), false);
        if (!confirmed)
        {
            // Lists the fields needed so a caller can resend the command with them filled in.
            return new Dictionary<string, object>
            {
                { "ok", false },
                { "guarded", true },
                { "message", "create-account-book requires confirm:true because it creates a SQL database, initializes TelroNex access rights, and registers the book in TelroNex login." },
                { "requiredFields", new[] { "databaseName", "companyName", "confirm" } }
            };
        }

        // Checked before the payload is read, so a company without SQL credentials fails even when
        // the payload carries its own sqlUser and sqlPassword.
        if (!config.HasSqlCredentials())
        {
            throw new InvalidOperationException("create-account-book requires SQL credentials in the current connector company config.");
        }

        // Trimmed here and compared against the trimmed config server below, so "HOST1" and "
        // host1 " count as the same server.
        string server = Optional(payload, "server", config.Server).Trim();
        string database = Required(payload, "databaseName").Trim();
        string companyName = Required(payload, "companyName").Trim();
        // Runs before any connection is opened. For example "Books_01" passes, "my-book" fails on
        // the hyphen, and a 121-letter name fails on length.
        ValidateDatabaseName(database);

        string sqlUser = Optional(payload, "sqlUser", config.SqlUser).Trim();
        // An empty or absent sqlPassword falls back to the password stored in the connector
        // config, for the config's own server only. An explicit empty password therefore can't
        // be passed.
        string sqlPassword = Optional(payload, "sqlPassword", "");
        if (string.IsNullOrEmpty(sqlPassword))
        {
            // The stored password is only reused for the configured server, so a payload that
            // names another server must bring its own password.
            if (!server.Equals(config.Server.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("create-account-book requires sqlPassword for a server other than the one in the current connector company config.");
            }
            sqlPassword = config.UnprotectSqlPassword();
        }
        string databaseFolder = Optional(payload, "databaseFolder", "");
        if (string.IsNullOrWhiteSpace(databaseFolder))
        {
            // Asks SQL Server itself for the instance default data path, using the same resolved
            // credentials that will create the book.
            databaseFolder = ReadSqlDefaultDataPath(server, sqlUser, sqlPassword);
        }
        // Runs before the SDK call, so a server with no existing row in the login list stops the
        // command before any database is created.
        EnsureTelroNexLoginTemplate(server);
        // Defaults to January 1 of the current year when neither key is given.
        DateTime fiscalStart = ParseDate(Optional(payload, "fiscalYearStartDate", Optional(payload, "fiscalStartDate", DateTime.Today.Year + "-01-01")));
        // Defaults to the fiscal start, written as yyyy-MM-dd and parsed again.
        DateTime actualStart = ParseDate(Optional(payload, "actualDataStartDate", Optional(payload, "actualStartDate", fiscalStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        // These three values default to Malaysian settings and are passed unchanged to the SDK as
        // its last string arguments.
        string localCurrencyCode = Optional(payload, "localCurrencyCode", "MYR").Trim();
        string countryAlpha2 = Optional(payload, "countryAlpha2", Optional(payload, "country", "MY")).Trim();
        string countriesInJson = Optional(payload, "countriesInJson", "[{\"Alpha2\":\"MY\",\"Name\":\"Malaysia\",\"CurrencyCode\":\"MYR\"}]");

        TelroNexAssemblyLoader.LoadIfExists("TelroNex.ManageAccountBook.dll");
        Type helperType = TelroNexAssemblyLoader.RequireType("TelroNex.ManageAccountBook.AccountBookHelper");
        Type dbSettingType = TelroNexAssemblyLoader.RequireType("TelroNex.Data.DBSetting");
        // Binds to the exact eleven-parameter overload. The final parameter type comes from the
        // runtime DBSetting type, so a different SDK signature gives null and the
        // MissingMethodException below.
        MethodInfo create = helperType.GetMethod(
            "CreateBaseAccountBook",
            BindingFlags.Public | BindingFlags.Static,
            null,
            new[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(DateTime), typeof(DateTime), typeof(string), typeof(string), typeof(string), dbSettingType },
            null);
        if (create == null)
        {
            throw new MissingMethodException(helperType.FullName, "CreateBaseAccountBook(..., localCurrencyCode, countryAlpha2, countriesInJson, fromDBSetting)");
        }

        // The SDK call receives the SQL password but no SQL user, and null for the trailing
        // DBSetting argument. When it returns false, the access-right, login-list and connector
        // steps below are skipped.
        bool ok = Convert.ToBoolean(Invoke(create, null, new object[] { server, sqlPassword, database, databaseFolder, companyName, fiscalStart, actualStart, localCurrencyCode, countryAlpha2, countriesInJson, null }));
        if (!ok)
        {
            return new Dictionary<string, object>
            {
                { "ok", false },
                { "name", "createAccountBook" },
                { "database", database },
                { "companyName", companyName },
                { "server", server },
                { "message", "TelroNex SDK did not create the account book; access rights, login registration and connector company were not set up." }
            };
        }
        // A new DBSetting targets the newly created database with the resolved SQL user and
        // password, instead of the instance dbSetting.
        object aclDbSetting = CreateSqlDbSetting(server, sqlUser, sqlPassword, database);
        AccessRightUpdateResult accessRight = InitializeAccountBookAccessRights(aclDbSetting, server, sqlUser, sqlPassword, database);
        RegistrationResult registration = RegisterAccountBookForTelroNexLogin(server, sqlUser, sqlPassword, database, companyName);
        // Three alias keys are tried in nesting order. An empty result skips saving a connector
        // company.
        string newCompanyId = Optional(payload, "newCompanyId", Optional(payload, "connectorCompanyId", Optional(payload, "targetCompanyId", "")))
            .Trim();
        bool addedConnectorCompany = false;
        if (!string.IsNullOrEmpty(newCompanyId))
        {
            // The TelroNex user and password default to "ADMIN" when not supplied. The result map
            // reports only the user.
            ConnectorConfig.Save(ConnectorConfig.DefaultPath, newCompanyId, server, database, Optional(payload, "telroNexUser", "ADMIN"), Optional(payload, "telroNexPassword", "ADMIN"), sqlUser, sqlPassword, config.TelroNexInstallPath, config.ProtectionScopeValue(), false);
            // Gives the new company a default command policy right after its config is saved.
            CommandPolicy.EnsureDefaultPolicy(newCompanyId);
            addedConnectorCompany = true;
        }
        // At this point ok is always true, because a false result returned earlier.
        // accessRightsUpdated is also always true, since InitializeAccountBookAccessRights either
        // sets it or throws.
        return new Dictionary<string, object>
        {
            { "ok", ok },
            { "name", "createAccountBook" },
            { "database", database },
            { "companyName", companyName },
            { "server", server },
            { "databaseFolder", databaseFolder },
            { "fiscalYearStartDate", fiscalStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
            { "actualDataStartDate", actualStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
            { "localCurrencyCode", localCurrencyCode },
            { "countryAlpha2", countryAlpha2 },
            { "accessRightsUpdated", accessRight.Updated },
            { "accessRightRows", accessRight.Rows },
            { "adminAccessRightRows", accessRight.AdminRows },
            { "registeredInTelroNexLogin", registration.Registered },
            { "registrationPath", registration.Path },
            { "registrationBackup", registration.BackupPath },
            { "newCompanyId", newCompanyId },
            { "addedConnectorCompany", addedConnectorCompany },
            { "defaultTelroNexUser", Optional(payload, "telroNexUser", "ADMIN") },
            { "sdkPath", "TelroNex.ManageAccountBook.AccountBookHelper.CreateBaseAccountBook + TelroNex.Tools.AutoAccessRightUpdate.Create(DBSetting).Update()" }
        };
    }

    /// <summary>
    /// Checks run in order: blank, then the character set, then length. This keeps the name to
    /// ASCII letters, digits and underscore, at most 120 characters.
    /// </summary>
    private static void ValidateDatabaseName(string database)
    {
        if (string.IsNullOrWhiteSpace(database))
        {
            throw new ArgumentException("databaseName is required.");
        }
        if (!Regex.IsMatch(database, "^[A-Za-z0-9_]+$"))
        {
            throw new ArgumentException("databaseName may contain only letters, numbers, and underscore.");
        }
        if (database.Length > 120)
        {
            throw new ArgumentException("databaseName is too long.");
        }
    }

    /// <summary>
    /// Each null becomes an empty string before it reaches the builder. Integrated security is not
    /// set, so the connection uses SQL authentication with the given user and password.
    /// </summary>
    private static string BuildSqlConnectionString(string server, string sqlUser, string sqlPassword, string database)
    {
        SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
        builder.DataSource = server ?? "";
        builder.UserID = sqlUser ?? "";
        builder.Password = sqlPassword ?? "";
        builder.InitialCatalog = database ?? "";
        return builder.ConnectionString;
    }

    private static string ReadSqlDefaultDataPath(string server, string sqlUser, string sqlPassword)
    {
        // Connects to master because the target database may not exist yet.
        using (SqlConnection connection = new SqlConnection(
            BuildSqlConnectionString(server, sqlUser, sqlPassword, "master")))
        {
            connection.Open();
            using (SqlCommand command = connection.CreateCommand())
            {
                // SERVERPROPERTY returns sql_variant, and the CONVERT makes ExecuteScalar yield a
                // string. A NULL result converts to an empty string and leads to the exception
                // below.
                command.CommandText = "SELECT CONVERT(nvarchar(4000), SERVERPROPERTY('InstanceDefaultDataPath'))";
                string value = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new InvalidOperationException("SQL Server did not return InstanceDefaultDataPath; pass databaseFolder explicitly.");
                }
                return value;
            }
        }
    }

    /// <summary>
    /// Builds a DBSetting for the SQL2000 server type, with arguments in constructor order: type,
    /// server, user, password, database. The enum member is parsed by name, so a missing member
    /// throws from Enum.Parse.
    /// </summary>
    private static object CreateSqlDbSetting(string server, string sqlUser, string sqlPassword, string database)
    {
        Type dbSettingType = TelroNexAssemblyLoader.RequireType("TelroNex.Data.DBSetting");
        Type dbServerType = TelroNexAssemblyLoader.RequireType("TelroNex.Data.DBServerType");
        object sql2000 = Enum.Parse(dbServerType, "SQL2000");
        ConstructorInfo ctor = dbSettingType.GetConstructor(new[] { dbServerType, typeof(string), typeof(string), typeof(string), typeof(string) });
        if (ctor == null)
        {
            throw new MissingMethodException(dbSettingType.FullName, ".ctor(DBServerType,string,string,string,string)");
        }
        return Invoke(ctor, new object[] { sql2000, server, sqlUser, sqlPassword, database });
    }

    /// <summary>
    /// Lets the SDK's AutoAccessRightUpdate fill in access rights, then counts the AccessRight
    /// table directly over a separate SqlConnection to report the outcome.
    /// </summary>
    private static AccessRightUpdateResult InitializeAccountBookAccessRights(object dbSetting, string server, string sqlUser, string sqlPassword, string database)
    {
        Type utilType = TelroNexAssemblyLoader.RequireType("TelroNex.Tools.AutoAccessRightUpdate");
        Type dbSettingType = TelroNexAssemblyLoader.RequireType("TelroNex.Data.DBSetting");
        MethodInfo create = utilType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new[] { dbSettingType }, null);
        if (create == null)
        {
            throw new MissingMethodException(utilType.FullName, "Create(DBSetting)");
        }
        object util = Invoke(create, null, new object[] { dbSetting });
        // Looked up by name alone, so this expects a single public instance Update method.
        MethodInfo update = utilType.GetMethod("Update", BindingFlags.Public | BindingFlags.Instance);
        if (update == null)
        {
            throw new MissingMethodException(utilType.FullName, "Update");
        }
        Invoke(update, util, null);

        using (SqlConnection connection = new SqlConnection(
            BuildSqlConnectionString(server, sqlUser, sqlPassword, database)))
        {
            connection.Open();
            using (SqlCommand command = connection.CreateCommand())
            {
                // One command object is reused: the first scalar counts every row, and the second
                // counts only the rows for user 'ADMINS'.
                command.CommandText = "SELECT COUNT(*) FROM dbo.AccessRight";
                int rows = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                command.CommandText = "SELECT COUNT(*) FROM dbo.AccessRight WHERE UserID = 'ADMINS'";
                int adminRows = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                return new AccessRightUpdateResult { Updated = true, Rows = rows, AdminRows = adminRows };
            }
        }
    }

    /// <summary>
    /// Reuses a matching row or appends a new DatabaseInfo row, then rewrites the whole file in
    /// place after writing a timestamped backup.
    /// </summary>
    private static RegistrationResult RegisterAccountBookForTelroNexLogin(string server, string sqlUser, string sqlPassword, string database, string companyName)
    {
        // Same login-list path that EnsureTelroNexLoginTemplate checks before creation.
        string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TelroNex",
            "Accounting 2",
            "A2006.dmf");
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("TelroNex account-book login list was not found.", path);
        }

        XmlDocument document = new XmlDocument();
        // With no resolver, external resources referenced by the file are not fetched while it
        // loads.
        document.XmlResolver = null;
        document.PreserveWhitespace = false;
        document.Load(path);
        XmlNode root = document.SelectSingleNode("/TelroNexDatabase");
        if (root == null)
        {
            throw new InvalidOperationException("TelroNexDatabase root node was not found in A2006.dmf.");
        }
        // If the server and database pair is already listed (case-insensitive), the result reports
        // it as registered with an empty BackupPath, and the file stays untouched.
        foreach (XmlNode existing in root.SelectNodes("DatabaseInfo"))
        {
            if (Text(existing, "ServerName").Equals(server, StringComparison.OrdinalIgnoreCase)
                && Text(existing, "DatabaseName").Equals(database, StringComparison.OrdinalIgnoreCase))
            {
                return new RegistrationResult { Registered = true, Path = path, BackupPath = "" };
            }
        }
        XmlNode existingServerRow = null;
        // The first row for the same server supplies SAName and SAPassword. The password is stored
        // there in TelroNex's encrypted form and can't be produced here.
        foreach (XmlNode candidate in root.SelectNodes("DatabaseInfo"))
        {
            if (Text(candidate, "ServerName").Equals(server, StringComparison.OrdinalIgnoreCase))
            {
                existingServerRow = candidate;
                break;
            }
        }
        // The backup name is the file path plus a fixed suffix and the local time down to the
        // second. Overwrite is on, so two runs in the same second share one backup file.
        string backupPath = path + ".codex-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        File.Copy(path, backupPath, true);
        XmlElement row = document.CreateElement("DatabaseInfo");
        AddXml(document, row, "ServerName", server);
        // By this point the backup copy has already been written.
        if (existingServerRow == null)
        {
            throw new InvalidOperationException("No existing TelroNex account-book entry was found for server " + server + "; cannot safely create encrypted SQL-password entry in A2006.dmf.");
        }
        // Keeps the existing row's SAName when it has one, and otherwise falls back to the SQL
        // user used here.
        AddXml(document, row, "SAName", string.IsNullOrEmpty(Text(existingServerRow, "SAName")) ? sqlUser : Text(existingServerRow, "SAName"));
        AddXml(document, row, "SAPassword", Text(existingServerRow, "SAPassword"));
        AddXml(document, row, "DatabaseName", database);
        AddXml(document, row, "ServerBackupFolder", "");
        AddXml(document, row, "ClientBackupFolder", "");
        AddXml(document, row, "CompanyName", companyName);
        // The remark carries today's local date. RemarkColor and IsRegistered get fixed values.
        AddXml(document, row, "Remark", "Created by TelroNex Cloud connector " + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddXml(document, row, "RemarkColor", "-1");
        // Opens another connection to the new database to read its schema version.
        AddXml(document, row, "DatabaseVersion", ReadDatabaseVersion(server, sqlUser, sqlPassword, database));
        AddXml(document, row, "IsRegistered", "False");
        root.AppendChild(row);

        // Indented UTF-8 without a byte-order mark. Creating the writer on the same path replaces
        // the original file's contents.
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Indent = true;
        settings.Encoding = new UTF8Encoding(false);
        using (XmlWriter writer = XmlWriter.Create(path, settings))
        {
            document.Save(writer);
        }
        return new RegistrationResult { Registered = true, Path = path, BackupPath = backupPath };
    }

    /// <summary>
    /// Read-only pre-check: it passes when any DatabaseInfo row names the server (case-insensitive)
    /// and throws otherwise, without changing the file.
    /// </summary>
    private static void EnsureTelroNexLoginTemplate(string server)
    {
        string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TelroNex",
            "Accounting 2",
            "A2006.dmf");
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("TelroNex account-book login list was not found.", path);
        }
        XmlDocument document = new XmlDocument();
        document.XmlResolver = null;
        document.Load(path);
        XmlNode root = document.SelectSingleNode("/TelroNexDatabase");
        if (root == null)
        {
            throw new InvalidOperationException("TelroNexDatabase root node was not found in A2006.dmf.");
        }
        foreach (XmlNode row in root.SelectNodes("DatabaseInfo"))
        {
            if (Text(row, "ServerName").Equals(server, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }
        throw new InvalidOperationException("No existing TelroNex account-book entry was found for server " + server + "; cannot safely register a new book because TelroNex encrypts the SQL password in A2006.dmf.");
    }

    /// <summary>
    /// Returns the VersionNo of the row with the highest AutoKey. An empty value or any failure of
    /// the query itself yields the fixed fallback string. The connection is opened outside the try,
    /// so connection failures still propagate.
    /// </summary>
    private static string ReadDatabaseVersion(string server, string sqlUser, string sqlPassword, string database)
    {
        using (SqlConnection connection = new SqlConnection(
            BuildSqlConnectionString(server, sqlUser, sqlPassword, database)))
        {
            connection.Open();
            using (SqlCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT TOP 1 VersionNo FROM dbo.DBVersion ORDER BY AutoKey DESC";
                try
                {
                    string value = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                    return string.IsNullOrWhiteSpace(value) ? "2.2.94" : value;
                }
                catch
                {
                    return "2.2.94";
                }
            }
        }
    }

    private static string Text(XmlNode parent, string name)
    {
        // Relative child lookup; a missing child gives an empty string, never null.
        XmlNode node = parent.SelectSingleNode(name);
        return node == null ? "" : node.InnerText;
    }

    private static void AddXml(XmlDocument doc, XmlNode parent, string name, string value)
    {
        XmlElement element = doc.CreateElement(name);
        // A null value produces an empty element rather than no element.
        element.InnerText = value ?? "";
        parent.AppendChild(element);
    }

    public IDictionary<string, object> ReadAROutstanding(IDictionary<string, object> command)
    {
        // The flag selects the side: true for AR, false for AP. The same convention applies to the
        // other AR/AP pairs below.
        return ReadOutstanding(command, true);
    }

    public IDictionary<string, object> ReadAPOutstanding(IDictionary<string, object> command)
    {
        return ReadOutstanding(command, false);
    }

    public IDictionary<string, object> ReadAROutstandingDocuments(IDictionary<string, object> command)
    {
        return ReadOutstandingDocuments(command, true);
    }

    public IDictionary<string, object> ReadAPOutstandingDocuments(IDictionary<string, object> command)
    {
        return ReadOutstandingDocuments(command, false);
    }

    public IDictionary<string, object> ListARPayments()
    {
        // Passes the result key, the SDK data-access type name and its load method name to the
        // shared listing helper.
        return LoadDocumentListing(
            "arPayments",
            "TelroNex.ARAP.ARPayment.ARPaymentDataAccess",
            "LoadARPaymentData");
    }

    private DataTable GetReceiptPaymentBankCashAccountsTable()
    {
        Type receiptPaymentSqlType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.ReceiptPayment.ReceiptPaymentSql");
        // Includes non-public constructors, and binds by the runtime type of dbSetting.
        ConstructorInfo ctor = receiptPaymentSqlType.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { dbSetting.GetType() }, null);
        if (ctor == null)
        {
            throw new MissingMethodException(receiptPaymentSqlType.FullName, ".ctor(DBSetting)");
        }
        object sqlDataAccess = Invoke(ctor, new object[] { dbSetting });
        MethodInfo method = receiptPaymentSqlType.GetMethod("GetBankCashAcc", BindingFlags.Public | BindingFlags.Instance, null, new[] { session.GetType() }, null);
        if (method == null)
        {
            throw new MissingMethodException(receiptPaymentSqlType.FullName, "GetBankCashAcc(UserSession)");
        }
        object result = Invoke(method, sqlDataAccess, new object[] { session });
        // The "as" cast turns a non-DataTable result into null, which the caller treats the same
        // as an empty table.
        return result as DataTable;
    }

    /// <summary>
    /// Turns the SDK's bank/cash accounts into account number and description pairs, optionally
    /// filtered by the requested account numbers, and returns them in two array orientations.
    /// </summary>
    private ReceiptPaymentBankCashSelection BuildReceiptPaymentBankCashSelection(IDictionary<string, object> command)
    {
        DataTable accounts = GetReceiptPaymentBankCashAccountsTable();
        if (accounts == null || accounts.Rows.Count == 0)
        {
            throw new InvalidOperationException("TelroNex did not return any bank/cash accounts for ReceiptPayment inquiry.");
        }

        // An empty set means no filter, so every account with a number is kept.
        HashSet<string> requestedAccounts = ParseRequestedAccountNos(command);
        List<string[]> rows = new List<string[]>();
        foreach (DataRow row in accounts.Rows)
        {
            // Takes the first of these candidate columns that yields a value, so the code works
            // whichever column name the SDK's table uses. Rows with no account number are dropped.
            string accNo = FirstTableValue(row, accounts, new[] { "AccNo", "AccountNo", "Code", "BankCashAcc" });
            if (string.IsNullOrEmpty(accNo))
            {
                continue;
            }
            if (requestedAccounts.Count > 0 && !requestedAccounts.Contains(accNo))
            {
                continue;
            }
            string description = FirstTableValue(row, accounts, new[] { "Description", "AccName", "AccountName", "BankCashAccName", "CompanyName" });
            rows.Add(new string[] { accNo, description });
        }

        // Reached when a filter excluded every account, or when no row had an account number.
        if (rows.Count == 0)
        {
            throw new InvalidOperationException("No bank/cash accounts matched the requested accountNo/accountNos filter.");
        }

        // For three accounts, variantA is [2,3] with numbers in row 0 and descriptions in row 1,
        // and variantB is [3,2] with one account per row. The second account's number sits at
        // variantA[0,1] and variantB[1,0]. Null descriptions become "".
        string[,] variantA = new string[2, rows.Count];
        string[,] variantB = new string[rows.Count, 2];
        List<string> accountNos = new List<string>();
        for (int i = 0; i < rows.Count; i++)
        {
            variantA[0, i] = rows[i][0];
            variantA[1, i] = rows[i][1] ?? "";
            variantB[i, 0] = rows[i][0];
            variantB[i, 1] = rows[i][1] ?? "";
            accountNos.Add(rows[i][0]);
        }

        // The two labels name the shapes, and the last argument joins the numbers, e.g. "1000,
        // 1010, 1020".
        return new ReceiptPaymentBankCashSelection(variantA, "2-by-account-count", variantB, "account-count-by-2", accountNos.ToArray(), string.Join(", ", accountNos.ToArray()));
    }

    public IDictionary<string, object> ListAPPayments()
    {
        return LoadDocumentListing(
            "apPayments",
            "TelroNex.ARAP.APPayment.APPaymentDataAccess",
            "LoadAPPaymentData");
    }

    public IDictionary<string, object> ListARDeposits()
    {
        // Deposits go through their own helper instead of LoadDocumentListing, using the same
        // AR/AP flag.
        return ListDepositDocuments(true);
    }

    public IDictionary<string, object> ListAPDeposits()
    {
        return ListDepositDocuments(false);
    }

    public IDictionary<string, object> ListARInvoices()
    {
        return LoadDocumentListing(
            "arInvoices",
            "TelroNex.ARAP.ARInvoice.ARInvoiceDataAccess",
            "LoadARInvoiceData");
    }

    public IDictionary<string, object> ListAPInvoices()
    {
        return LoadDocumentListing(
            "apInvoices",
            "TelroNex.ARAP.APInvoice.APInvoiceDataAccess",
            "LoadAPInvoiceData");
    }

    public IDictionary<string, object> ListARRefunds()
    {
        return LoadDocumentListing(
            "arRefunds",
            "TelroNex.ARAP.ARRefund.ARRefundDataAccess",
            "LoadARRefundData");
    }

    public IDictionary<string, object> ListAPRefunds()
    {
        return LoadDocumentListing(
            "apRefunds",
            "TelroNex.ARAP.APRefund.APRefundDataAccess",
            "LoadAPRefundData");
    }

    public IDictionary<string, object> ListARCreditNotes()
    {
        return LoadDocumentListing(
            "arCreditNotes",
            "TelroNex.ARAP.ARCN.ARCNDataAccess",
            "LoadARCNData");
    }

    public IDictionary<string, object> ListARDebitNotes()
    {
        return LoadDocumentListing(
            "arDebitNotes",
            "TelroNex.ARAP.ARDN.ARDNDataAccess",
            "LoadARDNData");
    }

    public IDictionary<string, object> ListAPCreditNotes()
    {
        return LoadDocumentListing(
            "apCreditNotes",
            "TelroNex.ARAP.APCN.APCNDataAccess",
            "LoadAPCNData");
    }

    public IDictionary<string, object> ListAPDebitNotes()
    {
        return LoadDocumentListing(
            "apDebitNotes",
            "TelroNex.ARAP.APDN.APDNDataAccess",
            "LoadAPDNData");
    }

    public IDictionary<string, object> ListARAPContras()
    {
        return LoadDocumentListing(
            "arapContras",
            "TelroNex.ARAP.Contra.ContraDataAccess",
            "LoadContraData");
    }

    public IDictionary<string, object> GetARPayment(IDictionary<string, object> command)
    {
        // The last argument names an extra data-access method for linked rows: "LoadPaidDocuments"
        // here and for refunds, credit notes and contras, "LoadPayments" for debit notes.
        return GetArapDocument("arPayment", "TelroNex.ARAP.ARPayment.ARPaymentDataAccess", "GetARPayment", command, "LoadPaidDocuments");
    }

    public IDictionary<string, object> GetAPPayment(IDictionary<string, object> command)
    {
        return GetArapDocument("apPayment", "TelroNex.ARAP.APPayment.APPaymentDataAccess", "GetAPPayment", command, "LoadPaidDocuments");
    }

    public IDictionary<string, object> GetARDeposit(IDictionary<string, object> command)
    {
        return GetDepositDocument(command, true);
    }

    public IDictionary<string, object> GetAPDeposit(IDictionary<string, object> command)
    {
        return GetDepositDocument(command, false);
    }

    public IDictionary<string, object> GetARInvoice(IDictionary<string, object> command)
    {
        // Invoices pass an empty name, so no linked-row method is named.
        return GetArapDocument("arInvoice", "TelroNex.ARAP.ARInvoice.ARInvoiceDataAccess", "GetARInvoice", command, "");
    }

    public IDictionary<string, object> GetAPInvoice(IDictionary<string, object> command)
    {
        return GetArapDocument("apInvoice", "TelroNex.ARAP.APInvoice.APInvoiceDataAccess", "GetAPInvoice", command, "");
    }

    public IDictionary<string, object> GetARRefund(IDictionary<string, object> command)
    {
        return GetArapDocument("arRefund", "TelroNex.ARAP.ARRefund.ARRefundDataAccess", "GetARRefund", command, "LoadPaidDocuments");
    }

    public IDictionary<string, object> GetAPRefund(IDictionary<string, object> command)
    {
        return GetArapDocument("apRefund", "TelroNex.ARAP.APRefund.APRefundDataAccess", "GetAPRefund", command, "LoadPaidDocuments");
    }

    public IDictionary<string, object> GetARCreditNote(IDictionary<string, object> command)
    {
        return GetArapDocument("arCreditNote", "TelroNex.ARAP.ARCN.ARCNDataAccess", "GetARCN", command, "LoadPaidDocuments");
    }

    public IDictionary<string, object> GetARDebitNote(IDictionary<string, object> command)
    {
        return GetArapDocument("arDebitNote", "TelroNex.ARAP.ARDN.ARDNDataAccess", "GetARDN", command, "LoadPayments");
    }

    public IDictionary<string, object> GetAPCreditNote(IDictionary<string, object> command)
    {
        return GetArapDocument("apCreditNote", "TelroNex.ARAP.APCN.APCNDataAccess", "GetAPCN", command, "LoadPaidDocuments");
    }

    public IDictionary<string, object> GetAPDebitNote(IDictionary<string, object> command)
    {
        return GetArapDocument("apDebitNote", "TelroNex.ARAP.APDN.APDNDataAccess", "GetAPDN", command, "LoadPayments");
    }

    public IDictionary<string, object> GetARAPContra(IDictionary<string, object> command)
    {
        return GetArapDocument("arapContra", "TelroNex.ARAP.Contra.ContraDataAccess", "GetContra", command, "LoadPaidDocuments");
    }

    public IDictionary<string, object> CancelArapDocument(string commandType, IDictionary<string, object> command)
    {
        // The "void-" prefix maps the command type to a spec whose cancel method is used. Deletes
        // below use "delete-" and the delete method.
        ArapMutationSpec spec = ArapMutationSpec.ForCommandType(commandType, "void-");
        return InvokeArapMutation(spec, command, true);
    }

    public IDictionary<string, object> DeleteArapDocument(string commandType, IDictionary<string, object> command)
    {
        ArapMutationSpec spec = ArapMutationSpec.ForCommandType(commandType, "delete-");
        return InvokeArapMutation(spec, command, false);
    }

    /// <summary>
    /// Creates the spec's data-access object, picks the cancel or delete method by the flag, and
    /// reports the operation label the invoke helper returns.
    /// </summary>
    private IDictionary<string, object> InvokeArapMutation(ArapMutationSpec spec, IDictionary<string, object> command, bool cancel)
    {
        object dataAccess = CreateDataAccess(spec.DataAccessType);
        string methodName = cancel ? spec.CancelMethod : spec.DeleteMethod;
        string actionName = cancel ? "Cancel" : "Delete";
        string operationUsed = InvokeArapMutationByReference(dataAccess, methodName, command);
        // "ok" only means the SDK call returned without throwing. docNo, docKey and reason are
        // echoed from the command, not read back from TelroNex.
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", spec.ResultName + actionName },
            { "operationUsed", operationUsed },
            { "docNo", Optional(command, "docNo", "") },
            { "docKey", Optional(command, "docKey", "") },
            { "reason", Optional(command, "reason", "") },
            { "message", actionName + " submitted to TelroNex SDK. TelroNex may reject posted, linked, knocked-off, permission-blocked, or API-license-blocked documents." }
        };
    }
}
