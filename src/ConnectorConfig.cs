/*
 * Stores connector connection settings on disk in one of two layouts. The first is a flat JSON
 * file for a single company. The second is an index file holding a default company id and a
 * comma-joined list of ids, with each company's settings in its own JSON file in a ".d" folder
 * beside the index. Save, Load, RemoveCompany, SetCompanyActive and ListCompanies all take the
 * index path and tell the layouts apart by whether a defaultCompanyId or companyIds key is
 * present. Passwords are kept only as Base64 of Windows data protection output, together with the
 * scope they were protected under. JSON is built by hand here and read back through
 * SimpleJsonParser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Instances only hold values and decrypt their own secrets; the static methods do all of the file
/// reading and writing.
/// </summary>
internal sealed class ConnectorConfig
{
    public string CompanyId;
    public string Server;
    public string Database;
    public string User;
    /// <summary>
    /// Base64 text of the protected password bytes, produced by ProtectPassword and read back by
    /// UnprotectPassword under ProtectionScope.
    /// </summary>
    public string EncryptedPassword;
    public string SqlUser = "";
    public string EncryptedSqlPassword = "";
    public string TelroNexInstallPath = "";
    public string TelroNexPosInstallPath = "";
    /// <summary>
    /// Holds the name of a DataProtectionScope member; ParseScope treats any value other than
    /// LocalMachine, null included, as CurrentUser.
    /// </summary>
    public string ProtectionScope;
    public string BaseDirectory = "";
    /// <summary>
    /// Files that have no "active" key also load as active.
    /// </summary>
    public bool Active = true;

    /// <summary>
    /// Resolved again on every read. The environment variable wins, then the machine-wide path for
    /// builds running from the packages folder, then the path relative to the executable. For
    /// installed builds, reading this can copy files (see MigrateLegacyInstalledConfig).
    /// </summary>
    public static string DefaultPath
    {
        get
        {
            var overridePath = Environment.GetEnvironmentVariable("TELRONEX_CONNECTOR_CONFIG_PATH");
            if (!string.IsNullOrWhiteSpace(overridePath))
                return Path.GetFullPath(overridePath);

            if (IsRunningFromInstalledPackage())
                return MigrateLegacyInstalledConfig(StableDefaultPath);

            return LegacyDefaultPath;
        }
    }

    /// <summary>
    /// Lives under the common application data folder, so every user of the machine resolves the
    /// same file.
    /// </summary>
    private static string StableDefaultPath
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "TelroNexConnector",
                "config",
                "connector-config.json");
        }
    }

    private static string LegacyDefaultPath
    {
        get
        {
            // Two folders above the executable's folder. For example, base "C:\app\bin\Release\"
            // resolves to "C:\app\outputs\telronex-connector\connector-config.json".
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "outputs", "telronex-connector", "connector-config.json"));
        }
    }

    /// <summary>
    /// Trailing separators are trimmed from both paths so they compare uniformly. A separator is
    /// then appended to the package root, so a sibling folder such as "packages2" does not count as
    /// inside it. The comparison ignores case.
    /// </summary>
    private static bool IsRunningFromInstalledPackage()
    {
        var baseDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var packageRoot = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TelroNexConnector",
            "packages")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return baseDir.StartsWith(packageRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies the legacy index and its company folder only when the stable file is missing and the
    /// legacy file exists. Once the copy is made, later calls return at the first check. The legacy
    /// files are left in place, and the stable path is returned in every case.
    /// </summary>
    private static string MigrateLegacyInstalledConfig(string stablePath)
    {
        var legacyPath = LegacyDefaultPath;
        if (File.Exists(stablePath) || !File.Exists(legacyPath))
            return stablePath;

        var directory = Path.GetDirectoryName(stablePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // The copy does not overwrite, so File.Copy throws if the stable file has appeared since
        // the check above.
        File.Copy(legacyPath, stablePath, false);
        var legacyConfigDirectory = CompanyDirectory(legacyPath);
        var stableConfigDirectory = CompanyDirectory(stablePath);
        // The company folder is copied only when the destination folder is absent, so existing
        // company files at the stable location are never replaced.
        if (Directory.Exists(legacyConfigDirectory) && !Directory.Exists(stableConfigDirectory))
            CopyDirectory(legacyConfigDirectory, stableConfigDirectory);
        return stablePath;
    }

    /// <summary>
    /// Recursively copies files first and then subfolders; it throws if any destination file
    /// already exists, because overwrite is false.
    /// </summary>
    private static void CopyDirectory(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);
        foreach (var file in Directory.GetFiles(sourceDirectory))
        {
            File.Copy(file, Path.Combine(destinationDirectory, Path.GetFileName(file)), false);
        }

        foreach (var directory in Directory.GetDirectories(sourceDirectory))
        {
            CopyDirectory(directory, Path.Combine(destinationDirectory, Path.GetFileName(directory)));
        }
    }

    /// <summary>
    /// Each shorter overload forwards to the next longer one. Together they supply company
    /// "default", LocalMachine scope, makeDefault true, and empty SQL credentials and install
    /// paths.
    /// </summary>
    public static ConnectorConfig Save(string path, string server, string database, string user, string password)
    {
        return Save(path, "default", server, database, user, password, DataProtectionScope.LocalMachine, true);
    }

    public static ConnectorConfig Save(string path, string server, string database, string user, string password, DataProtectionScope scope)
    {
        return Save(path, "default", server, database, user, password, scope, true);
    }

    public static ConnectorConfig Save(string path, string companyId, string server, string database, string user, string password, DataProtectionScope scope, bool makeDefault)
    {
        return Save(path, companyId, server, database, user, password, "", "", scope, makeDefault);
    }

    public static ConnectorConfig Save(string path, string companyId, string server, string database, string user, string password, string sqlUser, string sqlPassword, DataProtectionScope scope, bool makeDefault)
    {
        return Save(path, companyId, server, database, user, password, sqlUser, sqlPassword, "", scope, makeDefault);
    }

    public static ConnectorConfig Save(string path, string companyId, string server, string database, string user, string password, string sqlUser, string sqlPassword, string telroNexInstallPath, DataProtectionScope scope, bool makeDefault)
    {
        return Save(path, companyId, server, database, user, password, sqlUser, sqlPassword, telroNexInstallPath, "", scope, makeDefault);
    }

    /// <summary>
    /// Normalizes the id, protects the passwords, then writes the company file and the index. A
    /// company already saved under the same id is overwritten. The default changes only when
    /// makeDefault is set or no default exists yet. For example, with index default "a" and ids
    /// "a", saving "b" with makeDefault false gives default "a" and ids "a,b".
    /// </summary>
    public static ConnectorConfig Save(string path, string companyId, string server, string database, string user, string password, string sqlUser, string sqlPassword, string telroNexInstallPath, string telroNexPosInstallPath, DataProtectionScope scope, bool makeDefault)
    {
        companyId = NormalizeCompanyId(companyId);
        var config = new ConnectorConfig
        {
            CompanyId = companyId,
            Server = server,
            Database = database,
            User = user,
            EncryptedPassword = ProtectPassword(password, scope),
            SqlUser = sqlUser ?? "",
            EncryptedSqlPassword = string.IsNullOrEmpty(sqlPassword) ? "" : ProtectPassword(sqlPassword, scope),
            TelroNexInstallPath = telroNexInstallPath ?? "",
            TelroNexPosInstallPath = telroNexPosInstallPath ?? "",
            ProtectionScope = scope.ToString(),
            Active = true
        };

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // A flat legacy file at path yields an empty index here, so the write below replaces that
        // file with an index listing only this company.
        var index = LoadIndexIfExists(path);
        if (makeDefault || string.IsNullOrEmpty(index.DefaultCompanyId))
            index.DefaultCompanyId = companyId;
        // Ids are normalized on both sides, so case-only variants do not add a second entry.
        if (!index.CompanyIds.Contains(companyId))
            index.CompanyIds.Add(companyId);

        Directory.CreateDirectory(CompanyDirectory(path));
        // The company file is written before the index, so a failure here leaves the index without
        // an entry for a company that has no file.
        File.WriteAllText(CompanyPath(path, companyId), WriteCompanyJson(config), Encoding.UTF8);
        File.WriteAllText(path, WriteIndexJson(index), Encoding.UTF8);
        return config;
    }

    public static ConnectorConfig Load(string path)
    {
        return Load(path, null);
    }

    /// <summary>
    /// For the index layout, a null or empty companyId selects the default, and the chosen id must
    /// be listed or an InvalidDataException is thrown. For the flat layout, companyId only labels
    /// the result ("default" if none is given) and the values come from the flat file itself. In
    /// both layouts a missing server, database, user or encryptedPassword key throws.
    /// </summary>
    public static ConnectorConfig Load(string path, string companyId)
    {
        var values = SimpleJsonParser.ParseObject(File.ReadAllText(path, Encoding.UTF8));
        if (values.ContainsKey("defaultCompanyId") || values.ContainsKey("companyIds"))
        {
            var index = LoadIndex(path);
            var selectedCompanyId = string.IsNullOrEmpty(companyId) ? index.DefaultCompanyId : NormalizeCompanyId(companyId);
            if (string.IsNullOrEmpty(selectedCompanyId))
                throw new InvalidDataException("No default company is configured.");
            if (!index.CompanyIds.Contains(selectedCompanyId))
                throw new InvalidDataException("Unknown companyId: " + selectedCompanyId);

            return LoadCompanyFile(CompanyPath(path, selectedCompanyId), selectedCompanyId);
        }

        return new ConnectorConfig
        {
            CompanyId = string.IsNullOrEmpty(companyId) ? "default" : NormalizeCompanyId(companyId),
            Server = GetValue(values, "server"),
            Database = GetValue(values, "database"),
            User = GetValue(values, "user"),
            EncryptedPassword = GetValue(values, "encryptedPassword"),
            SqlUser = GetOptionalValue(values, "sqlUser", ""),
            EncryptedSqlPassword = GetOptionalValue(values, "encryptedSqlPassword", ""),
            TelroNexInstallPath = GetOptionalValue(values, "telroNexInstallPath", ""),
            TelroNexPosInstallPath = GetOptionalValue(values, "telroNexPosInstallPath", ""),
            ProtectionScope = GetOptionalValue(values, "protectionScope", DataProtectionScope.CurrentUser.ToString()),
            Active = ParseBool(GetOptionalValue(values, "active", "true"))
        };
    }

    /// <summary>
    /// Returns "" when the file is missing or uses the flat layout, because neither index key is
    /// then found.
    /// </summary>
    public static string DefaultCompanyId(string path)
    {
        return LoadIndex(path).DefaultCompanyId;
    }

    /// <summary>
    /// Returns false when the id is not listed, which includes a missing file and the flat layout.
    /// If the removed id was the default, the first remaining id takes over, or "" when none is
    /// left. For example, ids "a,b,c" with default "b" become "a,c" with default "a".
    /// </summary>
    public static bool RemoveCompany(string path, string companyId)
    {
        companyId = NormalizeCompanyId(companyId);
        var index = LoadIndex(path);
        var removed = index.CompanyIds.Remove(companyId);
        if (!removed)
            return false;

        var companyFile = CompanyPath(path, companyId);
        if (File.Exists(companyFile))
            File.Delete(companyFile);

        // Ids in the index are already lowercase after normalization, so the case-insensitive
        // comparison matches the same ids an exact comparison would.
        if (string.Equals(index.DefaultCompanyId, companyId, StringComparison.OrdinalIgnoreCase))
            index.DefaultCompanyId = index.CompanyIds.Count == 0 ? "" : index.CompanyIds[0];
        File.WriteAllText(path, WriteIndexJson(index), Encoding.UTF8);
        return true;
    }

    /// <summary>
    /// The id must already be listed, because the load throws otherwise. Only the company file, or
    /// a legacy flat file itself, is rewritten; the index stays as it is.
    /// </summary>
    public static ConnectorConfig SetCompanyActive(string path, string companyId, bool active)
    {
        companyId = NormalizeCompanyId(companyId);
        var config = Load(path, companyId);
        config.Active = active;
        var values = SimpleJsonParser.ParseObject(File.ReadAllText(path, Encoding.UTF8));
        // Repeats the layout check from Load to decide whether the company file or the flat file
        // itself is written.
        var targetPath = values.ContainsKey("defaultCompanyId") || values.ContainsKey("companyIds") ? CompanyPath(path, companyId) : path;
        File.WriteAllText(targetPath, WriteCompanyJson(config), Encoding.UTF8);
        return config;
    }

    /// <summary>
    /// Returns an empty list when there is no file. The flat layout gives a single entry marked as
    /// default. For the index layout, every listed company file is read, so one listed id without a
    /// file makes the whole call throw.
    /// </summary>
    public static IList<CompanySummary> ListCompanies(string path)
    {
        var companies = new List<CompanySummary>();
        if (!File.Exists(path))
            return companies;

        var values = SimpleJsonParser.ParseObject(File.ReadAllText(path, Encoding.UTF8));
        if (!values.ContainsKey("defaultCompanyId") && !values.ContainsKey("companyIds"))
        {
            var legacy = Load(path);
            companies.Add(new CompanySummary
            {
                CompanyId = legacy.CompanyId,
                Server = legacy.Server,
                Database = legacy.Database,
                User = legacy.User,
                SqlAuth = legacy.HasSqlCredentials(),
                IsDefault = true,
                Active = legacy.Active
            });
            return companies;
        }

        var index = ParseIndex(values);
        foreach (var companyId in index.CompanyIds)
        {
            var config = LoadCompanyFile(CompanyPath(path, companyId), companyId);
            companies.Add(new CompanySummary
            {
                CompanyId = config.CompanyId,
                Server = config.Server,
                Database = config.Database,
                User = config.User,
                SqlAuth = config.HasSqlCredentials(),
                IsDefault = string.Equals(companyId, index.DefaultCompanyId, StringComparison.OrdinalIgnoreCase),
                Active = config.Active
            });
        }

        return companies;
    }

    /// <summary>
    /// The head of a support bundle, as the console's support-bundle command and the setup window
    /// write it: the companies without secrets and each company's command policy.
    /// </summary>
    internal static Dictionary<string, object> SupportBundle(string version)
    {
        // Always reads the configuration at DefaultPath rather than a path passed in. User names
        // and passwords are left out of every company entry.
        IList<CompanySummary> companies = ListCompanies(DefaultPath);
        List<object> companyValues = new List<object>();
        List<object> policies = new List<object>();
        foreach (CompanySummary company in companies)
        {
            companyValues.Add(new Dictionary<string, object>
            {
                { "companyId", company.CompanyId },
                { "server", company.Server },
                { "database", company.Database },
                { "sqlAuth", company.SqlAuth },
                { "isDefault", company.IsDefault },
                { "active", company.Active },
                { "writeApiLicenseStatus", "unknown" },
                { "writeApiLicenseMessage", "TelroNex API/Control API license not tested. Read commands may work while create, edit, void, and delete are blocked." }
            });
            policies.Add(new Dictionary<string, object>
            {
                { "companyId", company.CompanyId },
                { "allowedCommands", CommandPolicy.GetAllowedCommands(company.CompanyId) }
            });
        }
        return new Dictionary<string, object>
        {
            { "createdUtc", DateTime.UtcNow.ToString("o") },
            { "version", version },
            { "companies", companyValues },
            { "policies", policies }
        };
    }

    /// <summary>
    /// Decodes the Base64, then unprotects under the stored scope. Decryption succeeds only for the
    /// same Windows user under CurrentUser, or on the same machine under LocalMachine, as when the
    /// password was protected.
    /// </summary>
    public string UnprotectPassword()
    {
        var encrypted = Convert.FromBase64String(EncryptedPassword);
        var plain = ProtectedData.Unprotect(encrypted, null, ParseScope(ProtectionScope));
        return Encoding.UTF8.GetString(plain);
    }

    public bool HasSqlCredentials()
    {
        // Both the SQL user and the protected SQL password must be non-blank.
        return !string.IsNullOrWhiteSpace(SqlUser) && !string.IsNullOrWhiteSpace(EncryptedSqlPassword);
    }

    public string UnprotectSqlPassword()
    {
        // A blank value returns "" without calling data protection.
        if (string.IsNullOrWhiteSpace(EncryptedSqlPassword))
            return "";

        var encrypted = Convert.FromBase64String(EncryptedSqlPassword);
        var plain = ProtectedData.Unprotect(encrypted, null, ParseScope(ProtectionScope));
        return Encoding.UTF8.GetString(plain);
    }

    public DataProtectionScope ProtectionScopeValue()
    {
        return ParseScope(ProtectionScope);
    }

    private static string ProtectPassword(string password, DataProtectionScope scope)
    {
        var plain = Encoding.UTF8.GetBytes(password);
        // No extra entropy is passed, which is why both unprotect calls also pass null.
        var encrypted = ProtectedData.Protect(plain, null, scope);
        return Convert.ToBase64String(encrypted);
    }

    private static string WriteConfigJson(ConnectorConfig config)
    {
        return WriteCompanyJson(config);
    }

    /// <summary>
    /// Writes the keys in a fixed order with no whitespace. The optional string fields fall back to
    /// empty strings.
    /// </summary>
    private static string WriteCompanyJson(ConnectorConfig config)
    {
        var json = new StringBuilder();
        json.Append("{");
        AppendPair(json, "companyId", config.CompanyId, true);
        AppendPair(json, "server", config.Server, false);
        AppendPair(json, "database", config.Database, false);
        AppendPair(json, "user", config.User, false);
        AppendPair(json, "encryptedPassword", config.EncryptedPassword, false);
        AppendPair(json, "sqlUser", config.SqlUser ?? "", false);
        AppendPair(json, "encryptedSqlPassword", config.EncryptedSqlPassword ?? "", false);
        AppendPair(json, "telroNexInstallPath", config.TelroNexInstallPath ?? "", false);
        AppendPair(json, "telroNexPosInstallPath", config.TelroNexPosInstallPath ?? "", false);
        AppendPair(json, "protectionScope", config.ProtectionScope, false);
        // The flag is written as the quoted string "true" or "false", which ParseBool reads back.
        AppendPair(json, "active", config.Active ? "true" : "false", false);
        json.Append("}");
        return json.ToString();
    }

    private static string WriteIndexJson(ConfigIndex index)
    {
        var json = new StringBuilder();
        json.Append("{");
        AppendPair(json, "defaultCompanyId", index.DefaultCompanyId, true);
        // The ids are stored as one comma-joined JSON string; for example, ["a","b"] is written as
        // "a,b". Normalized ids cannot contain a comma, so ParseIndex can split them back without
        // loss.
        AppendPair(json, "companyIds", string.Join(",", index.CompanyIds.ToArray()), false);
        json.Append("}");
        return json.ToString();
    }

    /// <summary>
    /// Keys are written with escapeUppercase false and values with it true.
    /// </summary>
    private static void AppendPair(StringBuilder builder, string key, string value, bool first)
    {
        if (!first)
            builder.Append(",");
        WriteString(builder, key, false);
        builder.Append(":");
        WriteString(builder, value, true);
    }

    internal static void WriteString(StringBuilder builder, string value, bool escapeUppercase)
    {
        builder.Append('"');
        foreach (var c in value)
        {
            switch (c)
            {
                case '\\':
                    builder.Append("\\\\");
                    break;
                case '"':
                    builder.Append("\\\"");
                    break;
                case '\r':
                    builder.Append("\\r");
                    break;
                case '\n':
                    builder.Append("\\n");
                    break;
                case '\t':
                    builder.Append("\\t");
                    break;
                default:
                    if (c < 32 || (escapeUppercase && c >= 'A' && c <= 'Z'))
                        builder.Append("\\u").Append(((int)c).ToString("x4"));
                    else
                        builder.Append(c);
                    break;
            }
        }
        builder.Append('"');
    }

    /// <summary>
    /// Throws an InvalidDataException naming the missing key.
    /// </summary>
    private static string GetValue(IDictionary<string, string> values, string key)
    {
        string value;
        if (!values.TryGetValue(key, out value))
            throw new InvalidDataException("Missing config value: " + key);
        return value;
    }

    private static string GetOptionalValue(IDictionary<string, string> values, string key, string fallback)
    {
        string value;
        return values.TryGetValue(key, out value) ? value : fallback;
    }

    private static DataProtectionScope ParseScope(string value)
    {
        // The comparison ignores case, so "localmachine" also selects LocalMachine.
        if (string.Equals(value, DataProtectionScope.LocalMachine.ToString(), StringComparison.OrdinalIgnoreCase))
            return DataProtectionScope.LocalMachine;
        return DataProtectionScope.CurrentUser;
    }

    /// <summary>
    /// A companyId stored inside the file wins over the id from the index; the fallback is used
    /// only when the key is absent.
    /// </summary>
    private static ConnectorConfig LoadCompanyFile(string path, string fallbackCompanyId)
    {
        var values = SimpleJsonParser.ParseObject(File.ReadAllText(path, Encoding.UTF8));
        return new ConnectorConfig
        {
            CompanyId = GetOptionalValue(values, "companyId", fallbackCompanyId),
            Server = GetValue(values, "server"),
            Database = GetValue(values, "database"),
            User = GetValue(values, "user"),
            EncryptedPassword = GetValue(values, "encryptedPassword"),
            SqlUser = GetOptionalValue(values, "sqlUser", ""),
            EncryptedSqlPassword = GetOptionalValue(values, "encryptedSqlPassword", ""),
            TelroNexInstallPath = GetOptionalValue(values, "telroNexInstallPath", ""),
            TelroNexPosInstallPath = GetOptionalValue(values, "telroNexPosInstallPath", ""),
            ProtectionScope = GetOptionalValue(values, "protectionScope", DataProtectionScope.CurrentUser.ToString()),
            Active = ParseBool(GetOptionalValue(values, "active", "true"))
        };
    }

    /// <summary>
    /// "TRUE", "Yes" and "1" give true; every other value, including "false", "no" and "", gives
    /// false.
    /// </summary>
    private static bool ParseBool(string value)
    {
        return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns an empty index for a missing file. A flat file also yields an empty index, because
    /// ParseIndex finds neither key.
    /// </summary>
    private static ConfigIndex LoadIndex(string path)
    {
        if (!File.Exists(path))
            return new ConfigIndex();

        var values = SimpleJsonParser.ParseObject(File.ReadAllText(path, Encoding.UTF8));
        return ParseIndex(values);
    }

    /// <summary>
    /// Same result as LoadIndex, with the flat layout checked explicitly before parsing.
    /// </summary>
    private static ConfigIndex LoadIndexIfExists(string path)
    {
        if (!File.Exists(path))
            return new ConfigIndex();
        var values = SimpleJsonParser.ParseObject(File.ReadAllText(path, Encoding.UTF8));
        if (!values.ContainsKey("defaultCompanyId") && !values.ContainsKey("companyIds"))
            return new ConfigIndex();
        return ParseIndex(values);
    }

    /// <summary>
    /// Each comma-separated item is normalized, and duplicates are dropped in first-seen order; for
    /// example, "A,b,a" becomes ["a","b"]. An item made only of spaces is not removed by the split,
    /// so NormalizeCompanyId throws on it.
    /// </summary>
    private static ConfigIndex ParseIndex(IDictionary<string, string> values)
    {
        var index = new ConfigIndex();
        index.DefaultCompanyId = GetOptionalValue(values, "defaultCompanyId", "");
        var companyIdsRaw = GetOptionalValue(values, "companyIds", "");
        foreach (var item in companyIdsRaw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var companyId = NormalizeCompanyId(item);
            if (!index.CompanyIds.Contains(companyId))
                index.CompanyIds.Add(companyId);
        }
        return index;
    }

    /// <summary>
    /// For example, "C:\cfg\connector-config.json" maps to "C:\cfg\connector-config.d". A bare file
    /// name with no folder maps to ".\connector-config.d".
    /// </summary>
    internal static string CompanyDirectory(string configPath)
    {
        var directory = Path.GetDirectoryName(configPath);
        if (string.IsNullOrEmpty(directory))
            directory = ".";
        return Path.Combine(directory, Path.GetFileNameWithoutExtension(configPath) + ".d");
    }

    private static string CompanyPath(string configPath, string companyId)
    {
        // For example, id "Shop" under the index above resolves to
        // "C:\cfg\connector-config.d\shop.json".
        return Path.Combine(CompanyDirectory(configPath), NormalizeCompanyId(companyId) + ".json");
    }

    /// <summary>
    /// Trims and lowercases the id, then allows only a to z, 0 to 9, dash and underscore, so the
    /// result works as a file name and contains no comma. For example, " Shop_01 " becomes
    /// "shop_01", while "shop 1" and a blank id throw.
    /// </summary>
    public static string NormalizeCompanyId(string companyId)
    {
        if (string.IsNullOrWhiteSpace(companyId))
            throw new ArgumentException("companyId is required.");
        companyId = companyId.Trim().ToLowerInvariant();
        foreach (var c in companyId)
        {
            if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-' && c != '_')
                throw new ArgumentException("companyId may only contain letters, numbers, dash, and underscore.");
        }
        return companyId;
    }

    /// <summary>
    /// In-memory form of the index file. CompanyIds keeps insertion order, and DefaultCompanyId is
    /// "" when no default is set.
    /// </summary>
    private sealed class ConfigIndex
    {
        public string DefaultCompanyId = "";
        public readonly List<string> CompanyIds = new List<string>();
    }

    /// <summary>
    /// A view without secrets, used for listings. ToJsonObject includes the user, which the
    /// SupportBundle entries leave out.
    /// </summary>
    public sealed class CompanySummary
    {
        public string CompanyId;
        public string Server;
        public string Database;
        public string User;
        public bool SqlAuth;
        public bool IsDefault;
        public bool Active;

        public IDictionary<string, object> ToJsonObject()
        {
            return new Dictionary<string, object>
            {
                { "companyId", CompanyId },
                { "server", Server },
                { "database", Database },
                { "user", User },
                { "sqlAuth", SqlAuth },
                { "isDefault", IsDefault },
                { "active", Active }
            };
        }
    }
}
