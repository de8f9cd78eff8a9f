/*
 * Finds the online user databases on a SQL Server instance, marks each by whether it holds at
 * least two of a fixed set of table names, and proposes a company id for each. It also writes
 * dictionary values onto any object's public properties through reflection and records the
 * outcome. DiscoverDatabases reads the database list from master, then opens a separate connection
 * per database to set each row's Status and Reason. SuggestCompanyId turns a database name into an
 * id, and MakeUniqueCompanyId makes it unique against a set that the caller owns.
 * NativeFieldEngine.Apply fills a NativeFieldWriteReport; VerifyAgainst must run on that report
 * after Apply, because it only checks values that Apply recorded as applied.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Forms;

internal static class DatabaseDiscovery
{
    /// <summary>
    /// Compared ignoring case, and used both to filter the discovery list and to refuse probing in
    /// LooksLikeTelroNexDatabase.
    /// </summary>
    private static readonly HashSet<string> SystemDatabases = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "master",
        "model",
        "msdb",
        "tempdb"
    };

    /// <summary>
    /// Throws on a blank server, and any failure to connect to master or to list databases
    /// propagates to the caller. Each row starts as "Checking" and is then inspected one by one, so
    /// the call can take up to one 8-second connect timeout per unreachable database.
    /// </summary>
    public static List<DatabaseDiscoveryRow> DiscoverDatabases(string server, string sqlUser, string sqlPassword)
    {
        if (string.IsNullOrWhiteSpace(server))
        {
            throw new ArgumentException("Server is required for database discovery.");
        }

        var rows = new List<DatabaseDiscoveryRow>();
        using (var conn = new SqlConnection(BuildConnectionString(server, sqlUser, sqlPassword, "master")))
        {
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT name FROM sys.databases WHERE state_desc = 'ONLINE' ORDER BY name";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string database = Convert.ToString(reader["name"], CultureInfo.InvariantCulture);
                        if (IsSystemDatabase(database))
                        {
                            continue;
                        }

                        rows.Add(new DatabaseDiscoveryRow
                        {
                            Database = database,
                            SuggestedCompanyId = SuggestCompanyId(database),
                            Status = "Checking",
                            Reason = "Checking TelroNex tables..."
                        });
                    }
                }
            }
        }

        // Runs only after the master reader and connection are disposed, so each check uses its
        // own connection, and a failure there changes only that row.
        foreach (var row in rows)
        {
            ApplyTelroNexStatus(server, sqlUser, sqlPassword, row);
        }

        return rows;
    }

    public static bool IsSystemDatabase(string database)
    {
        // Blank names count as system databases, so they are never listed or probed; the name is
        // trimmed before the lookup.
        return string.IsNullOrWhiteSpace(database) || SystemDatabases.Contains(database.Trim());
    }

    /// <summary>
    /// Example: "AED_Main Store" loses its first four characters to "Main Store", then sanitizes to
    /// "main-store". The prefix match ignores case, and a name that is only "AED_" leaves an empty
    /// string that falls back to "company".
    /// </summary>
    public static string SuggestCompanyId(string database)
    {
        string raw = string.IsNullOrWhiteSpace(database) ? "company" : database.Trim();
        if (raw.StartsWith("AED_", StringComparison.OrdinalIgnoreCase))
        {
            raw = raw.Substring(4);
        }
        return SanitizeSuggestedCompanyId(raw);
    }

    private static string SanitizeSuggestedCompanyId(string value)
    {
        var builder = new StringBuilder();
        bool lastWasSeparator = false;
        // A run of disallowed characters becomes one hyphen, and a disallowed character right
        // after a kept '_' or '-' adds nothing: "a..b" gives "a-b" and "a_ b" gives "a_b".
        foreach (char ch in (value ?? "").Trim().ToLowerInvariant())
        {
            bool keep = (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-';
            if (keep)
            {
                builder.Append(ch);
                lastWasSeparator = ch == '_' || ch == '-';
            }
            else if (!lastWasSeparator)
            {
                builder.Append('-');
                lastWasSeparator = true;
            }
        }

        // Separators are stripped from both ends, so " Shop!" gives "shop" and not "-shop-"; input
        // with no letters or digits falls back to "company".
        string candidate = builder.ToString().Trim('-', '_');
        if (string.IsNullOrWhiteSpace(candidate))
        {
            candidate = "company";
        }
        return ConnectorConfig.NormalizeCompanyId(candidate);
    }

    /// <summary>
    /// Each returned id is added to usedCompanyIds, so repeated calls with "shop" yield "shop",
    /// "shop-2", "shop-3". Suffixes start at 2, and the set's own comparer decides what counts as
    /// taken.
    /// </summary>
    public static string MakeUniqueCompanyId(string suggestedCompanyId, ISet<string> usedCompanyIds)
    {
        string baseId = ConnectorConfig.NormalizeCompanyId(suggestedCompanyId);
        if (string.IsNullOrWhiteSpace(baseId))
        {
            baseId = "company";
        }
        string candidate = baseId;
        int number = 2;
        while (usedCompanyIds.Contains(candidate))
        {
            candidate = baseId + "-" + number.ToString(CultureInfo.InvariantCulture);
            number++;
        }
        usedCompanyIds.Add(candidate);
        return candidate;
    }

    /// <summary>
    /// Never throws: any error from the inspection, including a failed connection, gives "Maybe
    /// TelroNex" with the exception message, so one unreachable database does not stop discovery.
    /// </summary>
    private static void ApplyTelroNexStatus(string server, string sqlUser, string sqlPassword, DatabaseDiscoveryRow row)
    {
        try
        {
            if (LooksLikeTelroNexDatabase(server, sqlUser, sqlPassword, row.Database))
            {
                row.Status = "Ready";
                row.Reason = "Likely TelroNex account book.";
            }
            else
            {
                row.Status = "Maybe TelroNex";
                row.Reason = "Database found, but common TelroNex tables were not confirmed.";
            }
        }
        catch (Exception ex)
        {
            row.Status = "Maybe TelroNex";
            row.Reason = "Could not inspect tables: " + ex.Message;
        }
    }

    public static bool LooksLikeTelroNexDatabase(string server, string sqlUser, string sqlPassword, string database)
    {
        if (IsSystemDatabase(database))
        {
            return false;
        }

        using (var conn = new SqlConnection(BuildConnectionString(server, sqlUser, sqlPassword, database)))
        {
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                // The query counts rows and does not deduplicate names, so the same table name in
                // two schemas counts twice toward the threshold.
                cmd.CommandText = @"
SELECT COUNT(*)
FROM INFORMATION_SCHEMA.TABLES
WHERE TABLE_NAME IN ('Debtor', 'Creditor', 'Item', 'GLAccount', 'CompanyProfile', 'GeneralSetting')";
                int count = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                // Two or more matches are enough: a database with only Debtor and Item is reported
                // as likely.
                return count >= 2;
            }
        }
    }

    /// <summary>
    /// A blank user selects integrated security under the process's Windows account; otherwise a
    /// SQL login is used, with a null password sent as empty. The timeout is 8 seconds, and the
    /// application name is set on every connection.
    /// </summary>
    internal static string BuildConnectionString(string server, string sqlUser, string sqlPassword, string database)
    {
        var b = new SqlConnectionStringBuilder();
        b.DataSource = server;
        b.InitialCatalog = database;
        b.ConnectTimeout = 8;
        b.ApplicationName = "MelbeRa TelroNex Connector Setup";
        b.TrustServerCertificate = true;
        b.Encrypt = false;

        if (!string.IsNullOrWhiteSpace(sqlUser))
        {
            b.UserID = sqlUser;
            b.Password = sqlPassword ?? "";
            b.IntegratedSecurity = false;
        }
        else
        {
            b.IntegratedSecurity = true;
        }

        return b.ConnectionString;
    }
}

/// <summary>
/// This code sets Status to "Checking", "Ready" or "Maybe TelroNex" and Reason to matching text; it
/// never sets Selected.
/// </summary>
internal sealed class DatabaseDiscoveryRow
{
    public bool Selected { get; set; }
    public string Database { get; set; }
    public string SuggestedCompanyId { get; set; }
    public string Status { get; set; }
    public string Reason { get; set; }
}

internal sealed class NativeFieldEngine
{
    /// <summary>
    /// Matched against the whole name, ignoring case; IsBlockedFieldName also blocks names
    /// containing certain substrings.
    /// </summary>
    private static readonly string[] BlockedFieldNames = new string[]
    {
        "DocKey",
        "DtlKey",
        "AutoKey",
        "Guid",
        "CreatedTimeStamp",
        "LastModified",
        "LastModifiedUserID",
        "Cancelled",
        "Transferred",
        "FromDocKey",
        "FromDtlKey"
    };

    /// <summary>
    /// The "Master" label only tags the report; the write itself is the same as for details.
    /// </summary>
    public NativeFieldWriteReport ApplyMaster(object target, System.Collections.Generic.IDictionary<string, object> fields)
    {
        return Apply("Master", target, fields);
    }

    public NativeFieldWriteReport ApplyDetail(object target, System.Collections.Generic.IDictionary<string, object> fields)
    {
        return Apply("Details", target, fields);
    }

    /// <summary>
    /// A null target or a null dictionary returns an empty report whose "attempted" is false. Each
    /// key is checked in turn: the block list, then a case-insensitive lookup of a public writable
    /// instance property, then conversion and assignment. One field's failure is recorded and does
    /// not stop the rest.
    /// </summary>
    public NativeFieldWriteReport Apply(string section, object target, System.Collections.Generic.IDictionary<string, object> fields)
    {
        var report = new NativeFieldWriteReport(section);
        if (target == null || fields == null)
        {
            return report;
        }

        foreach (var pair in fields)
        {
            if (IsBlockedFieldName(pair.Key))
            {
                report.Skipped(pair.Key, "blocked-system-field");
                continue;
            }

            var property = target.GetType().GetProperty(
                pair.Key,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase);
            if (property == null || !property.CanWrite)
            {
                report.Skipped(pair.Key, "no-public-writable-property");
                continue;
            }

            try
            {
                // Errors from either conversion or the setter are caught here and recorded with
                // the exception's full type name.
                object converted = ConvertForProperty(property.PropertyType, pair.Value);
                property.SetValue(target, converted, null);
                // Records the caller's original value, not the converted one, so VerifyAgainst
                // later compares the property against the input as given.
                report.Applied(pair.Key, property.PropertyType.Name, pair.Value);
            }
            catch (Exception ex)
            {
                report.Failed(pair.Key, ex.GetType().FullName, ex.Message);
            }
        }
        return report;
    }

    /// <summary>
    /// Returns only public instance properties that can be both read and written and are not
    /// blocked, so "readable" and "writable" are always true in the output. A null type gives an
    /// empty list.
    /// </summary>
    public System.Collections.Generic.IList<System.Collections.Generic.IDictionary<string, object>> DescribeWritableFields(System.Type type)
    {
        var rows = new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>();
        if (type == null)
        {
            return rows;
        }

        foreach (var property in type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
        {
            if (!property.CanRead || !property.CanWrite || IsBlockedFieldName(property.Name))
            {
                continue;
            }

            rows.Add(new System.Collections.Generic.Dictionary<string, object>
            {
                { "name", property.Name },
                { "type", property.PropertyType.Name },
                { "readable", property.CanRead },
                { "writable", property.CanWrite },
                { "mode", "native-dynamic" }
            });
        }
        return rows;
    }

    /// <summary>
    /// Blank names are blocked. The substring test runs on the lowercased name, so
    /// "ClientSecretHash" is blocked by "secret"; listed names must match whole, ignoring case.
    /// </summary>
    public bool IsBlockedFieldName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return true;
        }

        string lower = name.ToLowerInvariant();
        if (lower.Contains("apikey") || lower.Contains("accesskey") || lower.Contains("secret") || lower.Contains("signature"))
        {
            return true;
        }

        foreach (string blocked in BlockedFieldNames)
        {
            if (string.Equals(name, blocked, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Null passes through as null before any conversion. Nullable&lt;T&gt; is unwrapped, so "5"
    /// for an int? property becomes the int 5. A value that is already of the target type is
    /// returned as is.
    /// </summary>
    private static object ConvertForProperty(System.Type propertyType, object value)
    {
        var underlying = System.Nullable.GetUnderlyingType(propertyType);
        var targetType = underlying ?? propertyType;
        if (value == null)
        {
            return null;
        }
        if (targetType.IsInstanceOfType(value))
        {
            return value;
        }
        if (targetType == typeof(string))
        {
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        if (targetType == typeof(decimal))
        {
            return Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        if (targetType == typeof(double))
        {
            return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        if (targetType == typeof(int))
        {
            return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        if (targetType == typeof(long))
        {
            return Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        if (targetType == typeof(bool))
        {
            return Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        if (targetType == typeof(System.DateTime))
        {
            // DateTime goes through its invariant string form and is parsed back, so both
            // DateTime-compatible objects and date strings are accepted.
            return System.DateTime.Parse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
        }
        // Any other type goes through Convert.ChangeType, which throws for values that cannot
        // convert; Apply records that as a failure.
        return Convert.ChangeType(value, targetType, System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Collects per-field outcomes for one section. The lists only grow, and requestedValues is keyed
/// ignoring case, so the same field applied twice in different case keeps one entry holding the
/// last value.
/// </summary>
internal sealed class NativeFieldWriteReport
{
    private readonly string section;
    private readonly System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> applied =
        new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>();
    private readonly System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> skipped =
        new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>();
    private readonly System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> failed =
        new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>();
    private readonly System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> verified =
        new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>();
    private readonly System.Collections.Generic.Dictionary<string, object> requestedValues =
        new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);

    public NativeFieldWriteReport(string section)
    {
        this.section = section ?? "";
    }

    public void Applied(string field, string propertyType, object requestedValue)
    {
        requestedValues[field] = requestedValue;
        applied.Add(new System.Collections.Generic.Dictionary<string, object> { { "field", field }, { "propertyType", propertyType } });
    }

    public void Skipped(string field, string reason)
    {
        skipped.Add(new System.Collections.Generic.Dictionary<string, object> { { "field", field }, { "reason", reason } });
    }

    public void Failed(string field, string errorType, string message)
    {
        failed.Add(new System.Collections.Generic.Dictionary<string, object> { { "field", field }, { "errorType", errorType }, { "message", message } });
    }

    /// <summary>
    /// Compares invariant-culture string forms ignoring case. Example: "007" written to an int
    /// property reads back as 7, so expected "007" and actual "7" give ok false. Only applied
    /// fields are checked, and each call appends a new set of entries.
    /// </summary>
    public void VerifyAgainst(object target)
    {
        if (target == null)
        {
            return;
        }
        foreach (var pair in requestedValues)
        {
            var property = target.GetType().GetProperty(
                pair.Key,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase);
            if (property == null || !property.CanRead)
            {
                verified.Add(new System.Collections.Generic.Dictionary<string, object>
                {
                    { "field", pair.Key },
                    { "ok", false },
                    { "reason", "no-public-readable-property" }
                });
                continue;
            }

            object actual = property.GetValue(target, null);
            string expected = System.Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            string actualText = System.Convert.ToString(actual, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            verified.Add(new System.Collections.Generic.Dictionary<string, object>
            {
                { "field", pair.Key },
                { "ok", string.Equals(expected, actualText, System.StringComparison.OrdinalIgnoreCase) },
                { "expected", expected },
                { "actual", actualText }
            });
        }
    }

    /// <summary>
    /// "attempted" is true if any field was applied, skipped or failed; verification entries do not
    /// count. The arrays are copies, so later report calls do not change a dictionary that was
    /// already returned.
    /// </summary>
    public System.Collections.Generic.IDictionary<string, object> ToDictionary()
    {
        return new System.Collections.Generic.Dictionary<string, object>
        {
            { "section", section },
            { "attempted", applied.Count > 0 || skipped.Count > 0 || failed.Count > 0 },
            { "applied", applied.ToArray() },
            { "skipped", skipped.ToArray() },
            { "failed", failed.ToArray() },
            { "verified", verified.ToArray() }
        };
    }
}
