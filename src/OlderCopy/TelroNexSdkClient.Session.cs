/*
 * Drives a TelroNex SDK that is loaded at run time, reaching every SDK type and member by name
 * through reflection. Login loads the assemblies, builds a DBSetting and then a UserSession from
 * it, logs in and marks the session current. Those two objects, held in the dbSetting and session
 * fields, are then passed into every data-access and command factory, so Login must run before any
 * listing or command helper. Document listings try a direct SQL query over a known table first and
 * use the SDK's own listing methods when no table is mapped. Knock-off, view, edit and stock
 * operations look for an overload keyed by document key or document number and call whichever one
 * exists.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Maps a caller's document type to the code passed to KnockOff. Null becomes empty, and an
    /// unknown side or blank text returns the trimmed text unchanged. For example, "Credit-Note"
    /// becomes "CREDITNOTE" after compaction and maps to "RC" when arapSideIsAR is true or "PC"
    /// when it is false. The explicit AR and AP credit-note forms ignore the side flag.
    /// </summary>
    private static string NormalizeArapKnockOffDocType(string docType, bool? arapSideIsAR)
    {
        string trimmed = (docType ?? "").Trim();
        if (!arapSideIsAR.HasValue || trimmed.Length == 0)
        {
            return trimmed;
        }

        // Only the credit-note checks use the compacted text, so "AR-CN" and "ar cn" both match
        // "ARCN".
        string compact = trimmed.Replace(" ", "").Replace("-", "").Replace("_", "");
        if (string.Equals(compact, "CN", StringComparison.OrdinalIgnoreCase)
            || string.Equals(compact, "CREDITNOTE", StringComparison.OrdinalIgnoreCase))
        {
            return arapSideIsAR.Value ? "RC" : "PC";
        }

        if (string.Equals(compact, "ARCN", StringComparison.OrdinalIgnoreCase)
            || string.Equals(compact, "ARCREDITNOTE", StringComparison.OrdinalIgnoreCase))
        {
            return "RC";
        }

        if (string.Equals(compact, "APCN", StringComparison.OrdinalIgnoreCase)
            || string.Equals(compact, "APCREDITNOTE", StringComparison.OrdinalIgnoreCase))
        {
            return "PC";
        }

        // The alias table is searched with the trimmed text, not the compacted text, so separators
        // must match an alias exactly. Column 0 holds the alias and column 1 its replacement, and
        // the first match wins. Text with no match is returned trimmed.
        for (int index = 0; index < ArapKnockOffDocTypeAliases.GetLength(0); index++)
        {
            if (string.Equals(trimmed, ArapKnockOffDocTypeAliases[index, 0], StringComparison.OrdinalIgnoreCase))
            {
                return ArapKnockOffDocTypeAliases[index, 1];
            }
        }

        return trimmed;
    }
    /// <summary>
    /// Applies one knock-off of an amount against a document on target and returns a report
    /// dictionary. When both a docKey and a docNo are given, the docKey path is used. A missing
    /// field or a non-positive amount produces a skipReason with applied false rather than an
    /// exception. A non-integer docKey or a missing KnockOff overload throws.
    /// </summary>
    private object ApplySingleKnockOff(object target, string docType, string docNo, string amountText, string docKeyText, bool? arapSideIsAR)
    {
        string requestedDocType = docType ?? "";
        docType = NormalizeArapKnockOffDocType(docType, arapSideIsAR);
        // "requested" is true when any of docType, docNo, docKey or amount was supplied. This lets
        // a caller tell an empty entry apart from an incomplete one. docType here is the
        // normalized value, while requestedDocType keeps the caller's raw text.
        var result = new Dictionary<string, object>
        {
            { "requested", !(string.IsNullOrEmpty(docType) && string.IsNullOrEmpty(docNo) && string.IsNullOrEmpty(docKeyText)) || !string.IsNullOrEmpty(amountText) },
            { "requestedDocType", requestedDocType },
            { "docType", docType ?? "" },
            { "docNo", docNo ?? "" },
            { "docKey", docKeyText ?? "" },
            { "amount", amountText ?? "" },
            { "applied", false }
        };

        if (string.IsNullOrEmpty(docType) || (string.IsNullOrEmpty(docNo) && string.IsNullOrEmpty(docKeyText)) || string.IsNullOrEmpty(amountText))
        {
            result["skipReason"] = "missing docType, docNo/docKey, or amount";
            return result;
        }

        decimal amount = ParseDecimal(amountText);
        // Amounts such as "0" or "-5" are reported as skipped, not applied.
        if (amount <= 0)
        {
            result["skipReason"] = "amount must be greater than zero";
            return result;
        }

        object applied;
        if (!string.IsNullOrEmpty(docKeyText))
        {
            long docKey;
            if (!long.TryParse(docKeyText, NumberStyles.Integer, CultureInfo.InvariantCulture, out docKey))
            {
                throw new FormatException("knockOff docKey must be a whole number.");
            }
            // The overload is found by its exact parameter list (string, long, decimal), so a
            // KnockOff taking int or double would not match.
            MethodInfo docKeyKnockOff = target.GetType().GetMethod("KnockOff", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string), typeof(long), typeof(decimal) }, null);
            if (docKeyKnockOff == null)
                throw new MissingMethodException(target.GetType().FullName, "KnockOff(string,long,decimal)");
            applied = Invoke(docKeyKnockOff, target, new object[] { docType, docKey, amount });
        }
        else
        {
            MethodInfo byNoKnockOff = target.GetType().GetMethod("KnockOff", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string), typeof(string), typeof(decimal) }, null);
            if (byNoKnockOff == null)
                throw new MissingMethodException(target.GetType().FullName, "KnockOff(string,string,decimal)");
            applied = Invoke(byNoKnockOff, target, new object[] { docType, docNo, amount });
        }
        // The echoed amount is the parsed decimal re-formatted with the invariant culture, so it
        // can differ in text from what the caller sent.
        result["amount"] = Convert.ToString(amount, CultureInfo.InvariantCulture);
        // Any result that is not a bool, including null, counts as applied. Only an explicit false
        // marks the knock-off as not applied.
        result["applied"] = !(applied is bool) || ((bool)applied);
        return result;
    }

    /// <summary>
    /// Stores the configuration only; no SDK work happens until Login.
    /// </summary>
    public TelroNexSdkClient(ConnectorConfig config)
    {
        if (config == null) throw new ArgumentNullException("config");
        this.config = config;
    }

    /// <summary>
    /// The order of steps matters. The assemblies must be initialized before RequireType can find
    /// types, and dbSetting must exist before the session, because the session constructor takes
    /// it.
    /// </summary>
    public void Login()
    {
        TelroNexAssemblyLoader.Initialize(config.TelroNexInstallPath);
        dbSetting = CreateDbSetting(config);
        session = CreateUserSession(dbSetting);
        MethodInfo login = session.GetType().GetMethod("Login", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string), typeof(string) }, null);
        if (login == null) throw new MissingMethodException(session.GetType().FullName, "Login(string,string)");
        // The password is unprotected only at the point of the call.
        object result = Invoke(login, session, new object[] { config.User, config.UnprotectPassword() });
        // Only an explicit false is treated as a failed login; any other return value is accepted.
        if (result is bool && !((bool)result))
        {
            throw new InvalidOperationException("TelroNex UserSession.Login returned false.");
        }
        // SetAsCurrent runs only after the login succeeded.
        InvokeNoArg(session, "SetAsCurrent");
    }

    /// <summary>
    /// Does nothing if Login never created a session. A logout failure is written to standard error
    /// and swallowed, so shutdown does not throw. The session field is left as it was.
    /// </summary>
    public void Logout()
    {
        if (session == null) return;
        try
        {
            InvokeNoArg(session, "Logout");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Warning: TelroNex logout failed: " + ex.GetType().FullName + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Reports configuration values and constant ok and login flags without contacting the server.
    /// </summary>
    public IDictionary<string, object> Health()
    {
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "login", true },
            { "companyId", config.CompanyId },
            { "server", config.Server },
            { "database", config.Database },
            { "user", config.User }
        };
    }

    /// <summary>
    /// Takes one of two paths. With SQL credentials, it uses the five-argument constructor with the
    /// DBServerType value named "SQL2000". Without them, it calls the static default factory with
    /// only the server and database.
    /// </summary>
    private static object CreateDbSetting(ConnectorConfig config)
    {
        Type dbSettingType = TelroNexAssemblyLoader.RequireType("TelroNex.Data.DBSetting");
        if (config.HasSqlCredentials())
        {
            Type serverTypeType = TelroNexAssemblyLoader.RequireType("TelroNex.Data.DBServerType");
            object serverType = Enum.Parse(serverTypeType, "SQL2000");
            ConstructorInfo constructor = dbSettingType.GetConstructor(new Type[] { serverTypeType, typeof(string), typeof(string), typeof(string), typeof(string) });
            if (constructor == null)
            {
                throw new MissingMethodException(dbSettingType.FullName, ".ctor(DBServerType,string,string,string,string)");
            }
            return Invoke(constructor, serverType, config.Server, config.SqlUser, config.UnprotectSqlPassword(), config.Database);
        }

        MethodInfo createDefault = dbSettingType.GetMethod("CreateTelroNexDefaultDBSetting", BindingFlags.Static | BindingFlags.Public);
        if (createDefault == null) throw new MissingMethodException(dbSettingType.FullName, "CreateTelroNexDefaultDBSetting");
        return Invoke(createDefault, null, config.Server, config.Database);
    }

    /// <summary>
    /// The constructor is looked up by the runtime type of dbSetting, so it must declare exactly
    /// that parameter type.
    /// </summary>
    private static object CreateUserSession(object dbSetting)
    {
        Type sessionType = TelroNexAssemblyLoader.RequireType("TelroNex.Authentication.UserSession");
        ConstructorInfo ctor = sessionType.GetConstructor(new Type[] { dbSetting.GetType() });
        if (ctor == null) throw new MissingMethodException(sessionType.FullName, ".ctor(DBSetting)");
        return Invoke(ctor, dbSetting);
    }

    /// <summary>
    /// Calls the type's static Create(UserSession, DBSetting), so both fields must already be set
    /// by Login.
    /// </summary>
    private object CreateDataAccess(string typeName)
    {
        Type type = TelroNexAssemblyLoader.RequireType(typeName);
        MethodInfo create = type.GetMethod("Create", BindingFlags.Static | BindingFlags.Public, null, new Type[] { session.GetType(), dbSetting.GetType() }, null);
        if (create == null) throw new MissingMethodException(type.FullName, "Create(UserSession,DBSetting)");
        return Invoke(create, null, session, dbSetting);
    }

    /// <summary>
    /// Same as CreateDataAccess, except that Create needs only the DBSetting.
    /// </summary>
    private object CreateDbDataAccess(string typeName)
    {
        Type type = TelroNexAssemblyLoader.RequireType(typeName);
        MethodInfo create = type.GetMethod("Create", BindingFlags.Static | BindingFlags.Public, null, new Type[] { dbSetting.GetType() }, null);
        if (create == null) throw new MissingMethodException(type.FullName, "Create(DBSetting)");
        return Invoke(create, null, dbSetting);
    }

    /// <summary>
    /// Uses the direct table listing when the data-access type is mapped, and otherwise the SDK
    /// listing method. A failed table query is not caught here, so it does not fall back.
    /// </summary>
    private IDictionary<string, object> LoadDocumentListing(string name, string dataAccessType, string methodName)
    {
        IDictionary<string, object> tableListing = TryLoadDocumentListingFromTable(name, dataAccessType);
        if (tableListing != null)
        {
            return tableListing;
        }

        object dataAccess = CreateDataAccess(dataAccessType);
        MethodInfo selectedMethod = null;
        // Takes the first public method named methodName that returns a DataTable and has string[]
        // as its first parameter. GetMethods does not promise an order, so with several such
        // overloads the one chosen is not fixed.
        foreach (MethodInfo method in dataAccess.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
        {
            ParameterInfo[] parameters = method.GetParameters();
            if (method.Name == methodName
                && method.ReturnType == typeof(DataTable)
                && parameters.Length > 0
                && parameters[0].ParameterType == typeof(string[]))
            {
                selectedMethod = method;
                break;
            }
        }
        if (selectedMethod == null) throw new MissingMethodException(dataAccess.GetType().FullName, methodName + "(string[],...)");
        // The first argument is an empty string array and every further parameter receives null.
        object[] args = new object[selectedMethod.GetParameters().Length];
        args[0] = new string[0];
        for (int index = 1; index < args.Length; index++)
        {
            args[index] = null;
        }
        return TableResult(name, Invoke(selectedMethod, dataAccess, args) as DataTable);
    }

    /// <summary>
    /// Maps exact data-access type names to a table and a column list. An unmapped name returns
    /// null so the caller uses the SDK path. All rows are read, newest DocDate first and then by
    /// DocNo descending, with no row limit.
    /// </summary>
    private IDictionary<string, object> TryLoadDocumentListingFromTable(string name, string dataAccessType)
    {
        string tableName = "";
        string columns = "";
        if (dataAccessType == "TelroNex.ARAP.ARPayment.ARPaymentDataAccess")
        {
            tableName = "ARPayment";
            columns = "DocKey,DocNo,DebtorCode,DocDate,Description,PaymentAmt,LocalPaymentAmt,KnockOffAmt,RefundAmt,Cancelled,LastModified,LastModifiedUserID";
        }
        else if (dataAccessType == "TelroNex.ARAP.APPayment.APPaymentDataAccess")
        {
            tableName = "APPayment";
            columns = "DocKey,DocNo,CreditorCode,DocDate,Description,PaymentAmt,LocalPaymentAmt,KnockOffAmt,RefundAmt,Cancelled,LastModified,LastModifiedUserID";
        }
        else if (dataAccessType == "TelroNex.ARAP.ARInvoice.ARInvoiceDataAccess")
        {
            tableName = "ARInvoice";
            columns = "DocKey,DocNo,DebtorCode,DocDate,Description,NetTotal,LocalNetTotal,PaymentAmt,Outstanding,Cancelled,LastModified,LastModifiedUserID";
        }
        else if (dataAccessType == "TelroNex.ARAP.APInvoice.APInvoiceDataAccess")
        {
            tableName = "APInvoice";
            columns = "DocKey,DocNo,CreditorCode,DocDate,Description,NetTotal,LocalNetTotal,PaymentAmt,Outstanding,Cancelled,LastModified,LastModifiedUserID";
        }
        else if (dataAccessType == "TelroNex.ARAP.ARRefund.ARRefundDataAccess")
        {
            tableName = "ARRefund";
            columns = "DocKey,DocNo,DebtorCode,DocDate,Description,PaymentAmt,LocalPaymentAmt,KnockOffAmt,Cancelled,LastModified,LastModifiedUserID";
        }
        else if (dataAccessType == "TelroNex.ARAP.APRefund.APRefundDataAccess")
        {
            tableName = "APRefund";
            columns = "DocKey,DocNo,CreditorCode,DocDate,Description,PaymentAmt,LocalPaymentAmt,KnockOffAmt,Cancelled,LastModified,LastModifiedUserID";
        }
        else if (dataAccessType == "TelroNex.ARAP.ARCN.ARCNDataAccess")
        {
            tableName = "ARCN";
            columns = "DocKey,DocNo,DebtorCode,DocDate,Description,NetTotal,LocalNetTotal,KnockOffAmt,RefundAmt,Cancelled,LastModified,LastModifiedUserID";
        }
        else if (dataAccessType == "TelroNex.ARAP.ARDN.ARDNDataAccess")
        {
            tableName = "ARDN";
            columns = "DocKey,DocNo,DebtorCode,DocDate,Description,NetTotal,LocalNetTotal,PaymentAmt,Outstanding,Cancelled,LastModified,LastModifiedUserID";
        }
        else if (dataAccessType == "TelroNex.ARAP.APCN.APCNDataAccess")
        {
            tableName = "APCN";
            columns = "DocKey,DocNo,CreditorCode,DocDate,Description,NetTotal,LocalNetTotal,KnockOffAmt,RefundAmt,Cancelled,LastModified,LastModifiedUserID";
        }
        else if (dataAccessType == "TelroNex.ARAP.APDN.APDNDataAccess")
        {
            tableName = "APDN";
            columns = "DocKey,DocNo,CreditorCode,DocDate,Description,NetTotal,LocalNetTotal,PaymentAmt,Outstanding,Cancelled,LastModified,LastModifiedUserID";
        }
        else if (dataAccessType == "TelroNex.ARAP.Contra.ContraDataAccess")
        {
            // The contra listing carries both DebtorCode and CreditorCode and separate AR and AP
            // local totals.
            tableName = "ARAPContra";
            columns = "DocKey,DocNo,DebtorCode,CreditorCode,DocDate,Description,NetTotal,ARLocalNetTotal,APLocalNetTotal,Cancelled,LastModified,LastModifiedUserID";
        }

        if (string.IsNullOrEmpty(tableName)) return null;

        // GetDataTable is found on dbSetting by its exact signature and is called with false and
        // an empty parameter array.
        MethodInfo getDataTable = dbSetting.GetType().GetMethod("GetDataTable", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string), typeof(bool), typeof(object[]) }, null);
        if (getDataTable == null) throw new MissingMethodException(dbSetting.GetType().FullName, "GetDataTable(string,bool,object[])");
        string sql = "SELECT " + columns + " FROM " + tableName + " ORDER BY DocDate DESC, DocNo DESC";
        IDictionary<string, object> result = TableResult(name, Invoke(getDataTable, dbSetting, sql, false, new object[0]) as DataTable);
        // listingMode tells the caller that the rows came from the table query rather than from
        // the SDK.
        result["listingMode"] = "readOnlyTable";
        return result;
    }

    /// <summary>
    /// Tries the capped SQL listing first and uses the SDK command listing when that returns null.
    /// </summary>
    private IDictionary<string, object> LoadInvoicingCommandListing(string name, string commandTypeName, IDictionary<string, object> command)
    {
        IDictionary<string, object> sqlListing = LoadInvoicingSqlListing(name, commandTypeName, command);
        if (sqlListing != null)
        {
            return sqlListing;
        }

        return LoadInvoicingCommandListing(name, commandTypeName);
    }

    /// <summary>
    /// The SDK path loads every master row with the DocNo and DocDate columns; no limit applies.
    /// </summary>
    private IDictionary<string, object> LoadInvoicingCommandListing(string name, string commandTypeName)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType(commandTypeName);
        object sdkCommand = CreateInvoicingCommand(commandType);
        MethodInfo method = commandType.GetMethod("LoadAllMasterData", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string), typeof(bool) }, null);
        if (method == null) throw new MissingMethodException(commandType.FullName, "LoadAllMasterData(string,bool)");
        return TableResult(name, Invoke(method, sdkCommand, "DocNo,DocDate", false) as DataTable);
    }

    /// <summary>
    /// Returns null for an unmapped command type and for any exception during the query. Both cases
    /// send the caller to the SDK path.
    /// </summary>
    private IDictionary<string, object> LoadInvoicingSqlListing(string name, string commandTypeName, IDictionary<string, object> command)
    {
        string tableName = ResolveInvoicingListingTable(commandTypeName);
        if (string.IsNullOrWhiteSpace(tableName))
        {
            return null;
        }

        try
        {
            // The limit is computed inside the try, so a failure while reading the command also
            // leads to the fallback.
            int limit = InvoicingListingLimit(command);
            string columns = InvoicingListingColumns(tableName);
            string sql = "SELECT TOP " + limit.ToString(CultureInfo.InvariantCulture) + " " + columns + " FROM " + tableName + " ORDER BY DocDate DESC, DocNo DESC";
            IDictionary<string, object> result = TableResult(name, QueryDataTable(sql), -1);
            result["listingMode"] = "readOnlyTableTop";
            // requestedRows is the clamped cap, not the number of rows returned.
            result["requestedRows"] = limit;
            return result;
        }
        catch
        {
            // When the table query fails, fall back to the SDK command path.
            return null;
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive; any other name returns empty, which means there is no
    /// table listing.
    /// </summary>
    private static string ResolveInvoicingListingTable(string commandTypeName)
    {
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
    /// Returns the same three columns whatever table is passed.
    /// </summary>
    private static string InvoicingListingColumns(string tableName)
    {
        return "DocKey,DocNo,DocDate";
    }

    /// <summary>
    /// Takes the first non-blank value among limit, take, top and maxRows. Text that does not
    /// parse, zero or a negative value gives 100, and the result is capped at 500. For example,
    /// "50" gives 50, "2000" gives 500 and a null command gives 100. A limit of "abc" with take
    /// "20" gives 100, because the first non-blank value wins even if it does not parse.
    /// </summary>
    private static int InvoicingListingLimit(IDictionary<string, object> command)
    {
        string value = command == null ? "" : FirstCommandText(command, "limit", "take", "top", "maxRows");
        int limit;
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out limit) || limit <= 0)
        {
            limit = 100;
        }

        return Math.Min(limit, 500);
    }

    /// <summary>
    /// Returns the first value that is not blank, in the order the names are given, or empty when
    /// none is found.
    /// </summary>
    private static string FirstCommandText(IDictionary<string, object> command, params string[] names)
    {
        foreach (string name in names)
        {
            string value = Optional(command, name, "");
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }
        return "";
    }

    /// <summary>
    /// Like the SDK listing, but the caller chooses the columns and gets the raw DataTable back.
    /// </summary>
    private DataTable LoadInvoicingMasterTable(string commandTypeName, string columns)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType(commandTypeName);
        object sdkCommand = CreateInvoicingCommand(commandType);
        MethodInfo method = commandType.GetMethod("LoadAllMasterData", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string), typeof(bool) }, null);
        if (method == null) throw new MissingMethodException(commandType.FullName, "LoadAllMasterData(string,bool)");
        return Invoke(method, sdkCommand, columns, false) as DataTable;
    }

    /// <summary>
    /// The SDK returns a DataSet here; only its first table becomes the listing rows. tables and
    /// totalRows describe the whole set, and both are 0 when no DataSet comes back.
    /// </summary>
    private IDictionary<string, object> LoadAdvancedQuotationListing()
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.Invoicing.Sales.AdvancedQuotation.AdvancedQuotationCommand");
        object sdkCommand = CreateInvoicingCommand(commandType);
        MethodInfo method = commandType.GetMethod("LoadAllAdvancedQuotationData", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string), typeof(string), typeof(bool) }, null);
        if (method == null) throw new MissingMethodException(commandType.FullName, "LoadAllAdvancedQuotationData(string,string,bool)");
        DataSet dataSet = Invoke(method, sdkCommand, "DocNo,DocDate", "*", false) as DataSet;
        DataTable table = dataSet == null || dataSet.Tables.Count <= 0 ? null : dataSet.Tables[0];
        IDictionary<string, object> result = TableResult("advancedQuotations", table);
        result["tables"] = dataSet == null ? 0 : dataSet.Tables.Count;
        result["totalRows"] = dataSet == null ? 0 : TotalRows(dataSet);
        return result;
    }

    /// <summary>
    /// Tries View(string) first and swallows any exception it throws, then resolves the DocKey and
    /// calls View(long). If that pair of methods is absent, View(string) is called again and its
    /// exception now propagates. MissingMethodException is thrown only when neither route exists.
    /// </summary>
    private object ViewDocument(Type commandType, object sdkCommand, string docNo)
    {
        MethodInfo directView = commandType.GetMethod("View", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
        if (directView != null)
        {
            try
            {
                return Invoke(directView, sdkCommand, docNo);
            }
            catch
            {
                // Fall back to the DocKey path.
            }
        }

        MethodInfo docKeyByNo = commandType.GetMethod("GetDocKeyByDocNo", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
        MethodInfo viewByKey = commandType.GetMethod("View", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(long) }, null);
        if (docKeyByNo == null || viewByKey == null)
        {
            if (directView == null) throw new MissingMethodException(commandType.FullName, "View(string)");
            return Invoke(directView, sdkCommand, docNo);
        }
        // The key returned by GetDocKeyByDocNo is converted to long before View(long) is called.
        long docKey = Convert.ToInt64(Invoke(docKeyByNo, sdkCommand, docNo), CultureInfo.InvariantCulture);
        return Invoke(viewByKey, sdkCommand, docKey);
    }
    /// <summary>
    /// Unlike ViewDocument, an exception from Edit(string) propagates. The DocKey route is used
    /// only when Edit(string) does not exist.
    /// </summary>
    private object EditStockDocument(object sdkCommand, string docNo)
    {
        Type commandType = sdkCommand.GetType();
        MethodInfo directEdit = commandType.GetMethod("Edit", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
        if (directEdit != null)
        {
            return Invoke(directEdit, sdkCommand, docNo);
        }

        MethodInfo docKeyByNo = commandType.GetMethod("GetDocKeyByDocNo", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
        MethodInfo editByKey = commandType.GetMethod("Edit", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(long) }, null);
        if (docKeyByNo == null || editByKey == null)
        {
            throw new MissingMethodException(commandType.FullName, "Edit(string)");
        }
        long docKey = Convert.ToInt64(Invoke(docKeyByNo, sdkCommand, docNo), CultureInfo.InvariantCulture);
        return Invoke(editByKey, sdkCommand, docKey);
    }

    /// <summary>
    /// A docKey that parses as a whole number is tried first. A blank or non-numeric docKey is
    /// ignored, and the call then goes by docNo, which is read with Required. The method throws
    /// only when neither a long nor a string overload exists.
    /// </summary>
    private void InvokeStockCommandByDocNoOrDocKey(object sdkCommand, string methodName, IDictionary<string, object> command, string optionalReason)
    {
        string docKeyText = Optional(command, "docKey", "");
        long docKey;
        if (!string.IsNullOrWhiteSpace(docKeyText) && long.TryParse(docKeyText, NumberStyles.Integer, CultureInfo.InvariantCulture, out docKey))
        {
            if (TryInvokeStockDocumentOperation(sdkCommand, methodName, typeof(long), docKey, optionalReason))
            {
                return;
            }
        }

        string docNo = Required(command, "docNo");
        if (TryInvokeStockDocumentOperation(sdkCommand, methodName, typeof(string), docNo, optionalReason))
        {
            return;
        }

        throw new MissingMethodException(sdkCommand.GetType().FullName, methodName + "(string|long)");
    }

    /// <summary>
    /// Returns true after calling the first matching overload and false when none is found.
    /// Exceptions from the call itself propagate.
    /// </summary>
    private bool TryInvokeStockDocumentOperation(object sdkCommand, string methodName, Type firstParameterType, object firstValue, string optionalReason)
    {
        Type commandType = sdkCommand.GetType();
        // An exact single-parameter overload, such as Cancel(long), is preferred over one that
        // also takes a reason.
        MethodInfo method = commandType.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { firstParameterType }, null);
        if (method != null)
        {
            Invoke(method, sdkCommand, firstValue);
            return true;
        }

        if (!string.IsNullOrWhiteSpace(optionalReason))
        {
            method = commandType.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { firstParameterType, typeof(string) }, null);
            if (method != null)
            {
                Invoke(method, sdkCommand, firstValue, optionalReason);
                return true;
            }
        }

        // The two-parameter overload is used whether or not a reason was given, and a null reason
        // is passed as an empty string.
        method = commandType.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { firstParameterType, typeof(string) }, null);
        if (method != null)
        {
            Invoke(method, sdkCommand, firstValue, optionalReason ?? "");
            return true;
        }

        return false;
    }

}
