/*
 * Reads company profile data and e-invoice information from a TelroNex database and SDK, and
 * returns every result as a string-keyed dictionary, most of them carrying an "ok" flag.
 * ReadCompanyProfile finds a profile table through INFORMATION_SCHEMA, reads one row, maps
 * alternative column names onto fixed keys and redacts sensitive columns. RunCompanyDiscovery
 * builds on it: it counts the rows reported by many list and read methods through SafeRows, then
 * derives active modules and feature flags from those counts. The e-invoice methods use reflection
 * to create SDK data-access, criteria and controller objects, call their search methods and
 * flatten the results through shared helpers. The code reads the class's config and dbSetting
 * fields and changes neither.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data; 
using System.Data.Common; 
using System.Data.SqlClient; 
using System.Reflection;
using System.Globalization;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Failures come back as data rather than exceptions: a missing table, an empty table and any
    /// exception each return a dictionary. The command argument is never read. source starts as
    /// "Profile" so the catch block still has a name to report if the table lookup itself throws.
    /// </summary>
    public IDictionary<string, object> ReadCompanyProfile(IDictionary<string, object> command) {
        string source = "Profile";
        try {
            // "Profile" is tried before "CompanyProfile", so if both tables exist the first one is
            // used.
            source = FirstExistingTableName(new string[] { "Profile", "CompanyProfile" });
            if (string.IsNullOrWhiteSpace(source)) {
                return new Dictionary<string, object> {
                    { "ok", false },
                    { "name", "companyProfile" },
                    { "companyId", config.CompanyId },
                    { "server", config.Server },
                    { "database", config.Database },
                    { "source", "" },
                    { "message", "Could not find TelroNex Profile or CompanyProfile table." },
                    { "fields", new Dictionary<string, object>() }
                };
            }

            // The table name is bracket-quoted because it is concatenated into SQL. Only one row
            // is fetched, and no ORDER BY is given.
            DataTable table = QueryDataTable("SELECT TOP 1 * FROM " + QuoteSqlIdentifier(source));
            var result = new Dictionary<string, object> {
                { "ok", true },
                { "name", "companyProfile" },
                { "companyId", config.CompanyId },
                { "server", config.Server },
                { "database", config.Database },
                { "source", source },
                { "rows", table == null ? 0 : table.Rows.Count }
            };
            // An empty table still reports ok true. The caller gets rows 0, a message and an empty
            // fields map, and none of the named keys such as companyName are set.
            if (table == null || table.Rows.Count == 0) {
                result["message"] = source + " table returned no rows.";
                result["fields"] = new Dictionary<string, object>();
                return result;
            }

            DataRow row = table.Rows[0];
            // Each output key is filled by FirstTableValue from a list of alternative column names
            // for the same value. The key is set even when no listed column exists, holding
            // whatever FirstTableValue returns for that case.
            result["companyName"] = FirstTableValue(row, table, "CompanyName", "Name", "Company", "CoName");
            result["registrationNo"] = FirstTableValue(row, table, "RegistrationNo", "RegisterNo", "RegNo", "CompanyRegNo", "BusinessRegNo", "BRN", "ROCNo");
            result["taxRegisterNo"] = FirstTableValue(row, table, "TaxRegisterNo", "TaxRegNo", "GSTRegisterNo", "SSTRegisterNo", "SalesTaxRegisterNo", "ServiceTaxRegisterNo");
            result["address1"] = FirstTableValue(row, table, "Address1", "Addr1");
            result["address2"] = FirstTableValue(row, table, "Address2", "Addr2");
            result["address3"] = FirstTableValue(row, table, "Address3", "Addr3");
            result["address4"] = FirstTableValue(row, table, "Address4", "Addr4");
            result["postCode"] = FirstTableValue(row, table, "PostCode", "PostalCode", "ZipCode");
            result["phone1"] = FirstTableValue(row, table, "Phone1", "Phone", "Tel", "Tel1");
            result["phone2"] = FirstTableValue(row, table, "Phone2", "Tel2");
            result["fax1"] = FirstTableValue(row, table, "Fax1", "Fax", "FaxNo");
            result["emailAddress"] = FirstTableValue(row, table, "EmailAddress", "Email");
            result["website"] = FirstTableValue(row, table, "Website", "WebSite", "WebURL", "URL", "HomePage");
            // This value comes from the table row and is separate from the "companyId" key, which
            // comes from config.
            result["telroNexCompanyId"] = FirstTableValue(row, table, "CompanyID", "CompanyId");
            result["publicId"] = FirstTableValue(row, table, "PublicID", "PublicId");
            result["guid"] = FirstTableValue(row, table, "Guid", "GUID", "DatabaseGuid");
            // fields holds every column of the row, with sensitive columns redacted and long
            // values trimmed, so callers can see columns that the named keys above miss.
            result["fields"] = FirstRowFields(row, table);
            return result;
        } catch (Exception ex) {
            return new Dictionary<string, object> {
                { "ok", false },
                { "name", "companyProfile" },
                { "companyId", config.CompanyId },
                { "server", config.Server },
                { "database", config.Database },
                { "source", source },
                { "message", "Could not read TelroNex company profile." },
                { "errorType", ex.GetType().FullName },
                { "detail", ex.Message }
            };
        }
    }

    /// <summary>
    /// Counts come from SafeRows, where -1 means the read threw, returned null or gave no parseable
    /// count. Because Positive treats -1 as not positive, a failed read reads as an unused module
    /// rather than an error. The reads run one after another in initializer order. The command is
    /// only passed on to ReadCompanyProfile.
    /// </summary>
    public IDictionary<string, object> RunCompanyDiscovery(IDictionary<string, object> command) {
        IDictionary<string, object> profile = ReadCompanyProfile(command);
        var masterDataCounts = new Dictionary<string, object> {
            { "debtors", SafeRows(delegate { return ReadDebtors(); }) },
            { "creditors", SafeRows(delegate { return ReadCreditors(); }) },
            { "items", SafeRows(delegate { return ReadItems(new Dictionary<string, object> { { "limit", "100" } }); }) },
            { "glAccounts", SafeRows(delegate { return ReadChartAccounts(new Dictionary<string, object>()); }) },
            { "projects", SafeRows(delegate { return ListGeneralMaintenance("list-general-projects"); }) },
            { "taxCodes", SafeRows(delegate { return ListTaxMaintenance("list-tax-types"); }) },
            { "paymentMethods", SafeRows(delegate { return ReadPaymentMethods(); }) }
        };
        var documentCounts = new Dictionary<string, object> {
            { "salesInvoices", SafeRows(delegate { return ListSalesInvoices(new Dictionary<string, object>()); }) },
            { "salesOrders", SafeRows(delegate { return ListSalesOrders(new Dictionary<string, object>()); }) },
            { "deliveryOrders", SafeRows(delegate { return ListDeliveryOrders(new Dictionary<string, object>()); }) },
            { "cashSales", SafeRows(delegate { return ListCashSales(new Dictionary<string, object>()); }) },
            { "quotations", SafeRows(delegate { return ListQuotations(new Dictionary<string, object>()); }) },
            { "purchaseOrders", SafeRows(delegate { return ListPurchaseOrders(new Dictionary<string, object>()); }) },
            { "goodsReceivedNotes", SafeRows(delegate { return ListGoodsReceivedNotes(new Dictionary<string, object>()); }) },
            { "purchaseInvoices", SafeRows(delegate { return ListPurchaseInvoices(new Dictionary<string, object>()); }) },
            { "purchaseReturns", SafeRows(delegate { return ListPurchaseReturns(); }) },
            { "cashPurchases", SafeRows(delegate { return ListCashPurchases(); }) },
            { "stockAdjustments", SafeRows(delegate { return ListStockAdjustments(); }) },
            { "journalEntries", SafeRows(delegate { return ListJournalEntries(new Dictionary<string, object>()); }) }
        };

        var result = new Dictionary<string, object>();
        result.Add("ok", true);
        result.Add("companyId", config.CompanyId);
        result.Add("database", config.Database);
        result.Add("companyProfile", profile);
        // Falls back to "" when the profile read failed or found no rows, because those results
        // never set companyName.
        result.Add("companyName", profile.ContainsKey("companyName") ? profile["companyName"] : "");
        result.Add("profileType", "telronex-demo-company-discovery");
        result.Add("for", "OpenClaw");
        // ActiveModules takes both count maps, since some modules depend on master data and others
        // on documents.
        result.Add("activeModules", ActiveModules(masterDataCounts, documentCounts).ToArray());
        result.Add("masterDataCounts", masterDataCounts);
        result.Add("documentCounts", documentCounts);
        // The first three flags come from the counts. multiPaymentUsed and readOnlyDiscovery are
        // fixed at true whatever the data shows.
        result.Add("features", new Dictionary<string, object> {
            { "projectsUsed", Positive(masterDataCounts, "projects") },
            { "taxCodesUsed", Positive(masterDataCounts, "taxCodes") },
            { "paymentMethodsAvailable", Positive(masterDataCounts, "paymentMethods") },
            { "multiPaymentUsed", true },
            { "readOnlyDiscovery", true }
        });
        // workflows and aiHints are constant and identical for every company. The indexer and Add
        // behave the same here because each key is new.
        result["workflows"] = new Dictionary<string, object> {
            { "sales", new object[] { "quotation", "sales-order", "delivery-order", "sales-invoice", "ar-payment" } },
            { "purchase", new object[] { "purchase-order", "goods-received-note", "purchase-invoice", "ap-payment" } },
            { "stock", new object[] { "item", "stock-balance", "stock-movement", "stock-transaction" } },
            { "accounting", new object[] { "chart-account", "journal-entry", "gl-cash-book", "bank-reconciliation" } }
        };
        result["aiHints"] = new object[] {
            "Run discovery before advice or writes.",
            "Cash sale requires payment rows unless the user intentionally wants credit sale.",
            "AR/AP payment knock off requires outstanding documents and document keys.",
            "Purchase/AP account can fall back to recent supplier transaction when no default account exists.",
            "Read item UOM, tax code, project, payment method, and GL account before writing.",
            "Validate first, save second, read back after save."
        };
        result.Add("source", "MelbeRa TelroNex connector read-only table counts and demo ontology hints");
        return result;
    }

    /// <summary>
    /// Builds a case-insensitive map from column name to text. Null and DBNull become "", and other
    /// values are converted with the invariant culture, so a decimal 1234.5 becomes "1234.5" on any
    /// machine locale. Each value is then trimmed to MaxOntologyPageSize characters.
    /// </summary>
    private static IDictionary<string, object> FirstRowFields(DataRow row, DataTable table) {
        var fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (row == null || table == null) {
            return fields;
        }
        foreach (DataColumn column in table.Columns) {
            // A redacted column's value is never read from the row.
            if (IsSensitiveCompanyProfileField(column.ColumnName)) {
                fields[column.ColumnName] = "[redacted]";
                continue;
            }
            object value = row[column];
            string text = value == null || value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
            fields[column.ColumnName] = TrimForDiscovery(text, MaxOntologyPageSize);
        }
        return fields;
    }

    /// <summary>
    /// The match is a lowercase substring test: "SmtpSecretKey" becomes "smtpsecretkey", which
    /// contains "secret", so it is redacted. "logo" must match the whole name, so a column named
    /// "LogoPath" is kept. Null or blank names are never redacted.
    /// </summary>
    private static bool IsSensitiveCompanyProfileField(string name) {
        if (string.IsNullOrWhiteSpace(name)) {
            return false;
        }
        string lower = name.ToLowerInvariant();
        return lower.Contains("apikey") ||
               lower.Contains("accesskey") ||
               lower.Contains("secret") ||
               lower.Contains("signature") ||
               lower == "logo";
    }

    /// <summary>
    /// A null value comes back as empty, and a value within the limit comes back unchanged. A
    /// longer value is cut and given a 14-character suffix, so the output exceeds maxChars. For
    /// example, maxChars 5 on "abcdefg" gives "abcde...[truncated]".
    /// </summary>
    private static string TrimForDiscovery(string value, int maxChars) {
        if (string.IsNullOrEmpty(value) || value.Length <= maxChars) {
            return value ?? string.Empty;
        }
        return value.Substring(0, maxChars) + "...[truncated]";
    }

    /// <summary>
    /// Runs one query per candidate in the given order and returns the TABLE_NAME stored for the
    /// first hit, or an empty string if none match. Single quotes are doubled so the name stays
    /// inside the SQL string literal; O'Brien becomes 'O''Brien'. Only TABLE_NAME is compared, so a
    /// table in any schema counts as a match.
    /// </summary>
    private string FirstExistingTableName(IEnumerable<string> names) {
        foreach (string name in names) {
            string literal = (name ?? string.Empty).Replace("'", "''");
            DataTable table = QueryDataTable("SELECT TOP 1 TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '" + literal + "'");
            if (table != null && table.Rows.Count > 0) {
                return Convert.ToString(table.Rows[0]["TABLE_NAME"], CultureInfo.InvariantCulture);
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Wraps the name in brackets and doubles each closing bracket so it cannot end the identifier
    /// early: "a]b" becomes "[a]]b]", and null becomes "[]".
    /// </summary>
    private static string QuoteSqlIdentifier(string name) {
        return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
    }

    /// <summary>
    /// Runs the read and pulls out a row count. It checks "rows", then "totalRows", then
    /// "returnedRows", and the first key that is non-null and parses as an integer wins. A present
    /// but unparseable value such as "12.5" is skipped and the next key is tried. A null result, no
    /// usable key or any exception gives -1.
    /// </summary>
    private static int SafeRows(Func<IDictionary<string, object>> read) {
        try {
            IDictionary<string, object> result = read();
            if (result == null) {
                return -1;
            }
            foreach (string key in new[] { "rows", "totalRows", "returnedRows" }) {
                if (result.ContainsKey(key) && result[key] != null) {
                    int count;
                    if (int.TryParse(Convert.ToString(result[key], CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out count)) {
                        return count;
                    }
                }
            }
            return -1;
        } catch {
            return -1;
        }
    }

    /// <summary>
    /// "Master Data" is always first, and the other modules are added in a fixed order when a
    /// related count is positive. For example, debtors 5 with every other count -1 gives ["Master
    /// Data", "AR"].
    /// </summary>
    private static List<object> ActiveModules(IDictionary<string, object> counts, IDictionary<string, object> documentCounts) {
        var modules = new List<object> { "Master Data" };
        if (AnyPositive(documentCounts, "quotations", "salesOrders", "deliveryOrders", "salesInvoices", "cashSales")) modules.Add("Sales");
        if (AnyPositive(documentCounts, "purchaseOrders", "goodsReceivedNotes", "purchaseInvoices", "purchaseReturns", "cashPurchases")) modules.Add("Purchase");
        if (Positive(counts, "debtors")) modules.Add("AR");
        if (Positive(counts, "creditors")) modules.Add("AP");
        if (Positive(counts, "items") || AnyPositive(documentCounts, "stockAdjustments")) modules.Add("Stock");
        if (Positive(counts, "glAccounts") || AnyPositive(documentCounts, "journalEntries")) modules.Add("GL");
        if (Positive(counts, "taxCodes")) modules.Add("Tax");
        return modules;
    }

    /// <summary>
    /// Stops at the first positive key. An empty key list returns false.
    /// </summary>
    private static bool AnyPositive(IDictionary<string, object> values, params string[] keys) {
        foreach (string key in keys) {
            if (Positive(values, key)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Parses through a string, so both boxed integers and numeric strings work. A null map, a
    /// missing or null key, an unparseable value, zero and -1 all return false.
    /// </summary>
    private static bool Positive(IDictionary<string, object> values, string key) {
        if (values == null || !values.ContainsKey(key) || values[key] == null) {
            return false;
        }
        int value;
        return int.TryParse(Convert.ToString(values[key], CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value > 0;
    }

    /// <summary>
    /// Creates the SDK data-access object by type name and requires a public parameterless instance
    /// method LoadEInvoiceSetting, throwing MissingMethodException otherwise. Nothing here is
    /// caught, so SDK failures reach the caller. The returned object is flattened by
    /// ObjectProperties at depth 0.
    /// </summary>
    public IDictionary<string, object> ReadEInvoiceSettings() {
        object db = CreateDbDataAccess("TelroNex.EInvoice.EInvoiceSettings.EInvoiceSettings");
        MethodInfo method = db.GetType().GetMethod("LoadEInvoiceSetting", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (method == null) throw new MissingMethodException(db.GetType().FullName, "LoadEInvoiceSetting()");
        object data = Invoke(method, db, null);
        return new Dictionary<string, object> { { "ok", true }, { "name", "eInvoiceSettings" }, { "data", ObjectProperties(data, 0) } };
    }

    public IDictionary<string, object> ListEInvoiceSubmissionStatus(IDictionary<string, object> command)
    {
        object db = CreateDbDataAccess("TelroNex.EInvoice.EInvoiceSubmissionStatus.EInvoiceSubmissionStatus");
        Type criteriaType = TelroNexAssemblyLoader.RequireType("TelroNex.EInvoice.EInvoiceSubmissionStatus.EInvoiceSubmissionStatusCriteria");
        object criteria = Activator.CreateInstance(criteriaType);
        // With no dates given, the window runs from one month before today to today. Defaults are
        // formatted as yyyy-MM-dd, so they pass through the same ParseDate path as values the user
        // supplies.
        DateTime fromDate = ParseDate(Optional(command, "fromDate", DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        DateTime toDate = ParseDate(Optional(command, "toDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        SetProperty(criteria, "FromDate", fromDate);
        SetProperty(criteria, "ToDate", toDate);
        // "document" takes precedence over "documents", and the default is "all".
        ApplyEInvoiceDocumentCriteria(criteria, Optional(command, "document", Optional(command, "documents", "all")));
        ApplyEInvoiceStatusCriteria(criteria, Optional(command, "status", "all"));

        // The overload is matched on the exact criteria type. BasicSearch's return value is
        // ignored and the rows are read from ResultTable afterwards, so that property is read only
        // after the call.
        MethodInfo method = db.GetType().GetMethod("BasicSearch", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { criteriaType }, null);
        if (method == null) throw new MissingMethodException(db.GetType().FullName, "BasicSearch(EInvoiceSubmissionStatusCriteria)");
        Invoke(method, db, new object[] { criteria });
        IDictionary<string, object> result = TableResult("eInvoiceSubmissionStatus", GetProperty(db, "ResultTable") as DataTable);
        result["fromDate"] = fromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        result["toDate"] = toDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Echoes the requested values as given, not what the criteria helpers actually applied.
        result["document"] = Optional(command, "document", Optional(command, "documents", "all"));
        result["status"] = Optional(command, "status", "all");
        return result;
    }

    public IDictionary<string, object> ListConsolidatedEInvoices(IDictionary<string, object> command)
    {
        Type controllerType = TelroNexAssemblyLoader.RequireType("TelroNex.Accounting.EInvoice.ConsolidatedEInvoice.ConsolidatedEInvoiceController");
        object controller = null;
        // The static method is tried first. Only when it is absent is the controller instantiated
        // and an instance method looked up, and the call below picks the target from IsStatic.
        MethodInfo handlersMethod = controllerType.GetMethod("GetConsolidatedEInvoiceHandler", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (handlersMethod == null) {
            controller = Activator.CreateInstance(controllerType);
            handlersMethod = controllerType.GetMethod("GetConsolidatedEInvoiceHandler", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        }
        if (handlersMethod == null) throw new MissingMethodException(controllerType.FullName, "GetConsolidatedEInvoiceHandler()");

        DateTime fromDate = ParseDate(Optional(command, "fromDate", DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        DateTime toDate = ParseDate(Optional(command, "toDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        string wantedDocType = Optional(command, "docType", "");
        string wantedHandler = Optional(command, "handlerName", "");
        IEnumerable handlers = Invoke(handlersMethod, handlersMethod.IsStatic ? null : controller, null) as IEnumerable;
        // Only a positive value limits output. The "0" default, negatives and the -1 fallback all
        // mean no limit. For example, with maxRows 3 and handlers yielding 2 and then 5 invoices,
        // 2 rows come from the first handler, 1 from the second, and then the loop stops.
        int maxRows = ParseOptionalInt(Optional(command, "maxRows", "0"), -1);
        var rows = new List<object>();
        if (handlers != null) {
            foreach (object handler in handlers) {
                string docType = SafeInvokeText(handler, "GetDocType");
                string handlerName = SafeInvokeText(handler, "GetName");
                // Handlers whose document type or name fail the optional filters are skipped
                // before any list is fetched.
                if (!MatchesOptional(wantedDocType, docType) || !MatchesOptional(wantedHandler, handlerName)) continue;
                // The parameter types must match dbSetting's runtime type and two DateTime values.
                // A handler without that exact overload, or one whose result is not enumerable, is
                // skipped without an error.
                MethodInfo methodInfo = handler.GetType().GetMethod("GetConsolidatedEInvoiceList", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { dbSetting.GetType(), typeof(DateTime), typeof(DateTime) }, null);
                if (methodInfo == null) continue;
                IEnumerable invoices = Invoke(methodInfo, handler, new object[] { dbSetting, fromDate, toDate }) as IEnumerable;
                if (invoices == null) continue;
                foreach (object item in invoices) {
                    var values = ObjectProperties(item, 0);
                    // Each row is tagged with its handler and document type so rows from different
                    // handlers stay distinguishable in the merged list.
                    values["handlerName"] = handlerName;
                    values["docType"] = docType;
                    rows.Add(values);
                    // This break ends only the current handler's list. The check after the loop
                    // stops the remaining handlers.
                    if (maxRows > 0 && rows.Count >= maxRows) break;
                }
                if (maxRows > 0 && rows.Count >= maxRows) break;
            }
        }
        // The total passed is the number of rows collected after the cap, not any count reported
        // by the SDK.
        return ObjectRowsResult("consolidatedEInvoices", rows, rows.Count, fromDate, toDate);
    }

    /// <summary>
    /// Passes the candidate table names, the wanted columns and the command to
    /// ReadFirstExistingEInvoiceTable. Both spellings of LastModifiedUserId are listed, since
    /// column names can differ between tables.
    /// </summary>
    public IDictionary<string, object> ListEInvoiceSelfBilled(IDictionary<string, object> command) {
        return ReadFirstExistingEInvoiceTable(
            "eInvoiceSelfBilled",
            new[] { "EInvoiceSelfBilled", "SelfBilled" },
            new[] { "DocKey", "DocNo", "DocDate", "DocType", "CreditorCode", "CurrencyCode", "NetTotal", "FinalTotal", "Cancelled", "DocStatus", "EInvoiceStatus", "EInvoiceUuid", "EInvoiceValidationLink", "EInvoiceError", "LastModified", "LastModifiedUserId", "LastModifiedUserID" },
            command);
    }

    /// <summary>
    /// Uses the same table lookup as the self-billed list, with five candidate table names for
    /// supplier item mappings.
    /// </summary>
    public IDictionary<string, object> ListEInvoiceSupplierItemMappings(IDictionary<string, object> command) {
        return ReadFirstExistingEInvoiceTable(
            "eInvoiceSupplierItemMappings",
            new[] { "EInvoiceSupplierItemMapping", "SupplierItemMapping", "EInvoiceItemMapping", "ItemMapping", "SupplierItemMap" },
            new[] { "AutoKey", "CreditorCode", "SupplierItemCode", "SupplierItemDescription", "ItemCode", "Description", "UOM", "IsActive", "LastModified", "LastModifiedUserId", "LastModifiedUserID" },
            command);
    }

    /// <summary>
    /// Performs no action: it returns ok false with a fixed refusal for the requested type and
    /// lists the read-only e-invoice commands that remain available.
    /// </summary>
    public IDictionary<string, object> GuardedEInvoiceActionBlocked(string type)
    {
        return new Dictionary<string, object> {
            { "ok", false },
            { "eInvoiceActionBlocked", true },
            { "type", type },
            { "reason", "This e-Invoice action can affect tax/MyInvois compliance. It is guarded until the exact TelroNex SDK workflow, account-book approval, idempotency, audit log, and failure recovery are proven." },
            { "safeAvailableNow", new[] { "einvoice.setting.get", "einvoice.status.list", "einvoice.consolidated.list", "einvoice.self-billed.list", "einvoice.supplier-item-mapping.list" } },
            { "suggestedAction", "Use read commands first. Enable this action only after a separate supervised proof on the customer's account book." }
        };
    }
}
