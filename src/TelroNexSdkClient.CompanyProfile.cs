/*
 * Reads company-level facts from an accounting database into a discovery report, and offers
 * read-only e-Invoice queries. ReadCompanyProfile finds a profile table by probing the schema
 * catalog, reads one row, maps known column aliases to stable keys and redacts key-like columns.
 * RunCompanyDiscovery adds row counts gathered through SafeRows, which turns any failure into -1
 * so that ActiveModules and Positive treat that area as absent. Some e-Invoice readers call SDK
 * types through reflection with date and filter criteria. Others read the first existing candidate
 * table and keep only whitelisted columns. Table names reach SQL only after FirstExistingTableName
 * has found them and QuoteSqlIdentifier has bracketed them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Returns one of three shapes, each with ok, name, companyId, server, database and source.
    /// With no table it gives ok false and empty fields; with an empty table, ok true, rows 0 and
    /// empty fields; otherwise ok true plus the alias keys and the full field dump. Exceptions are
    /// caught and returned as ok false with errorType and detail, so a caller such as
    /// RunCompanyDiscovery never sees one thrown from here.
    /// </summary>
    public IDictionary<string, object> ReadCompanyProfile(IDictionary<string, object> command)
    {
        // Starts as "Profile" so the error result still names a source if the table lookup itself
        // throws.
        string source = "Profile";
        try
        {
            // Profile is probed before CompanyProfile, and the first one found wins; an empty
            // string means neither exists.
            source = FirstExistingTableName(new[] { "Profile", "CompanyProfile" });
            if (string.IsNullOrWhiteSpace(source))
            {
                return new Dictionary<string, object>
                {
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

            // The name comes from the schema catalog and is bracket-quoted; TOP 1 means at most
            // one row is read.
            var table = QueryDataTable("SELECT TOP 1 * FROM " + QuoteSqlIdentifier(source));
            var result = new Dictionary<string, object>
            {
                { "ok", true },
                { "name", "companyProfile" },
                { "companyId", config.CompanyId },
                { "server", config.Server },
                { "database", config.Database },
                { "source", source },
                { "rows", table == null ? 0 : table.Rows.Count }
            };
            // A null table is reported like an empty one, with rows already set to 0 above.
            if (table == null || table.Rows.Count == 0)
            {
                result["message"] = source + " table returned no rows.";
                result["fields"] = new Dictionary<string, object>();
                return result;
            }

            var row = table.Rows[0];
            // Each profile field takes the first listed column name that the table has, in list
            // order. The lists cover differently named columns across TelroNex databases.
            result["companyName"] = FirstTableValue(row, table, new[] { "CompanyName", "Name", "Company", "CoName" });
            result["registrationNo"] = FirstTableValue(row, table, new[] { "RegistrationNo", "RegisterNo", "RegNo", "CompanyRegNo", "BusinessRegNo", "BRN", "ROCNo" });
            result["taxRegisterNo"] = FirstTableValue(row, table, new[] { "TaxRegisterNo", "TaxRegNo", "GSTRegisterNo", "SSTRegisterNo", "SalesTaxRegisterNo", "ServiceTaxRegisterNo" });
            result["address1"] = FirstTableValue(row, table, new[] { "Address1", "Addr1" });
            result["address2"] = FirstTableValue(row, table, new[] { "Address2", "Addr2" });
            result["address3"] = FirstTableValue(row, table, new[] { "Address3", "Addr3" });
            result["address4"] = FirstTableValue(row, table, new[] { "Address4", "Addr4" });
            result["postCode"] = FirstTableValue(row, table, new[] { "PostCode", "PostalCode", "ZipCode" });
            result["phone1"] = FirstTableValue(row, table, new[] { "Phone1", "Phone", "Tel", "Tel1" });
            result["phone2"] = FirstTableValue(row, table, new[] { "Phone2", "Tel2" });
            result["fax1"] = FirstTableValue(row, table, new[] { "Fax1", "Fax", "FaxNo" });
            result["emailAddress"] = FirstTableValue(row, table, new[] { "EmailAddress", "Email" });
            result["website"] = FirstTableValue(row, table, new[] { "Website", "WebSite", "WebURL", "URL", "HomePage" });
            result["telroNexCompanyId"] = FirstTableValue(row, table, new[] { "CompanyID", "CompanyId" });
            result["publicId"] = FirstTableValue(row, table, new[] { "PublicID", "PublicId" });
            result["guid"] = FirstTableValue(row, table, new[] { "Guid", "GUID", "DatabaseGuid" });
            // The full column dump is returned alongside the mapped keys, with key-like columns
            // redacted and long values cut by FirstRowFields.
            result["fields"] = FirstRowFields(row, table);
            return result;
        }
        catch (Exception ex)
        {
            return new Dictionary<string, object>
            {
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
    /// Builds a read-only summary: the profile, row counts for master data and documents, modules
    /// inferred from those counts, and fixed workflow and hint lists. The command is passed only to
    /// ReadCompanyProfile; the readers below get their own fixed arguments.
    /// </summary>
    public IDictionary<string, object> RunCompanyDiscovery(IDictionary<string, object> command)
    {
        var profile = ReadCompanyProfile(command);
        // Each reader runs inside SafeRows, so a failing area records -1 and the rest still run; a
        // count of -1 later reads as not positive.
        var masterDataCounts = new Dictionary<string, object>
        {
            { "debtors", SafeRows(() => ReadDebtors()) },
            { "creditors", SafeRows(() => ReadCreditors()) },
            { "items", SafeRows(() => ReadItems(new Dictionary<string, object> { { "limit", "100" } })) },
            { "glAccounts", SafeRows(() => ReadChartAccounts(new Dictionary<string, object>())) },
            { "projects", SafeRows(() => ListGeneralMaintenance("list-general-projects")) },
            { "taxCodes", SafeRows(() => ListTaxMaintenance("list-tax-types")) },
            { "paymentMethods", SafeRows(() => ReadPaymentMethods()) }
        };
        var documentCounts = new Dictionary<string, object>
        {
            { "salesInvoices", SafeRows(() => ListSalesInvoices(new Dictionary<string, object>())) },
            { "salesOrders", SafeRows(() => ListSalesOrders(new Dictionary<string, object>())) },
            { "deliveryOrders", SafeRows(() => ListDeliveryOrders(new Dictionary<string, object>())) },
            { "cashSales", SafeRows(() => ListCashSales(new Dictionary<string, object>())) },
            { "quotations", SafeRows(() => ListQuotations(new Dictionary<string, object>())) },
            { "purchaseOrders", SafeRows(() => ListPurchaseOrders(new Dictionary<string, object>())) },
            { "goodsReceivedNotes", SafeRows(() => ListGoodsReceivedNotes(new Dictionary<string, object>())) },
            { "purchaseInvoices", SafeRows(() => ListPurchaseInvoices(new Dictionary<string, object>())) },
            { "purchaseReturns", SafeRows(() => ListPurchaseReturns()) },
            { "cashPurchases", SafeRows(() => ListCashPurchases()) },
            { "stockAdjustments", SafeRows(() => ListStockAdjustments()) },
            { "journalEntries", SafeRows(() => ListJournalEntries(new Dictionary<string, object>())) }
        };

        var result = new Dictionary<string, object>();
        result.Add("ok", true);
        result.Add("companyId", config.CompanyId);
        result.Add("database", config.Database);
        result.Add("companyProfile", profile);
        // The profile lacks companyName when no table, no row or an error occurred, and an empty
        // string is used then.
        result.Add("companyName", profile.ContainsKey("companyName") ? profile["companyName"] : "");
        result.Add("profileType", "telronex-demo-company-discovery");
        result.Add("for", "OpenClaw");
        // Example: debtors 40, items 0, salesInvoices 12 and every other count -1 gives Master
        // Data, Sales, AR.
        result.Add("activeModules", ActiveModules(masterDataCounts, documentCounts).ToArray());
        result.Add("masterDataCounts", masterDataCounts);
        result.Add("documentCounts", documentCounts);
        // Only the first three flags come from counts; multiPaymentUsed and readOnlyDiscovery are
        // always true.
        result.Add("features", new Dictionary<string, object>
        {
            { "projectsUsed", Positive(masterDataCounts, "projects") },
            { "taxCodesUsed", Positive(masterDataCounts, "taxCodes") },
            { "paymentMethodsAvailable", Positive(masterDataCounts, "paymentMethods") },
            { "multiPaymentUsed", true },
            { "readOnlyDiscovery", true }
        });
        // The workflow and hint lists are fixed and do not depend on what the database holds.
        result.Add("workflows", new Dictionary<string, object>
        {
            { "sales", new object[] { "quotation", "sales-order", "delivery-order", "sales-invoice", "ar-payment" } },
            { "purchase", new object[] { "purchase-order", "goods-received-note", "purchase-invoice", "ap-payment" } },
            { "stock", new object[] { "item", "stock-balance", "stock-movement", "stock-transaction" } },
            { "accounting", new object[] { "chart-account", "journal-entry", "gl-cash-book", "bank-reconciliation" } }
        });
        result.Add("aiHints", new object[]
        {
            "Run discovery before advice or writes.",
            "Cash sale requires payment rows unless the user intentionally wants credit sale.",
            "AR/AP payment knock off requires outstanding documents and document keys.",
            "Purchase/AP account can fall back to recent supplier transaction when no default account exists.",
            "Read item UOM, tax code, project, payment method, and GL account before writing.",
            "Validate first, save second, read back after save."
        });
        result.Add("source", "MelbeRa TelroNex connector read-only table counts and demo ontology hints");
        return result;
    }

    /// <summary>
    /// Dumps every column of the row as text, keyed by column name and looked up ignoring case.
    /// Null and DBNull become "", other values are converted with the invariant culture, and each
    /// text is cut to 1000 characters. A null row or table gives an empty dictionary.
    /// </summary>
    private static IDictionary<string, object> FirstRowFields(DataRow row, DataTable table)
    {
        var fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (row == null || table == null)
        {
            return fields;
        }

        foreach (DataColumn column in table.Columns)
        {
            // A redacted column keeps its name, so the caller can see it exists, but never its
            // value.
            if (IsSensitiveCompanyProfileField(column.ColumnName))
            {
                fields[column.ColumnName] = "[redacted]";
                continue;
            }
            var value = row[column];
            var text = value == null || value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
            fields[column.ColumnName] = TrimForDiscovery(text, 1000);
        }
        return fields;
    }

    /// <summary>
    /// Matches by lowercase substring, so EInvoiceApiKey or ClientSecret is caught, while logo
    /// matches only as the whole name. Blank names are not treated as sensitive.
    /// </summary>
    private static bool IsSensitiveCompanyProfileField(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }
        var lower = name.ToLowerInvariant();
        return lower.Contains("apikey") || lower.Contains("accesskey") || lower.Contains("secret") || lower.Contains("signature") || lower == "logo";
    }

    /// <summary>
    /// Example: a 1500-character value with maxChars 1000 returns its first 1000 characters plus
    /// "...[truncated]", 1014 characters in all; null returns "".
    /// </summary>
    private static string TrimForDiscovery(string value, int maxChars)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxChars)
        {
            return value ?? string.Empty;
        }
        return value.Substring(0, maxChars) + "...[truncated]";
    }

    /// <summary>
    /// Probes the schema catalog once per candidate, in order, and returns the first name found as
    /// the catalog spells it. Gives "" when none exists or the list is empty.
    /// </summary>
    private string FirstExistingTableName(IEnumerable<string> names)
    {
        foreach (var name in names)
        {
            // Doubling single quotes keeps the name inside the SQL string literal; a null
            // candidate is searched as an empty name.
            var safe = (name ?? string.Empty).Replace("'", "''");
            var table = QueryDataTable("SELECT TOP 1 TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '" + safe + "'");
            if (table != null && table.Rows.Count > 0)
            {
                return Convert.ToString(table.Rows[0]["TABLE_NAME"], CultureInfo.InvariantCulture);
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Wraps the name in brackets and doubles any closing bracket, so "My]Table" becomes
    /// "[My]]Table]" and stays one identifier.
    /// </summary>
    private static string QuoteSqlIdentifier(string name)
    {
        return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
    }

    /// <summary>
    /// Turns a reader's result into a row count: the first of rows, totalRows and returnedRows that
    /// parses as an integer. A null result, no parsable key or any exception gives -1. Example:
    /// {rows: "abc", totalRows: 25} returns 25, because the unparsable key is skipped.
    /// </summary>
    private static int SafeRows(Func<IDictionary<string, object>> read)
    {
        try
        {
            var result = read();
            if (result == null)
            {
                return -1;
            }
            string[] rowKeys = { "rows", "totalRows", "returnedRows" };
            foreach (var key in rowKeys)
            {
                if (result.ContainsKey(key) && result[key] != null)
                {
                    int parsed;
                    if (int.TryParse(Convert.ToString(result[key], CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                    {
                        return parsed;
                    }
                }
            }
            return -1;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Master Data is always listed first. Each other module is added only when one of its counts
    /// is above zero, in the fixed order Sales, Purchase, AR, AP, Stock, GL, Tax.
    /// </summary>
    private static List<object> ActiveModules(IDictionary<string, object> counts, IDictionary<string, object> documentCounts)
    {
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

    private static bool AnyPositive(IDictionary<string, object> values, params string[] keys)
    {
        foreach (var key in keys) if (Positive(values, key)) return true;
        return false;
    }

    /// <summary>
    /// False for a missing key, a null value or text that is not a plain integer; "3" is positive,
    /// while "-1", "0" and "2.5" are not.
    /// </summary>
    private static bool Positive(IDictionary<string, object> values, string key)
    {
        if (values == null || !values.ContainsKey(key) || values[key] == null) return false;
        int parsed;
        return int.TryParse(Convert.ToString(values[key], CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed > 0;
    }

    /// <summary>
    /// Loads the settings through the SDK's parameterless LoadEInvoiceSetting, found by reflection.
    /// Unlike ReadCompanyProfile, nothing is caught here, so a missing method throws
    /// MissingMethodException to the caller.
    /// </summary>
    public IDictionary<string, object> ReadEInvoiceSettings()
    {
        var service = CreateDbDataAccess("TelroNex.EInvoice.EInvoiceSettings.EInvoiceSettings");
        var method = service.GetType().GetMethod("LoadEInvoiceSetting", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (method == null) throw new MissingMethodException(service.GetType().FullName, "LoadEInvoiceSetting()");
        // ObjectProperties flattens the returned object, so nested objects appear one level deep.
        var setting = Invoke(method, service, null);
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", "eInvoiceSettings" },
            { "data", ObjectProperties(setting, 0) }
        };
    }

    /// <summary>
    /// Fills a criteria object and runs the SDK's BasicSearch on it. The service's ResultTable
    /// property is read only after the search has run.
    /// </summary>
    public IDictionary<string, object> ListEInvoiceSubmissionStatus(IDictionary<string, object> command)
    {
        var service = CreateDbDataAccess("TelroNex.EInvoice.EInvoiceSubmissionStatus.EInvoiceSubmissionStatus");
        var criteriaType = TelroNexAssemblyLoader.RequireType("TelroNex.EInvoice.EInvoiceSubmissionStatus.EInvoiceSubmissionStatusCriteria");
        var criteria = Activator.CreateInstance(criteriaType);
        // Without fromDate or toDate, the range runs from one month before today up to today,
        // passed as yyyy-MM-dd text.
        var fromDate = ParseDate(Optional(command, "fromDate", DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        var toDate = ParseDate(Optional(command, "toDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        SetProperty(criteria, "FromDate", fromDate);
        SetProperty(criteria, "ToDate", toDate);
        // The singular document key wins over documents; with neither, "all" leaves the document
        // filter unset.
        ApplyEInvoiceDocumentCriteria(criteria, Optional(command, "document", Optional(command, "documents", "all")));
        ApplyEInvoiceStatusCriteria(criteria, Optional(command, "status", "all"));
        var method = service.GetType().GetMethod("BasicSearch", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { criteriaType }, null);
        if (method == null) throw new MissingMethodException(service.GetType().FullName, "BasicSearch(EInvoiceSubmissionStatusCriteria)");
        Invoke(method, service, new object[] { criteria });
        var result = TableResult("eInvoiceSubmissionStatus", GetProperty(service, "ResultTable") as DataTable);
        result["fromDate"] = fromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        result["toDate"] = toDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The echoed filters are the raw command values, not the trimmed ones written to the
        // criteria.
        result["document"] = Optional(command, "document", Optional(command, "documents", "all"));
        result["status"] = Optional(command, "status", "all");
        return result;
    }

    /// <summary>
    /// Gets the consolidated e-Invoice handlers from the controller and lets each matching handler
    /// list its documents for the date range. Each row is tagged with its handler's name and
    /// document type.
    /// </summary>
    public IDictionary<string, object> ListConsolidatedEInvoices(IDictionary<string, object> command)
    {
        var controllerType = TelroNexAssemblyLoader.RequireType("TelroNex.Accounting.EInvoice.ConsolidatedEInvoice.ConsolidatedEInvoiceController");
        object controller = null;
        // A static GetConsolidatedEInvoiceHandler is preferred; a controller instance is created
        // only when the static form is absent.
        var getHandlers = controllerType.GetMethod("GetConsolidatedEInvoiceHandler", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (getHandlers == null)
        {
            controller = Activator.CreateInstance(controllerType);
            getHandlers = controllerType.GetMethod("GetConsolidatedEInvoiceHandler", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        }
        if (getHandlers == null) throw new MissingMethodException(controllerType.FullName, "GetConsolidatedEInvoiceHandler()");

        var fromDate = ParseDate(Optional(command, "fromDate", DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        var toDate = ParseDate(Optional(command, "toDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        var docType = Optional(command, "docType", "");
        var handlerName = Optional(command, "handlerName", "");
        // The target is null for the static form and the created controller otherwise; a result
        // that is not enumerable is treated as no handlers.
        var handlers = Invoke(getHandlers, getHandlers.IsStatic ? null : controller, null) as IEnumerable;
        // Zero or below means no row cap.
        var maxRows = ParseOptionalInt(Optional(command, "maxRows", "0"), -1);
        var rows = new List<object>();
        if (handlers != null)
        {
            foreach (var handler in handlers)
            {
                var handlerDocType = SafeInvokeText(handler, "GetDocType");
                var handlerHandlerName = SafeInvokeText(handler, "GetName");
                // Blank docType and handlerName filters accept every handler; a set filter must
                // match the handler's text, ignoring case and surrounding spaces.
                if (!MatchesOptional(docType, handlerDocType) || !MatchesOptional(handlerName, handlerHandlerName)) continue;
                // A handler whose list method does not take this client's database setting and two
                // dates is skipped rather than failing the call.
                var listMethod = handler.GetType().GetMethod("GetConsolidatedEInvoiceList", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { dbSetting.GetType(), typeof(DateTime), typeof(DateTime) }, null);
                if (listMethod == null) continue;
                var list = Invoke(listMethod, handler, new object[] { dbSetting, fromDate, toDate }) as IEnumerable;
                if (list == null) continue;
                foreach (var item in list)
                {
                    var obj = ObjectProperties(item, 0);
                    obj["handlerName"] = handlerHandlerName;
                    obj["docType"] = handlerDocType;
                    rows.Add(obj);
                    if (maxRows > 0 && rows.Count >= maxRows) break;
                }
                // The cap is checked again here to leave the handler loop as well. Example: with
                // maxRows 5, a first handler returning 3 items and a second returning 4, all 3 are
                // kept plus 2 of the second, then the loop stops.
                if (maxRows > 0 && rows.Count >= maxRows) break;
            }
        }
        // ListConsolidatedEInvoices passes rows.Count for both totals, so a capped call does not
        // report how many more existed.
        return ObjectRowsResult("consolidatedEInvoices", rows, rows.Count, fromDate, toDate);
    }

    public IDictionary<string, object> ListEInvoiceSelfBilled(IDictionary<string, object> command)
    {
        // Self-billed rows come from EInvoiceSelfBilled or, failing that, SelfBilled, keeping only
        // the listed columns.
        return ReadFirstExistingEInvoiceTable(
            "eInvoiceSelfBilled",
            new[] { "EInvoiceSelfBilled", "SelfBilled" },
            new[] { "DocKey", "DocNo", "DocDate", "DocType", "CreditorCode", "CurrencyCode", "NetTotal", "FinalTotal", "Cancelled", "DocStatus", "EInvoiceStatus", "EInvoiceUuid", "EInvoiceValidationLink", "EInvoiceError", "LastModified", "LastModifiedUserId", "LastModifiedUserID" },
            command);
    }

    public IDictionary<string, object> ListEInvoiceSupplierItemMappings(IDictionary<string, object> command)
    {
        // The five table names are tried in order, and the first existing one is read.
        return ReadFirstExistingEInvoiceTable(
            "eInvoiceSupplierItemMappings",
            new[] { "EInvoiceSupplierItemMapping", "SupplierItemMapping", "EInvoiceItemMapping", "ItemMapping", "SupplierItemMap" },
            new[] { "AutoKey", "CreditorCode", "SupplierItemCode", "SupplierItemDescription", "ItemCode", "Description", "UOM", "IsActive", "LastModified", "LastModifiedUserId", "LastModifiedUserID" },
            command);
    }

    /// <summary>
    /// Always returns ok false without touching TelroNex. The listed read commands are the
    /// e-Invoice operations this connector performs.
    /// </summary>
    public IDictionary<string, object> GuardedEInvoiceActionBlocked(string type)
    {
        return new Dictionary<string, object>
        {
            { "ok", false },
            { "eInvoiceActionBlocked", true },
            { "type", type },
            { "reason", "This e-Invoice action can affect tax/MyInvois compliance. It is guarded until the exact TelroNex SDK workflow, account-book approval, idempotency, audit log, and failure recovery are proven." },
            { "safeAvailableNow", new[] { "einvoice.setting.get", "einvoice.status.list", "einvoice.consolidated.list", "einvoice.self-billed.list", "einvoice.supplier-item-mapping.list" } },
            { "suggestedAction", "Use read commands first. Enable this action only after a separate supervised proof on the customer's account book." }
        };
    }
    /// <summary>
    /// Readable public properties of an SDK object. Simple values are kept as JSON values; a
    /// nested object is described one level deep, and anything deeper, or a collection, by its
    /// type name.
    /// </summary>
    private static Dictionary<string, object> ObjectProperties(object target, int depth)
    {
        var result = new Dictionary<string, object>();
        if (target == null) return result;
        foreach (var property in target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            // Indexers and write-only properties are skipped because they cannot be read without
            // arguments.
            if (!property.CanRead || property.GetIndexParameters().Length > 0) continue;
            object value;
            // A getter that throws drops only that property, not the whole object.
            try { value = property.GetValue(target, null); }
            catch { continue; }
            // Top-level calls pass depth 0, so a nested object is expanded at depth 1, and
            // anything not simple below it becomes a type name.
            if (value == null || value == DBNull.Value || IsSimpleJsonValue(value)) result[property.Name] = JsonValue(value);
            else if (depth < 1 && !(value is IEnumerable)) result[property.Name] = ObjectProperties(value, depth + 1);
            else result[property.Name] = value.GetType().FullName;
        }
        return result;
    }

    /// <summary>
    /// Calls a parameterless method for its text; a missing or failing method gives "".
    /// </summary>
    private static string SafeInvokeText(object target, string methodName)
    {
        try
        {
            // The method's return value is converted to text with the invariant culture.
            return Convert.ToString(InvokeNoArgIfExists(target, methodName), CultureInfo.InvariantCulture) ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// A blank filter matches everything; otherwise the value must equal it, ignoring case.
    /// </summary>
    private static bool MatchesOptional(string filter, string value)
    {
        // Example: filter " si " matches value "SI"; a null value is compared as "".
        return string.IsNullOrWhiteSpace(filter) || string.Equals(filter.Trim(), (value ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static IDictionary<string, object> ObjectRowsResult(string name, List<object> rows, int totalRows, DateTime fromDate, DateTime toDate)
    {
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", name },
            { "rows", totalRows },
            { "returnedRows", rows.Count },
            { "data", rows.ToArray() },
            { "fromDate", fromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
            { "toDate", toDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }
        };
    }

    /// <summary>
    /// Reads the first of the candidate tables that this account book has, keeping only the listed
    /// columns it holds. A book without any of the tables gives ok true with no rows. A positive
    /// maxRows caps the rows read.
    /// </summary>
    private IDictionary<string, object> ReadFirstExistingEInvoiceTable(string name, string[] tableNames, string[] columns, IDictionary<string, object> command)
    {
        // When no candidate exists, the result comes from TableResult with no table, and its
        // message lists the candidates.
        var source = FirstExistingTableName(tableNames);
        if (string.IsNullOrEmpty(source))
        {
            var empty = TableResult(name, null);
            empty["source"] = "";
            empty["message"] = "None of these e-Invoice tables exists: " + string.Join(", ", tableNames);
            return empty;
        }
        var maxRows = ParseOptionalInt(Optional(command, "maxRows", "0"), -1);
        // Example: maxRows 50 on EInvoiceSelfBilled gives SELECT TOP 50 * FROM
        // [EInvoiceSelfBilled]; without a positive maxRows there is no TOP and every row is read.
        var table = QueryDataTable("SELECT " + (maxRows > 0 ? "TOP " + maxRows.ToString(CultureInfo.InvariantCulture) + " " : "") + "* FROM " + QuoteSqlIdentifier(source));
        if (table != null)
        {
            // Columns are removed from the end backwards, so each removal does not shift the
            // indexes still to be visited.
            for (int i = table.Columns.Count - 1; i >= 0; i--)
            {
                var column = table.Columns[i].ColumnName;
                if (Array.FindIndex(columns, c => string.Equals(c, column, StringComparison.OrdinalIgnoreCase)) < 0) table.Columns.RemoveAt(i);
            }
        }
        var result = TableResult(name, table);
        result["source"] = source;
        return result;
    }

    /// <summary>
    /// "all" or a blank value leaves the criteria's own default; any other value is written to the
    /// criteria's document-type property when it has one.
    /// </summary>
    private static void ApplyEInvoiceDocumentCriteria(object criteria, string document)
    {
        if (string.IsNullOrWhiteSpace(document) || string.Equals(document.Trim(), "all", StringComparison.OrdinalIgnoreCase)) return;
        SetPropertyIfExists(criteria, "DocType", document.Trim());
    }

    /// <summary>
    /// Follows the same rule as the document filter: blank or all keeps the default, and otherwise
    /// the trimmed status goes to a Status property if the criteria has one.
    /// </summary>
    private static void ApplyEInvoiceStatusCriteria(object criteria, string status)
    {
        if (string.IsNullOrWhiteSpace(status) || string.Equals(status.Trim(), "all", StringComparison.OrdinalIgnoreCase)) return;
        SetPropertyIfExists(criteria, "Status", status.Trim());
    }
}
