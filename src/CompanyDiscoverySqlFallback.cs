using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;

/// <summary>
/// Company discovery read straight from SQL Server with the config's server, database and SQL
/// credentials, without an SDK login. It reads the company profile row and counts the rows of
/// the master-data and document tables that TelroNexSdkClient.RunCompanyDiscovery counts through
/// the SDK.
/// </summary>
internal static class CompanyDiscoverySqlFallback
{
    private static readonly string[,] MasterDataTables = new string[,]
    {
        { "debtors", "Debtor" },
        { "creditors", "Creditor" },
        { "items", "Item" },
        { "glAccounts", "GLMast" },
        { "projects", "Project" },
        { "taxCodes", "TaxCode" },
        { "paymentMethods", "PaymentMethod" }
    };

    private static readonly string[,] DocumentTables = new string[,]
    {
        { "salesInvoices", "IV" },
        { "salesOrders", "SO" },
        { "deliveryOrders", "DO" },
        { "cashSales", "CS" },
        { "quotations", "QT" },
        { "purchaseOrders", "PO" },
        { "goodsReceivedNotes", "GR" },
        { "purchaseInvoices", "PI" },
        { "purchaseReturns", "PR" },
        { "cashPurchases", "CP" },
        { "journalEntries", "JE" }
    };

    public static IDictionary<string, object> Run(ConnectorConfig config)
    {
        // The connection error of an unreachable server or a refused login is not caught, so the
        // console reports it as the command's failure.
        using (var conn = new SqlConnection(DatabaseDiscovery.BuildConnectionString(config.Server, config.SqlUser, config.UnprotectSqlPassword(), config.Database)))
        {
            conn.Open();
            var profile = ReadProfile(conn);
            var masterDataCounts = CountRows(conn, MasterDataTables);
            var documentCounts = CountRows(conn, DocumentTables);
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "companyId", config.CompanyId },
                { "database", config.Database },
                { "companyName", profile.ContainsKey("CompanyName") ? profile["CompanyName"] : "" },
                { "companyProfile", profile },
                { "masterDataCounts", masterDataCounts },
                { "documentCounts", documentCounts },
                { "profileType", "telronex-sql-company-discovery" },
                { "features", new Dictionary<string, object> { { "readOnlyDiscovery", true }, { "sdkLogin", false } } },
                { "source", "SQL fallback: direct read-only table counts without an SDK login" }
            };
        }
    }

    /// <summary>
    /// The first row of Profile, else of CompanyProfile; an empty map when neither has a row.
    /// </summary>
    private static IDictionary<string, object> ReadProfile(SqlConnection conn)
    {
        var fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in new[] { "Profile", "CompanyProfile" })
        {
            if (!TableExists(conn, table))
                continue;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT TOP 1 * FROM [" + table + "]";
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        continue;
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Binary columns such as a logo are left out.
                        if (reader.GetFieldType(i) == typeof(byte[]))
                            continue;
                        fields[reader.GetName(i)] = reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                    }
                    return fields;
                }
            }
        }
        return fields;
    }

    /// <summary>
    /// A table this book does not have counts -1, as a failed read does in RunCompanyDiscovery.
    /// </summary>
    private static IDictionary<string, object> CountRows(SqlConnection conn, string[,] tables)
    {
        var counts = new Dictionary<string, object>();
        for (int i = 0; i < tables.GetLength(0); i++)
        {
            int count = -1;
            if (TableExists(conn, tables[i, 1]))
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM [" + tables[i, 1] + "]";
                    count = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
            counts[tables[i, 0]] = count;
        }
        return counts;
    }

    private static bool TableExists(SqlConnection conn, string table)
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @table";
            cmd.Parameters.AddWithValue("@table", table);
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
        }
    }
}
