/*
 * Drives an accounting SDK that is loaded at runtime and reached only through reflection, for
 * logging in, listing documents, viewing or editing them, and applying knock-offs. Login must run
 * before anything else: it initializes the assembly loader and fills the dbSetting and session
 * fields, and every later lookup dereferences them. Document listings try a direct read-only SQL
 * query for known type names first, and fall back to SDK listing methods when no table is mapped
 * or the query fails. Overloads are located by exact parameter types, and a missing member is
 * reported as MissingMethodException naming the expected signature.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;

internal sealed partial class TelroNexSdkClient {
    /// <summary>
    /// Leaves the trimmed text unchanged when the side is unknown or the text is empty. Otherwise
    /// spaces, hyphens and underscores are stripped only for the credit-note checks. A generic
    /// credit note maps by side, and AR or AP spellings map regardless of side. For example, "
    /// Credit-Note " with arapSideIsAR false compacts to "CreditNote" and returns "PC", while
    /// "AR_CN" returns "RC" even when the side is AP.
    /// </summary>
    private static string NormalizeArapKnockOffDocType(string docType, bool? arapSideIsAR) {
        var normalized = (docType ?? "").Trim();
        // A null side skips every mapping, including the alias table, so the caller gets only the
        // trimmed input.
        if (!arapSideIsAR.HasValue || normalized.Length == 0) return normalized;

        var compact = normalized.Replace(" ", "").Replace("-", "").Replace("_", "");
        if (string.Equals(compact, "CN", StringComparison.OrdinalIgnoreCase)
            || string.Equals(compact, "CREDITNOTE", StringComparison.OrdinalIgnoreCase)) {
            return arapSideIsAR.Value ? "RC" : "PC";
        }
        if (string.Equals(compact, "ARCN", StringComparison.OrdinalIgnoreCase)
            || string.Equals(compact, "ARCREDITNOTE", StringComparison.OrdinalIgnoreCase)) {
            return "RC";
        }
        if (string.Equals(compact, "APCN", StringComparison.OrdinalIgnoreCase)
            || string.Equals(compact, "APCREDITNOTE", StringComparison.OrdinalIgnoreCase)) {
            return "PC";
        }

        // The alias table is read as pairs, with column 0 as the alias and column 1 as the result.
        // It is matched against the trimmed text, not the compacted one, and the first match wins.
        for (var i = 0; i < ArapKnockOffDocTypeAliases.GetLength(0); i++) {
            if (string.Equals(normalized, ArapKnockOffDocTypeAliases[i, 0], StringComparison.OrdinalIgnoreCase)) {
                return ArapKnockOffDocTypeAliases[i, 1];
            }
        }
        return normalized;
    }

    /// <summary>
    /// Returns a report dictionary rather than throwing when input is incomplete or the amount is
    /// not positive; only a malformed docKey or a missing KnockOff overload throws. When both are
    /// supplied, docKey takes precedence over docNo.
    /// </summary>
    private object ApplySingleKnockOff(
        object target,
        string docType,
        string docNo,
        string amountText,
        string docKeyText,
        bool? arapSideIsAR) {
        var requestedDocType = docType ?? "";
        docType = NormalizeArapKnockOffDocType(docType, arapSideIsAR);
        // "requested" is true when any of docType, docNo, docKey or amount is non-empty, which
        // lets callers tell a blank row from a malformed one. It tests the normalized docType, so
        // whitespace-only input counts as empty.
        var result = new Dictionary<string, object> {
            { "requested", !(string.IsNullOrEmpty(docType) && string.IsNullOrEmpty(docNo) && string.IsNullOrEmpty(docKeyText)) || !string.IsNullOrEmpty(amountText) },
            { "requestedDocType", requestedDocType },
            { "docType", docType ?? "" },
            { "docNo", docNo ?? "" },
            { "docKey", docKeyText ?? "" },
            { "amount", amountText ?? "" },
            { "applied", false }
        };

        // All three are needed: a docType, an amount, and at least one of docNo or docKey.
        if (string.IsNullOrEmpty(docType) || (string.IsNullOrEmpty(docNo) && string.IsNullOrEmpty(docKeyText)) || string.IsNullOrEmpty(amountText)) {
            result["skipReason"] = "missing docType, docNo/docKey, or amount";
            return result;
        }

        var knockOffAmount = ParseDecimal(amountText);
        // Zero and negative amounts are reported as skipped and are never sent to the SDK.
        if (knockOffAmount <= 0) {
            result["skipReason"] = "amount must be greater than zero";
            return result;
        }

        object knockOffResult;
        if (!string.IsNullOrEmpty(docKeyText)) {
            long docKey;
            // Invariant integer parsing, so text like "12.5" or "1,234" throws here instead of
            // falling back to docNo.
            if (!long.TryParse(docKeyText, NumberStyles.Integer, CultureInfo.InvariantCulture, out docKey)) {
                throw new FormatException("knockOff docKey must be a whole number.");
            }
            var method = target.GetType().GetMethod("KnockOff", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(long), typeof(decimal) }, null);
            if (method == null) throw new MissingMethodException(target.GetType().FullName, "KnockOff(string,long,decimal)");
            knockOffResult = Invoke(method, target, docType, docKey, knockOffAmount);
        } else {
            var method = target.GetType().GetMethod("KnockOff", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(string), typeof(decimal) }, null);
            if (method == null) throw new MissingMethodException(target.GetType().FullName, "KnockOff(string,string,decimal)");
            knockOffResult = Invoke(method, target, docType, docNo, knockOffAmount);
        }
        // The reported amount is overwritten with the parsed decimal in invariant form, so it
        // shows the value actually passed to KnockOff.
        result["amount"] = Convert.ToString(knockOffAmount, CultureInfo.InvariantCulture);
        // Only a boolean false counts as not applied; a void, null or non-bool return is reported
        // as applied.
        result["applied"] = !(knockOffResult is bool) || (bool)knockOffResult;
        return result;
    }

    /// <summary>
    /// Only stores the config; nothing is loaded from the SDK until Login.
    /// </summary>
    public TelroNexSdkClient(ConnectorConfig config) {
        if (config == null) throw new ArgumentNullException("config");
        this.config = config;
    }

    /// <summary>
    /// The order matters: the loader must be initialized before any RequireType call, the session
    /// is built from dbSetting, and SetAsCurrent runs only after Login succeeds. The dbSetting and
    /// session fields are already assigned even if the login call then throws.
    /// </summary>
    public void Login() {
        TelroNexAssemblyLoader.Initialize(config.TelroNexInstallPath);
        dbSetting = CreateDbSetting(config);
        session = CreateUserSession(dbSetting);

        var login = session.GetType().GetMethod("Login", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string), typeof(string) }, null);
        if (login == null) throw new MissingMethodException(session.GetType().FullName, "Login(string,string)");
        var loggedIn = Invoke(login, session, config.User, config.UnprotectPassword());
        // Only a literal false is treated as failure; a non-bool return is accepted as success.
        if (loggedIn is bool && !(bool)loggedIn) {
            throw new InvalidOperationException("TelroNex UserSession.Login returned false.");
        }
        InvokeNoArg(session, "SetAsCurrent");
    }

    /// <summary>
    /// Does nothing if Login never created a session. A logout failure is written to standard error
    /// rather than thrown, and the session field is left as it is.
    /// </summary>
    public void Logout() {
        if (session == null) return;
        try {
            InvokeNoArg(session, "Logout");
        } catch (Exception ex) {
            Console.Error.WriteLine("Warning: TelroNex logout failed: " + ex.GetType().FullName + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Reports fixed true flags together with config values; it neither contacts the server nor
    /// checks the session.
    /// </summary>
    public IDictionary<string, object> Health() {
        return new Dictionary<string, object> {
            { "ok", true },
            { "login", true },
            { "companyId", config.CompanyId },
            { "server", config.Server },
            { "database", config.Database },
            { "user", config.User }
        };
    }

    /// <summary>
    /// Uses one of two paths. With SQL credentials, it calls the explicit constructor with the
    /// "SQL2000" server type, the SQL user and the unprotected password. Otherwise it calls the
    /// static default factory with only the server and database.
    /// </summary>
    private static object CreateDbSetting(ConnectorConfig config) {
        var dbSettingType = TelroNexAssemblyLoader.RequireType("TelroNex.Data.DBSetting");
        if (config.HasSqlCredentials()) {
            var serverTypeType = TelroNexAssemblyLoader.RequireType("TelroNex.Data.DBServerType");
            // Enum.Parse throws ArgumentException if the loaded enum has no member with this name.
            var serverType = Enum.Parse(serverTypeType, "SQL2000");
            var ctor = dbSettingType.GetConstructor(new[] { serverTypeType, typeof(string), typeof(string), typeof(string), typeof(string) });
            if (ctor == null) {
                throw new MissingMethodException(dbSettingType.FullName, ".ctor(DBServerType,string,string,string,string)");
            }
            return Invoke(ctor, serverType, config.Server, config.SqlUser, config.UnprotectSqlPassword(), config.Database);
        }

        var method = dbSettingType.GetMethod("CreateTelroNexDefaultDBSetting", BindingFlags.Public | BindingFlags.Static);
        if (method == null) throw new MissingMethodException(dbSettingType.FullName, "CreateTelroNexDefaultDBSetting");
        return Invoke(method, null, config.Server, config.Database);
    }

    /// <summary>
    /// The constructor is looked up by the runtime type of the setting object passed in.
    /// </summary>
    private static object CreateUserSession(object dbSetting) {
        var sessionType = TelroNexAssemblyLoader.RequireType("TelroNex.Authentication.UserSession");
        var ctor = sessionType.GetConstructor(new[] { dbSetting.GetType() });
        if (ctor == null) throw new MissingMethodException(sessionType.FullName, ".ctor(DBSetting)");
        return Invoke(ctor, dbSetting);
    }

    /// <summary>
    /// Calls the type's static Create(session, dbSetting), matched on the runtime types of both
    /// fields, so Login must have run first.
    /// </summary>
    private object CreateDataAccess(string typeName) {
        var type = TelroNexAssemblyLoader.RequireType(typeName);
        var create = type.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new[] { session.GetType(), dbSetting.GetType() }, null);
        if (create == null) throw new MissingMethodException(type.FullName, "Create(UserSession,DBSetting)");
        return Invoke(create, null, session, dbSetting);
    }

    /// <summary>
    /// Same as CreateDataAccess, but the static Create takes only the database setting.
    /// </summary>
    private object CreateDbDataAccess(string typeName) {
        var type = TelroNexAssemblyLoader.RequireType(typeName);
        var create = type.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new[] { dbSetting.GetType() }, null);
        if (create == null) throw new MissingMethodException(type.FullName, "Create(DBSetting)");
        return Invoke(create, null, dbSetting);
    }

    /// <summary>
    /// A mapped read-only table query wins. Otherwise it takes the first public method with this
    /// name that returns DataTable and has a string[] first parameter. GetMethods does not
    /// guarantee an order, so with several such overloads the one picked is not fixed.
    /// </summary>
    private IDictionary<string, object> LoadDocumentListing(string name, string dataAccessType, string methodName) {
        var readOnlyTableResult = TryLoadDocumentListingFromTable(name, dataAccessType);
        if (readOnlyTableResult != null) return readOnlyTableResult;

        var dataAccess = CreateDataAccess(dataAccessType);
        MethodInfo method = null;
        foreach (var candidate in dataAccess.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)) {
            var parameters = candidate.GetParameters();
            if (candidate.Name == methodName
                && candidate.ReturnType == typeof(DataTable)
                && parameters.Length > 0
                && parameters[0].ParameterType == typeof(string[])) {
                method = candidate;
                break;
            }
        }
        if (method == null) throw new MissingMethodException(dataAccess.GetType().FullName, methodName + "(string[],...)");
        // Passes an empty string array, then null for every remaining parameter; for example, a
        // three-parameter method gets {string[0], null, null}.
        var arguments = new object[method.GetParameters().Length];
        arguments[0] = new string[0];
        for (var i = 1; i < arguments.Length; i++) arguments[i] = null;
        return TableResult(name, Invoke(method, dataAccess, arguments) as DataTable);
    }

    /// <summary>
    /// Maps each known data-access type name to a table and column list. Returning null for any
    /// other name makes the caller use the SDK method instead. The table and columns come only from
    /// constants in this method, and rows are ordered newest first.
    /// </summary>
    private IDictionary<string, object> TryLoadDocumentListingFromTable(string name, string dataAccessType) {
        string table = "";
        string columns = "";
        if (dataAccessType == "TelroNex.ARAP.ARPayment.ARPaymentDataAccess") {
            table = "ARPayment";
            columns = "DocKey,DocNo,DebtorCode,DocDate,Description,PaymentAmt,LocalPaymentAmt,KnockOffAmt,RefundAmt,Cancelled,LastModified,LastModifiedUserID";
        } else if (dataAccessType == "TelroNex.ARAP.APPayment.APPaymentDataAccess") {
            table = "APPayment";
            columns = "DocKey,DocNo,CreditorCode,DocDate,Description,PaymentAmt,LocalPaymentAmt,KnockOffAmt,RefundAmt,Cancelled,LastModified,LastModifiedUserID";
        } else if (dataAccessType == "TelroNex.ARAP.ARInvoice.ARInvoiceDataAccess") {
            table = "ARInvoice";
            columns = "DocKey,DocNo,DebtorCode,DocDate,Description,NetTotal,LocalNetTotal,PaymentAmt,Outstanding,Cancelled,LastModified,LastModifiedUserID";
        } else if (dataAccessType == "TelroNex.ARAP.APInvoice.APInvoiceDataAccess") {
            table = "APInvoice";
            columns = "DocKey,DocNo,CreditorCode,DocDate,Description,NetTotal,LocalNetTotal,PaymentAmt,Outstanding,Cancelled,LastModified,LastModifiedUserID";
        } else if (dataAccessType == "TelroNex.ARAP.ARRefund.ARRefundDataAccess") {
            table = "ARRefund";
            columns = "DocKey,DocNo,DebtorCode,DocDate,Description,PaymentAmt,LocalPaymentAmt,KnockOffAmt,Cancelled,LastModified,LastModifiedUserID";
        } else if (dataAccessType == "TelroNex.ARAP.APRefund.APRefundDataAccess") {
            table = "APRefund";
            columns = "DocKey,DocNo,CreditorCode,DocDate,Description,PaymentAmt,LocalPaymentAmt,KnockOffAmt,Cancelled,LastModified,LastModifiedUserID";
        } else if (dataAccessType == "TelroNex.ARAP.ARCN.ARCNDataAccess") {
            table = "ARCN";
            columns = "DocKey,DocNo,DebtorCode,DocDate,Description,NetTotal,LocalNetTotal,KnockOffAmt,RefundAmt,Cancelled,LastModified,LastModifiedUserID";
        } else if (dataAccessType == "TelroNex.ARAP.ARDN.ARDNDataAccess") {
            table = "ARDN";
            columns = "DocKey,DocNo,DebtorCode,DocDate,Description,NetTotal,LocalNetTotal,PaymentAmt,Outstanding,Cancelled,LastModified,LastModifiedUserID";
        } else if (dataAccessType == "TelroNex.ARAP.APCN.APCNDataAccess") {
            table = "APCN";
            columns = "DocKey,DocNo,CreditorCode,DocDate,Description,NetTotal,LocalNetTotal,KnockOffAmt,RefundAmt,Cancelled,LastModified,LastModifiedUserID";
        } else if (dataAccessType == "TelroNex.ARAP.APDN.APDNDataAccess") {
            table = "APDN";
            columns = "DocKey,DocNo,CreditorCode,DocDate,Description,NetTotal,LocalNetTotal,PaymentAmt,Outstanding,Cancelled,LastModified,LastModifiedUserID";
        } else if (dataAccessType == "TelroNex.ARAP.Contra.ContraDataAccess") {
            // The contra table name differs from the type name, and its row carries both a debtor
            // and a creditor code with separate AR and AP local totals.
            table = "ARAPContra";
            columns = "DocKey,DocNo,DebtorCode,CreditorCode,DocDate,Description,NetTotal,ARLocalNetTotal,APLocalNetTotal,Cancelled,LastModified,LastModifiedUserID";
        }
        if (string.IsNullOrEmpty(table)) return null;

        // Requires GetDataTable(string,bool,object[]) on the runtime setting type; it is called
        // with false and an empty argument array.
        var method = dbSetting.GetType().GetMethod("GetDataTable", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string), typeof(bool), typeof(object[]) }, null);
        if (method == null) throw new MissingMethodException(dbSetting.GetType().FullName, "GetDataTable(string,bool,object[])");
        string sql = "SELECT " + columns + " FROM " + table + " ORDER BY DocDate DESC, DocNo DESC";
        var table1 = TableResult(name, Invoke(method, dbSetting, sql, false, new object[0]) as DataTable);
        // The listingMode tag marks a result that came from a direct query rather than from the
        // SDK method.
        table1["listingMode"] = "readOnlyTable";
        return table1;
    }

    /// <summary>
    /// Falls back to the full SDK listing whenever the SQL listing returns null, which covers both
    /// unmapped command types and any exception in the query.
    /// </summary>
    private IDictionary<string, object> LoadInvoicingCommandListing(string name, string commandTypeName, IDictionary<string, object> command) {
        var sqlResult = LoadInvoicingSqlListing(name, commandTypeName, command);
        if (sqlResult != null) return sqlResult;
        return LoadInvoicingCommandListing(name, commandTypeName);
    }

    /// <summary>
    /// Loads all master rows with only DocNo and DocDate through LoadAllMasterData, with no row
    /// limit.
    /// </summary>
    private IDictionary<string, object> LoadInvoicingCommandListing(string name, string commandTypeName) {
        var commandType = TelroNexAssemblyLoader.RequireType(commandTypeName);
        var command = CreateInvoicingCommand(commandType);
        var loadAll = commandType.GetMethod("LoadAllMasterData", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string), typeof(bool) }, null);
        if (loadAll == null) throw new MissingMethodException(commandType.FullName, "LoadAllMasterData(string,bool)");
        return TableResult(name, Invoke(loadAll, command, "DocNo,DocDate", false) as DataTable);
    }

    /// <summary>
    /// Only command types mapped to a table take this path. The catch-all discards the exception
    /// and returns null, so any failure quietly switches the caller to the SDK listing.
    /// </summary>
    private IDictionary<string, object> LoadInvoicingSqlListing(string name, string commandTypeName, IDictionary<string, object> command) {
        var table = ResolveInvoicingListingTable(commandTypeName);
        if (string.IsNullOrWhiteSpace(table)) {
            return null;
        }

        try {
            var limit = InvoicingListingLimit(command);
            var columns = InvoicingListingColumns(table);
            // With the default limit and the invoice command this gives "SELECT TOP 100
            // DocKey,DocNo,DocDate FROM IV ORDER BY DocDate DESC, DocNo DESC".
            var sql = "SELECT TOP " + limit.ToString(CultureInfo.InvariantCulture) + " " + columns + " FROM " + table + " ORDER BY DocDate DESC, DocNo DESC";
            var result = TableResult(name, QueryDataTable(sql), -1);
            result["listingMode"] = "readOnlyTableTop";
            result["requestedRows"] = limit;
            return result;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Fixed mapping from command type name to table; any other name yields "", which the caller
    /// treats as having no SQL path.
    /// </summary>
    private static string ResolveInvoicingListingTable(string commandTypeName) {
        if (commandTypeName == "TelroNex.Invoicing.Sales.Invoice.InvoiceCommand") return "IV";
        if (commandTypeName == "TelroNex.Invoicing.Sales.SalesOrder.SalesOrderCommand") return "SO";
        if (commandTypeName == "TelroNex.Invoicing.Sales.DeliveryOrder.DeliveryOrderCommand") return "DO";
        if (commandTypeName == "TelroNex.Invoicing.Sales.CashSale.CashSaleCommand") return "CS";
        if (commandTypeName == "TelroNex.Invoicing.Sales.Quotation.QuotationCommand") return "QT";
        if (commandTypeName == "TelroNex.Invoicing.Purchase.PurchaseOrder.PurchaseOrderCommand") return "PO";
        if (commandTypeName == "TelroNex.Invoicing.Purchase.GoodsReceivedNote.GoodsReceivedNoteCommand") return "GR";
        if (commandTypeName == "TelroNex.Invoicing.Purchase.PurchaseInvoice.PurchaseInvoiceCommand") return "PI";
        if (commandTypeName == "TelroNex.Invoicing.Purchase.PurchaseReturn.PurchaseReturnCommand") return "PR";
        if (commandTypeName == "TelroNex.Invoicing.Purchase.CashPurchase.CashPurchaseCommand") return "CP";
        return "";
    }

    /// <summary>
    /// Returns the same three columns for every table name.
    /// </summary>
    private static string InvoicingListingColumns(string tableName) {
        return "DocKey,DocNo,DocDate";
    }

    /// <summary>
    /// Reads the first non-blank of limit, take, top and maxRows. A non-integer, zero or negative
    /// value becomes 100, and the result is capped at 500. For example, take "750" gives 500. Limit
    /// "abc" gives 100 even if take is set, because the search stops at the first non-blank value.
    /// </summary>
    private static int InvoicingListingLimit(IDictionary<string, object> command) {
        var raw = command == null ? "" : FirstCommandText(command, "limit", "take", "top", "maxRows");
        int value;
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value <= 0) {
            value = 100;
        }
        return Math.Min(value, 500);
    }

    /// <summary>
    /// Returns the first value that is not blank, untrimmed, or "" when every name is missing or
    /// blank.
    /// </summary>
    private static string FirstCommandText(IDictionary<string, object> command, params string[] names) {
        foreach (var name in names) {
            var value = Optional(command, name, "");
            if (!string.IsNullOrWhiteSpace(value)) {
                return value;
            }
        }
        return "";
    }

    /// <summary>
    /// Works like the SDK listing, but the caller picks the columns and receives the raw table; the
    /// result is null when the return is not a DataTable.
    /// </summary>
    private DataTable LoadInvoicingMasterTable(string commandTypeName, string columns) {
        var commandType = TelroNexAssemblyLoader.RequireType(commandTypeName);
        var command = CreateInvoicingCommand(commandType);
        var loadAll = commandType.GetMethod("LoadAllMasterData", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string), typeof(bool) }, null);
        if (loadAll == null) throw new MissingMethodException(commandType.FullName, "LoadAllMasterData(string,bool)");
        return Invoke(loadAll, command, columns, false) as DataTable;
    }

    /// <summary>
    /// The SDK returns a DataSet. Only its first table is rendered as rows, while the table count
    /// and total rows cover every table in it; a null set reports 0 for both.
    /// </summary>
    private IDictionary<string, object> LoadAdvancedQuotationListing() {
        var commandType = TelroNexAssemblyLoader.RequireType("TelroNex.Invoicing.Sales.AdvancedQuotation.AdvancedQuotationCommand");
        var command = CreateInvoicingCommand(commandType);
        var loadAll = commandType.GetMethod("LoadAllAdvancedQuotationData", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string), typeof(string), typeof(bool) }, null);
        if (loadAll == null) throw new MissingMethodException(commandType.FullName, "LoadAllAdvancedQuotationData(string,string,bool)");
        var dataSet = Invoke(loadAll, command, "DocNo,DocDate", "*", false) as DataSet;
        var first = dataSet != null && dataSet.Tables.Count > 0 ? dataSet.Tables[0] : null;
        var result = TableResult("advancedQuotations", first);
        result["tables"] = dataSet == null ? 0 : dataSet.Tables.Count;
        result["totalRows"] = dataSet == null ? 0 : TotalRows(dataSet);
        return result;
    }

    /// <summary>
    /// Prefers View(string), and any exception from it is swallowed so the lookup by key can be
    /// tried. If GetDocKeyByDocNo or View(long) is missing, View(string) is called again so its
    /// error reaches the caller. If neither View overload exists, MissingMethodException is thrown.
    /// </summary>
    private object ViewDocument(Type commandType, object sdkCommand, string docNo) {
        var viewString = commandType.GetMethod("View", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
        if (viewString != null) {
            try {
                return Invoke(viewString, sdkCommand, docNo);
            } catch {
                // Fall back to key-based view.
            }
        }

        var getDocKey = commandType.GetMethod("GetDocKeyByDocNo", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
        var viewLong = commandType.GetMethod("View", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(long) }, null);
        if (getDocKey == null || viewLong == null) {
            if (viewString == null) throw new MissingMethodException(commandType.FullName, "View(string)");
            return Invoke(viewString, sdkCommand, docNo);
        }
        // Convert.ToInt64 turns a null key into 0, which is then passed to View(long).
        var docKey = Convert.ToInt64(Invoke(getDocKey, sdkCommand, docNo), CultureInfo.InvariantCulture);
        return Invoke(viewLong, sdkCommand, docKey);
    }

    /// <summary>
    /// Unlike ViewDocument, an exception from Edit(string) propagates with no fallback. The
    /// key-based path is used only when Edit(string) does not exist, and the error names
    /// Edit(string) even when the key overloads are the ones missing.
    /// </summary>
    private object EditStockDocument(object sdkCommand, string docNo) {
        var commandType = sdkCommand.GetType();
        var editString = commandType.GetMethod("Edit", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
        if (editString != null) {
            return Invoke(editString, sdkCommand, docNo);
        }

        var getDocKey = commandType.GetMethod("GetDocKeyByDocNo", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
        var editLong = commandType.GetMethod("Edit", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(long) }, null);
        if (getDocKey == null || editLong == null) {
            throw new MissingMethodException(commandType.FullName, "Edit(string)");
        }
        var docKey = Convert.ToInt64(Invoke(getDocKey, sdkCommand, docNo), CultureInfo.InvariantCulture);
        return Invoke(editLong, sdkCommand, docKey);
    }

    /// <summary>
    /// Uses the docKey overload only when docKey parses as a whole number and a matching overload
    /// exists. An unparseable docKey is ignored without error, and docNo is used instead. If
    /// neither overload matches, the exception names both forms.
    /// </summary>
    private void InvokeStockCommandByDocNoOrDocKey(object sdkCommand, string methodName, IDictionary<string, object> command, string optionalReason) {
        var docKeyText = Optional(command, "docKey", "");
        long docKey;
        if (!string.IsNullOrWhiteSpace(docKeyText) && long.TryParse(docKeyText, NumberStyles.Integer, CultureInfo.InvariantCulture, out docKey)) {
            if (TryInvokeStockDocumentOperation(sdkCommand, methodName, typeof(long), docKey, optionalReason)) {
                return;
            }
        }

        var docNo = Required(command, "docNo");
        if (TryInvokeStockDocumentOperation(sdkCommand, methodName, typeof(string), docNo, optionalReason)) {
            return;
        }

        throw new MissingMethodException(sdkCommand.GetType().FullName, methodName + "(string|long)");
    }

    /// <summary>
    /// Returns false only when no matching signature exists; exceptions thrown by the invoked
    /// method propagate. The single-argument overload is preferred even when a reason is supplied,
    /// and in that case the reason is dropped.
    /// </summary>
    private bool TryInvokeStockDocumentOperation(object sdkCommand, string methodName, Type firstParameterType, object firstValue, string optionalReason) {
        var commandType = sdkCommand.GetType();
        var method = commandType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance, null, new[] { firstParameterType }, null);
        if (method != null) {
            Invoke(method, sdkCommand, firstValue);
            return true;
        }

        // For example, with reason "damaged" and only a (long,string) overload present, the call
        // receives "damaged".
        if (!string.IsNullOrWhiteSpace(optionalReason)) {
            method = commandType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance, null, new[] { firstParameterType, typeof(string) }, null);
            if (method != null) {
                Invoke(method, sdkCommand, firstValue, optionalReason);
                return true;
            }
        }

        // Without a reason, a two-argument overload is still used and receives an empty string.
        method = commandType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance, null, new[] { firstParameterType, typeof(string) }, null);
        if (method != null) {
            Invoke(method, sdkCommand, firstValue, optionalReason ?? "");
            return true;
        }

        return false;
    }
}
