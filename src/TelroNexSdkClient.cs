/*
 * Creates a new accounting book and exposes read, list and mutation calls over the
 * accounts-receivable and accounts-payable documents of an external accounting SDK, reaching that
 * SDK only through reflection on type and method names resolved by TelroNexAssemblyLoader.
 * Account-book creation runs in a fixed order: check the server's login list, create the database
 * through the SDK, seed access rights, append a login-list entry, then optionally save a connector
 * company. The AR and AP public methods are thin wrappers that pass a side flag, or an SDK
 * data-access type name and method name, to shared loaders. Those loaders, and the bank/cash
 * lookup, depend on the instance's dbSetting and session objects. The static catalog cache and key
 * seed are shared by every instance in the process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

internal sealed partial class TelroNexSdkClient
{
    private const int AllTableResultRows = -1;
    private const int DefaultTableResultRowLimit = -1;
    private const int IntelligenceCacheTtlSeconds = 900;
    private const int IntelligenceMasterSampleLimit = 20;
    private const int IntelligenceSuggestionLimit = 10;
    private const int IntelligenceTransactionLookbackLimit = 100;
    private const int IntelligenceProbeTimeoutSeconds = 8;
    private const int DefaultOntologyPageSize = 500;
    private const int MaxOntologyPageSize = 1000;
    private const int DefaultReadItemsLimit = 100;
    private const int MaxReadItemsLimit = 500;
    /// <summary>
    /// Each row pairs an AR- or AP-prefixed spelling of a document type, in column 0, with one of
    /// three shared ARAP names, in column 1. AR and AP variants of the same kind map to the same
    /// target, so both AR_CN and AP_CN become ARAP_CN.
    /// </summary>
    private static readonly string[,] ArapKnockOffDocTypeAliases = new string[,]
    {
        { "AR_CN", "ARAP_CN" },
        { "AR_CreditNote", "ARAP_CN" },
        { "ARCreditNote", "ARAP_CN" },
        { "ARAP_CreditNote", "ARAP_CN" },
        { "AR_DN", "ARAP_DN" },
        { "AR_DebitNote", "ARAP_DN" },
        { "ARDebitNote", "ARAP_DN" },
        { "ARAP_DebitNote", "ARAP_DN" },
        { "AR_CashRefund", "ARAP_Refund" },
        { "ARCashRefund", "ARAP_Refund" },
        { "AR_Refund", "ARAP_Refund" },
        { "ARRefund", "ARAP_Refund" },
        { "ARAPRefund", "ARAP_Refund" },
        { "AP_CN", "ARAP_CN" },
        { "AP_CreditNote", "ARAP_CN" },
        { "APCreditNote", "ARAP_CN" },
        { "APAP_CreditNote", "ARAP_CN" },
        { "AP_DN", "ARAP_DN" },
        { "AP_DebitNote", "ARAP_DN" },
        { "APDebitNote", "ARAP_DN" },
        { "APAP_DebitNote", "ARAP_DN" },
        { "AP_CashRefund", "ARAP_Refund" },
        { "APCashRefund", "ARAP_Refund" },
        { "AP_Refund", "ARAP_Refund" },
        { "APRefund", "ARAP_Refund" },
        { "APAPRefund", "ARAP_Refund" }
    };

    /// <summary>
    /// Set once per instance and read for SQL credentials, server, install path and protection
    /// scope.
    /// </summary>
    private readonly ConnectorConfig config;
    /// <summary>
    /// Held as object because the SDK types are only known at run time; the bank/cash lookup takes
    /// their run-time types to pick SDK constructor and method overloads, so both must be non-null
    /// before those calls.
    /// </summary>
    private object dbSetting;
    private object session;
    /// <summary>
    /// These four members are static, so the field catalog, the time it was cached and its key are
    /// shared by every client in the process.
    /// </summary>
    private static readonly object FieldCatalogLock = new object();
    private static DateTime fieldCatalogCachedAtUtc = DateTime.MinValue;
    private static IDictionary<string, object> fieldCatalogCache;
    private static string fieldCatalogCacheKey = "";
    private static readonly object ItemTemporaryKeyLock = new object();
    /// <summary>
    /// The seed starts at the negative of the current UTC tick count, so it begins below zero.
    /// </summary>
    private static long itemTemporaryKeySeed = -DateTime.UtcNow.Ticks;
    /// <summary>
    /// Built once, when the type is first initialized.
    /// </summary>
    private static readonly IDictionary<string, OntologySourceDefinition> OntologySources = BuildOntologySources();
    /// <summary>
    /// Readonly with no initializer, so only a static constructor can assign it.
    /// </summary>
    private static readonly IDictionary<string, OntologyTargetCapability> OntologyTargetCapabilities;

    /// <summary>
    /// Creates the SQL database through the SDK, then grants access rights, registers the book in
    /// the login list, and optionally stores a connector company for it. When the SDK reports
    /// false, the later steps are skipped; an exception from any step propagates with earlier steps
    /// left in place.
    /// </summary>
    public IDictionary<string, object> CreateAccountBook(IDictionary<string, object> command)
    {
        IDictionary<string, object> payload = PayloadOrCommand(command);
        // "confirm" is read first and "confirmed" only when it is absent; with neither key the
        // value is "false", and the guard result is returned before any connection is opened.
        if (!ParseBool(Optional(payload, "confirm", Optional(payload, "confirmed", "false")), false))
        {
            return new Dictionary<string, object>
            {
                { "ok", false },
                { "guarded", true },
                { "message", "create-account-book requires confirm:true because it creates a SQL database, initializes TelroNex access rights, and registers the book in TelroNex login." },
                { "requiredFields", new[] { "databaseName", "companyName", "confirm" } }
            };
        }
        // Checked before any payload value is read, so a missing config credential fails even when
        // the payload itself carries sqlUser and sqlPassword.
        if (!config.HasSqlCredentials())
        {
            throw new InvalidOperationException("create-account-book requires SQL credentials in the current connector company config.");
        }

        string server = Optional(payload, "server", config.Server).Trim();
        string database = Required(payload, "databaseName").Trim();
        string companyName = Required(payload, "companyName").Trim();
        // Runs before any SQL work, so a bad name fails without touching the server.
        ValidateDatabaseName(database);
        string sqlUser = Optional(payload, "sqlUser", config.SqlUser).Trim();
        string sqlPassword = Optional(payload, "sqlPassword", "");
        // An empty or absent sqlPassword falls back to the stored config password, so an empty
        // password cannot be passed explicitly. The stored password goes only to the config's own
        // server: another server needs its sqlPassword sent. The password is not trimmed, unlike
        // server and user.
        if (string.IsNullOrEmpty(sqlPassword))
        {
            if (!server.Equals(config.Server.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("create-account-book requires sqlPassword for a server other than the one in the current connector company config.");
            }
            sqlPassword = config.UnprotectSqlPassword();
        }

        // A blank or whitespace folder is replaced by the server's own default data path, which
        // needs a live connection to master.
        string databaseFolder = Optional(payload, "databaseFolder", "");
        if (string.IsNullOrWhiteSpace(databaseFolder))
        {
            databaseFolder = ReadSqlDefaultDataPath(server, sqlUser, sqlPassword);
        }
        // Runs before the database is created: the login list must already hold an entry for this
        // server, so a missing entry fails here and no database is left behind.
        EnsureTelroNexLoginTemplate(server);

        // Without either date key the fiscal start is January 1 of the current year, and the
        // actual data start defaults to that same fiscal start, so both come out equal.
        DateTime fiscalYearStart = ParseDate(Optional(payload, "fiscalYearStartDate", Optional(payload, "fiscalStartDate", DateTime.Today.Year + "-01-01")));
        DateTime actualDataStart = ParseDate(Optional(payload, "actualDataStartDate", Optional(payload, "actualStartDate", fiscalYearStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        string localCurrency = Optional(payload, "localCurrencyCode", "MYR").Trim();
        string countryAlpha2 = Optional(payload, "countryAlpha2", Optional(payload, "country", "MY")).Trim();
        // The default is a one-element JSON array describing a single country and its currency,
        // matching the MY and MYR defaults above.
        string countriesInJson = Optional(payload, "countriesInJson", "[{\"Alpha2\":\"MY\",\"Name\":\"Malaysia\",\"CurrencyCode\":\"MYR\"}]");

        TelroNexAssemblyLoader.LoadIfExists("TelroNex.ManageAccountBook.dll");
        Type helperType = TelroNexAssemblyLoader.RequireType("TelroNex.ManageAccountBook.AccountBookHelper");
        Type dbSettingType = TelroNexAssemblyLoader.RequireType("TelroNex.Data.DBSetting");
        // The lookup needs the exact eleven-parameter signature, the last being the SDK's own
        // DBSetting type; any other overload yields null and the exception below.
        MethodInfo createMethod = helperType.GetMethod(
            "CreateBaseAccountBook",
            BindingFlags.Public | BindingFlags.Static,
            null,
            new[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(DateTime), typeof(DateTime), typeof(string), typeof(string), typeof(string), dbSettingType },
            null);
        if (createMethod == null)
        {
            throw new MissingMethodException(helperType.FullName, "CreateBaseAccountBook(..., localCurrencyCode, countryAlpha2, countriesInJson, fromDBSetting)");
        }

        MethodInfo create = createMethod;
        // Arguments follow the signature order: server, SQL password, database, folder, company,
        // the two dates, currency, country, country JSON, and null for the DBSetting. The SQL user
        // is not among them.
        bool created = Convert.ToBoolean(Invoke(
            create,
            null,
            server,
            sqlPassword,
            database,
            databaseFolder,
            companyName,
            fiscalYearStart,
            actualDataStart,
            localCurrency,
            countryAlpha2,
            countriesInJson,
            null));
        if (!created)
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
        // A fresh setting aimed at the new database; it is local and does not replace the
        // instance's dbSetting field.
        object dbSetting = CreateSqlDbSetting(server, sqlUser, sqlPassword, database);
        AccessRightUpdateResult accessRightResult = InitializeAccountBookAccessRights(dbSetting, server, sqlUser, sqlPassword, database);
        // Registration is attempted only after access rights succeed, so an access-right failure
        // leaves the database created but unregistered.
        RegistrationResult registration = RegisterAccountBookForTelroNexLogin(server, sqlUser, sqlPassword, database, companyName);
        // The id is taken from newCompanyId, connectorCompanyId and targetCompanyId in that order;
        // when it is blank no connector company is saved and addedConnectorCompany stays false.
        string newCompanyId = Optional(payload, "newCompanyId", Optional(payload, "connectorCompanyId", Optional(payload, "targetCompanyId", ""))).Trim();
        bool addedConnectorCompany = false;
        if (!string.IsNullOrEmpty(newCompanyId))
        {
            // The new entry reuses the install path and protection scope of the current config,
            // and takes the accounting login from telroNexUser and telroNexPassword, each "ADMIN"
            // when absent.
            ConnectorConfig.Save(
                ConnectorConfig.DefaultPath,
                newCompanyId,
                server,
                database,
                Optional(payload, "telroNexUser", "ADMIN"),
                Optional(payload, "telroNexPassword", "ADMIN"),
                sqlUser,
                sqlPassword,
                config.TelroNexInstallPath,
                config.ProtectionScopeValue(),
                false);
            // A default command policy is set up for the new company id right after saving it.
            CommandPolicy.EnsureDefaultPolicy(newCompanyId);
            addedConnectorCompany = true;
        }
        // Only reached when created is true, so "ok" here is always true.
        return new Dictionary<string, object>
        {
            { "ok", created },
            { "name", "createAccountBook" },
            { "database", database },
            { "companyName", companyName },
            { "server", server },
            { "databaseFolder", databaseFolder },
            { "fiscalYearStartDate", fiscalYearStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
            { "actualDataStartDate", actualDataStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
            { "localCurrencyCode", localCurrency },
            { "countryAlpha2", countryAlpha2 },
            { "accessRightsUpdated", accessRightResult.Updated },
            { "accessRightRows", accessRightResult.Rows },
            { "adminAccessRightRows", accessRightResult.AdminRows },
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
    /// The checks run in order: blank, then characters, then length. An empty name reports
    /// "required" rather than the character rule.
    /// </summary>
    private static void ValidateDatabaseName(string database)
    {
        if (string.IsNullOrWhiteSpace(database))
        {
            throw new ArgumentException("databaseName is required.");
        }
        // Only ASCII letters, digits and underscore pass, so the name carries no spaces, brackets,
        // quotes or dots; a 121-character name of valid characters still fails on length.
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
    /// Null parts become empty strings, and the builder quotes values itself, so a password
    /// containing a semicolon stays one value. No integrated-security flag is set, so SQL
    /// authentication with the given user is used.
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
        string connectionString = BuildSqlConnectionString(server, sqlUser, sqlPassword, "master");
        using (SqlConnection connection = new SqlConnection(connectionString))
        {
            connection.Open();
            using (SqlCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT CONVERT(nvarchar(4000), SERVERPROPERTY('InstanceDefaultDataPath'))";
                // A NULL result from SERVERPROPERTY arrives as DBNull, which converts to an empty
                // string and so reaches the exception below.
                string path = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(path))
                {
                    throw new InvalidOperationException("SQL Server did not return InstanceDefaultDataPath; pass databaseFolder explicitly.");
                }
                return path;
            }
        }
    }

    private static object CreateSqlDbSetting(string server, string sqlUser, string sqlPassword, string database)
    {
        Type dbSettingType = TelroNexAssemblyLoader.RequireType("TelroNex.Data.DBSetting");
        Type dbServerType = TelroNexAssemblyLoader.RequireType("TelroNex.Data.DBServerType");
        // The server type is chosen by the enum member name SQL2000; Enum.Parse throws when the
        // SDK enum has no such member.
        object sqlServerType = Enum.Parse(dbServerType, "SQL2000");
        // Parameter order is server type, server, user, password, database, matching the Invoke
        // call below.
        ConstructorInfo constructor = dbSettingType.GetConstructor(new[] { dbServerType, typeof(string), typeof(string), typeof(string), typeof(string) });
        if (constructor == null)
        {
            throw new MissingMethodException(dbSettingType.FullName, ".ctor(DBServerType,string,string,string,string)");
        }
        return Invoke(constructor, sqlServerType, server, sqlUser, sqlPassword, database);
    }

    /// <summary>
    /// Runs the SDK's access-right updater on the new book, then counts the rows it produced as a
    /// check. Updated is true whenever this returns, because failures surface as exceptions
    /// instead.
    /// </summary>
    private static AccessRightUpdateResult InitializeAccountBookAccessRights(object dbSetting, string server, string sqlUser, string sqlPassword, string database)
    {
        Type updaterType = TelroNexAssemblyLoader.RequireType("TelroNex.Tools.AutoAccessRightUpdate");
        Type dbSettingType = TelroNexAssemblyLoader.RequireType("TelroNex.Data.DBSetting");
        MethodInfo createMethod = updaterType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new[] { dbSettingType }, null);
        if (createMethod == null)
        {
            throw new MissingMethodException(updaterType.FullName, "Create(DBSetting)");
        }
        // Create is static, so it is invoked with a null target; it returns the updater instance
        // that Update runs on.
        object updater = Invoke(createMethod, null, dbSetting);
        MethodInfo updateMethod = updaterType.GetMethod("Update", BindingFlags.Public | BindingFlags.Instance);
        if (updateMethod == null)
        {
            throw new MissingMethodException(updaterType.FullName, "Update");
        }
        Invoke(updateMethod, updater, null);

        string connectionString = BuildSqlConnectionString(server, sqlUser, sqlPassword, database);
        using (SqlConnection connection = new SqlConnection(connectionString))
        {
            connection.Open();
            using (SqlCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM dbo.AccessRight";
                int rows = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                // Counts only the rows for the literal user id ADMINS, reported as
                // adminAccessRightRows.
                command.CommandText = "SELECT COUNT(*) FROM dbo.AccessRight WHERE UserID = 'ADMINS'";
                int adminRows = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                return new AccessRightUpdateResult { Updated = true, Rows = rows, AdminRows = adminRows };
            }
        }
    }

    /// <summary>
    /// Appends a DatabaseInfo entry for the new book to the shared login-list XML, copying the
    /// encrypted password from an entry on the same server. When an entry for this server and
    /// database already exists, nothing is written and BackupPath is empty.
    /// </summary>
    private static RegistrationResult RegisterAccountBookForTelroNexLogin(string server, string sqlUser, string sqlPassword, string database, string companyName)
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelroNex", "Accounting 2", "A2006.dmf");
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("TelroNex account-book login list was not found.", path);
        }
        XmlDocument document = new XmlDocument();
        // A null resolver stops the loader from fetching any external DTD or entity the file
        // refers to.
        document.XmlResolver = null;
        document.PreserveWhitespace = false;
        document.Load(path);
        XmlNode root = document.SelectSingleNode("/TelroNexDatabase");
        if (root == null)
        {
            throw new InvalidOperationException("TelroNexDatabase root node was not found in A2006.dmf.");
        }
        foreach (XmlNode item in root.SelectNodes("DatabaseInfo"))
        {
            // Server and database are matched case-insensitively, so registering the same book
            // twice does not add a second entry.
            if (Text(item, "ServerName").Equals(server, StringComparison.OrdinalIgnoreCase)
                && Text(item, "DatabaseName").Equals(database, StringComparison.OrdinalIgnoreCase))
            {
                return new RegistrationResult { Registered = true, Path = path, BackupPath = "" };
            }
        }

        XmlNode templateNode = null;
        // The first entry on the same server becomes the template; its SAName and SAPassword are
        // copied into the new entry.
        foreach (object node in root.SelectNodes("DatabaseInfo"))
        {
            XmlNode item = (XmlNode)node;
            if (Text(item, "ServerName").Equals(server, StringComparison.OrdinalIgnoreCase))
            {
                templateNode = item;
                break;
            }
        }

        // The backup name adds a local timestamp to the seconds, and the copy overwrites any
        // backup of the same name; it is made before the file is rewritten.
        string backupPath = path + ".codex-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        File.Copy(path, backupPath, true);
        XmlElement info = document.CreateElement("DatabaseInfo");
        AddXml(document, info, "ServerName", server);
        if (templateNode == null)
        {
            throw new InvalidOperationException("No existing TelroNex account-book entry was found for server " + server + "; cannot safely create encrypted SQL-password entry in A2006.dmf.");
        }
        // The template's SAName wins; the given SQL user is used only when the template's value is
        // empty.
        AddXml(document, info, "SAName", string.IsNullOrEmpty(Text(templateNode, "SAName")) ? sqlUser : Text(templateNode, "SAName"));
        // The encrypted SQL password is copied verbatim from a same-server entry, because this
        // code has no way to produce the encrypted form TelroNex stores in A2006.dmf.
        AddXml(document, info, "SAPassword", Text(templateNode, "SAPassword"));
        AddXml(document, info, "DatabaseName", database);
        AddXml(document, info, "ServerBackupFolder", "");
        AddXml(document, info, "ClientBackupFolder", "");
        AddXml(document, info, "CompanyName", companyName);
        AddXml(document, info, "Remark", "Created by TelroNex Cloud connector " + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddXml(document, info, "RemarkColor", "-1");
        // Opens a connection to the new database, so this read happens after creation and
        // access-right setup.
        AddXml(document, info, "DatabaseVersion", ReadDatabaseVersion(server, sqlUser, sqlPassword, database));
        AddXml(document, info, "IsRegistered", "False");
        root.AppendChild(info);
        // Writes indented UTF-8 without a byte-order mark and overwrites the login list in place;
        // the earlier copy is the only prior version kept.
        XmlWriterSettings settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
        using (XmlWriter writer = XmlWriter.Create(path, settings))
        {
            document.Save(writer);
        }
        return new RegistrationResult { Registered = true, Path = path, BackupPath = backupPath };
    }

    /// <summary>
    /// Same file and root checks as registration, but read-only: it returns as soon as any entry
    /// names this server, case-insensitively, and throws otherwise.
    /// </summary>
    private static void EnsureTelroNexLoginTemplate(string server)
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelroNex", "Accounting 2", "A2006.dmf");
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
        foreach (XmlNode item in root.SelectNodes("DatabaseInfo"))
        {
            if (Text(item, "ServerName").Equals(server, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }
        throw new InvalidOperationException("No existing TelroNex account-book entry was found for server " + server + "; cannot safely register a new book because TelroNex encrypts the SQL password in A2006.dmf.");
    }

    /// <summary>
    /// Returns VersionNo from the row with the highest AutoKey. An empty result or a failing query
    /// gives the fixed string "2.2.94"; a failure to open the connection is outside the try and
    /// propagates.
    /// </summary>
    private static string ReadDatabaseVersion(string server, string sqlUser, string sqlPassword, string database)
    {
        string connectionString = BuildSqlConnectionString(server, sqlUser, sqlPassword, database);
        using (SqlConnection connection = new SqlConnection(connectionString))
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
        // The name is used as a relative XPath, so this returns the first child element with that
        // name; a missing child gives "", never null.
        XmlNode node = parent.SelectSingleNode(name);
        return node == null ? "" : node.InnerText;
    }

    private static void AddXml(XmlDocument doc, XmlNode parent, string name, string value)
    {
        XmlElement node = doc.CreateElement(name);
        // A null value is written as an empty element rather than omitted.
        node.InnerText = value ?? "";
        parent.AppendChild(node);
    }

    /// <summary>
    /// Each AR/AP wrapper pair differs only in the flag: true selects the AR side, false the AP
    /// side.
    /// </summary>
    public IDictionary<string, object> ReadAROutstanding(IDictionary<string, object> command)
    {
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

    /// <summary>
    /// LoadDocumentListing takes the result key, the SDK data-access type name and the name of its
    /// load method; the List methods below differ only in these three strings.
    /// </summary>
    public IDictionary<string, object> ListARPayments()
    {
        return LoadDocumentListing(
            "arPayments",
            "TelroNex.ARAP.ARPayment.ARPaymentDataAccess",
            "LoadARPaymentData");
    }

    /// <summary>
    /// Builds the SDK's receipt/payment helper from dbSetting, with non-public constructors
    /// allowed, and asks it for the bank and cash accounts for the current session. A result that
    /// is not a DataTable comes back as null.
    /// </summary>
    private DataTable GetReceiptPaymentBankCashAccountsTable()
    {
        Type helperType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.ReceiptPayment.ReceiptPaymentSql");
        ConstructorInfo constructor = helperType.GetConstructor(
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null,
            new[] { dbSetting.GetType() },
            null);
        if (constructor == null) throw new MissingMethodException(helperType.FullName, ".ctor(DBSetting)");
        object helper = Invoke(constructor, dbSetting);
        MethodInfo method = helperType.GetMethod(
            "GetBankCashAcc",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new[] { session.GetType() },
            null);
        if (method == null) throw new MissingMethodException(helperType.FullName, "GetBankCashAcc(UserSession)");
        return Invoke(method, helper, session) as DataTable;
    }

    private ReceiptPaymentBankCashSelection BuildReceiptPaymentBankCashSelection(IDictionary<string, object> command)
    {
        DataTable accounts = GetReceiptPaymentBankCashAccountsTable();
        if (accounts == null || accounts.Rows.Count == 0)
        {
            throw new InvalidOperationException("TelroNex did not return any bank/cash accounts for ReceiptPayment inquiry.");
        }

        // An empty requested set means no filter, and every account with a number is kept.
        HashSet<string> requested = ParseRequestedAccountNos(command);
        List<string[]> rows = new List<string[]>();
        foreach (DataRow row in accounts.Rows)
        {
            // The first of these columns that yields a value gives the account number; rows with
            // none are skipped before the filter is applied.
            string accountNo = FirstTableValue(row, accounts, "AccNo", "AccountNo", "Code", "BankCashAcc");
            if (string.IsNullOrEmpty(accountNo))
            {
                continue;
            }
            if (requested.Count > 0 && !requested.Contains(accountNo))
            {
                continue;
            }
            string accountName = FirstTableValue(row, accounts, "Description", "AccName", "AccountName", "BankCashAccName", "CompanyName");
            rows.Add(new[] { accountNo, accountName });
        }
        // Also thrown when accounts exist but none match the filter, for example a request for an
        // account number the SDK did not return.
        if (rows.Count == 0)
        {
            throw new InvalidOperationException("No bank/cash accounts matched the requested accountNo/accountNos filter.");
        }

        // The same accounts are laid out twice, once transposed. For accounts A1 "Bank" and A2
        // "Cash", the first array holds A1, A2 in row 0 and Bank, Cash in row 1, while the second
        // holds A1, Bank in row 0 and A2, Cash in row 1; a null name is stored as "".
        string[,] twoByAccountCount = new string[2, rows.Count];
        string[,] accountCountByTwo = new string[rows.Count, 2];
        List<string> accountKeys = new List<string>();
        for (int i = 0; i < rows.Count; i++)
        {
            twoByAccountCount[0, i] = rows[i][0];
            twoByAccountCount[1, i] = rows[i][1] ?? "";
            accountCountByTwo[i, 0] = rows[i][0];
            accountCountByTwo[i, 1] = rows[i][1] ?? "";
            accountKeys.Add(rows[i][0]);
        }
        return new ReceiptPaymentBankCashSelection(
            twoByAccountCount,
            "2-by-account-count",
            accountCountByTwo,
            "account-count-by-2",
            accountKeys.ToArray(),
            string.Join(", ", accountKeys.ToArray()));
    }

    public IDictionary<string, object> ListAPPayments()
    {
        return LoadDocumentListing(
            "apPayments",
            "TelroNex.ARAP.APPayment.APPaymentDataAccess",
            "LoadAPPaymentData");
    }

    /// <summary>
    /// Deposits use their own loader; true selects AR and false AP.
    /// </summary>
    public IDictionary<string, object> ListARDeposits()
    {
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

    /// <summary>
    /// GetArapDocument takes the result key, data-access type, getter method, the command, and the
    /// name of a method loading linked rows. Payments, refunds, credit notes and contras pass
    /// LoadPaidDocuments, debit notes LoadPayments, and invoices an empty name.
    /// </summary>
    public IDictionary<string, object> GetARPayment(IDictionary<string, object> command)
    {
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
        // The prefix "void-" or "delete-" goes with the command type to find the matching spec;
        // the bool then picks its cancel or delete method.
        ArapMutationSpec spec = ArapMutationSpec.ForCommandType(commandType, "void-");
        return InvokeArapMutation(spec, command, true);
    }

    public IDictionary<string, object> DeleteArapDocument(string commandType, IDictionary<string, object> command)
    {
        ArapMutationSpec spec = ArapMutationSpec.ForCommandType(commandType, "delete-");
        return InvokeArapMutation(spec, command, false);
    }

    private IDictionary<string, object> InvokeArapMutation(ArapMutationSpec spec, IDictionary<string, object> command, bool cancel)
    {
        // A fresh data-access object is created for each call.
        object dataAccess = CreateDataAccess(spec.DataAccessType);
        // Cancel and delete differ only in the SDK method chosen here and the operation word used
        // in the result name and message.
        string method = cancel ? spec.CancelMethod : spec.DeleteMethod;
        string operation = cancel ? "Cancel" : "Delete";
        // "ok" is true once the SDK call returns without throwing; whether the document actually
        // changed is left to TelroNex, as the message says. docNo, docKey and reason are echoed
        // from the command, empty when absent.
        string operationUsed = InvokeArapMutationByReference(dataAccess, method, command);
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", spec.ResultName + operation },
            { "operationUsed", operationUsed },
            { "docNo", Optional(command, "docNo", "") },
            { "docKey", Optional(command, "docKey", "") },
            { "reason", Optional(command, "reason", "") },
            { "message", operation + " submitted to TelroNex SDK. TelroNex may reject posted, linked, knocked-off, permission-blocked, or API-license-blocked documents." }
        };
    }
}
