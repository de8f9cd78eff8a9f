/*
 * Exposes general-ledger operations as calls that take a command dictionary and return a result
 * dictionary, reaching the TelroNex GL types through reflection. Each method resolves a type by
 * full name and finds a constructor or method by its exact parameter signature, throwing
 * MissingMethodException when that member is absent. It then invokes the member and wraps the
 * resulting DataTable or DataSet with TableResult or DataSetResult, adding echo fields such as
 * resolved dates and a source label. Date inputs default to one month before today through today,
 * and are always formatted as yyyy-MM-dd. Validate and create calls for journals and cash book
 * entries share one builder and differ only by a boolean argument.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Maps free-form input onto one canonical special account type name. Both spelled-out forms
    /// and short codes are accepted, so "Fixed-Assets" and "fixed asset" both normalize to keys
    /// that return "FixedAsset".
    /// </summary>
    private static string SpecialAccTypeName(string value)
    {
        // Matching runs on the normalized key, so "Accounts Receivable" becomes ACCOUNTSRECEIVABLE
        // and yields "DebtorControl".
        switch (NormalizeSpecialAccTypeKey(value))
        {
            case "BANK":
            case "SBK":
                return "Bank";
            case "CASH":
            case "SCS":
                return "Cash";
            case "DEPOSIT":
            case "SDP":
                return "Deposit";
            case "FA":
            case "FIXEDASSET":
            case "FIXEDASSETS":
            case "FIXEDASSETACCOUNT":
            case "FIXEDASSETACCOUNTS":
            case "SFA":
                return "FixedAsset";
            case "AD":
            case "ACCUMULATEDDEPRECIATION":
            case "ACCUMDEPRECIATION":
            case "SAD":
                return "AccumulatedDepreciation";
            case "BALANCESTOCK":
            case "SBS":
                return "BalanceStock";
            case "OPENSTOCK":
            case "SOS":
                return "OpenStock";
            // SCC is taken by CloseStock here, so creditor control can only be reached through
            // SCCREDITOR or SCRCTRL among the codes.
            case "CLOSESTOCK":
            case "SCC":
                return "CloseStock";
            case "DEBTORCONTROL":
            case "ACCOUNTSRECEIVABLE":
            case "SDC":
                return "DebtorControl";
            case "CREDITORCONTROL":
            case "ACCOUNTSPAYABLE":
            case "SCCREDITOR":
            case "SCRCTRL":
                return "CreditorControl";
            case "RETAINEDEARNING":
            case "RETAINEDEARNINGS":
            case "SRE":
                return "RetainedEarning";
            case "DEBTOR":
            case "SDR":
                return "Debtor";
            case "CREDITOR":
            case "SCR":
                return "Creditor";
            case "OTHERS":
            case "SCH":
                return "Others";
            // Unknown input is returned as the caller sent it, not as the normalized key; null
            // stays null.
            default:
                return value;
        }
    }

    /// <summary>
    /// Null becomes empty, and the text is upper-cased with the invariant culture. Every character
    /// that is not a letter or digit is dropped, so " open_stock " becomes OPENSTOCK;
    /// all-punctuation input gives "" and falls to the default case.
    /// </summary>
    private static string NormalizeSpecialAccTypeKey(string value)
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        foreach (char ch in (value ?? "").Trim().ToUpperInvariant())
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(ch);
            }
        }
        return builder.ToString();
    }

    public IDictionary<string, object> ListGLBankCashAccounts()
    {
        // Publishes the same receipt/payment bank and cash account table under the name
        // glBankCashAccounts.
        return TableResult("glBankCashAccounts", GetReceiptPaymentBankCashAccountsTable());
    }

    public IDictionary<string, object> ReadGLCashFlowAccounts()
    {
        // Only the GLMastTable property is read from the new data-access object; if it holds
        // something other than a DataTable, the as-cast hands null to TableResult.
        object dataAccess = CreateDbDataAccess("TelroNex.GL.AccountBalanceInquiry.AccountInquiry");
        return TableResult("glCashFlowAccounts", GetProperty(dataAccess, "GLMastTable") as DataTable);
    }

    public IDictionary<string, object> ListGLCheques(IDictionary<string, object> command)
    {
        // The listing object comes from a static Create overload matched against the runtime type
        // of dbSetting, so that field's type must equal the SDK parameter type exactly.
        Type chequeListingType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.ChequeListing.ChequeListing");
        MethodInfo factory = chequeListingType.GetMethod(
            "Create",
            BindingFlags.Static | BindingFlags.Public,
            null,
            new Type[] { dbSetting.GetType() },
            null);
        if (factory == null)
        {
            throw new MissingMethodException(chequeListingType.FullName, "Create(DBSetting)");
        }

        object chequeListing = Invoke(factory, null, new object[] { dbSetting });
        // Defaults are formatted to text and parsed back, so defaults and caller values pass
        // through the same ParseDate path.
        DateTime fromDate = ParseDate(Optional(command, "fromDate", DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        DateTime toDate = ParseDate(Optional(command, "toDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        // ChequeOptionName and CancelledOptionName turn caller words such as "issued" and
        // "uncancelled" into enum member names before ParseEnum resolves them against the SDK
        // enums.
        object chequeOption = ParseEnum("TelroNex.GL.ChequeOptions", ChequeOptionName(Optional(command, "chequeOption", "issued")));
        object cancelledOption = ParseEnum("TelroNex.SearchFilter.CancelledDocumentOption", CancelledOptionName(Optional(command, "cancelled", "uncancelled")));
        bool showCashAccount = ParseBool(Optional(command, "showCashAccount", "true"), true);
        // The overload's enum parameter types are taken from the parsed values themselves, so the
        // lookup matches whatever enum types the loaded assembly defines.
        MethodInfo inquire = chequeListingType.GetMethod(
            "Inquire",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new Type[] {
                typeof(DateTime),
                typeof(DateTime),
                chequeOption.GetType(),
                cancelledOption.GetType(),
                typeof(bool)
            },
            null);
        if (inquire == null)
        {
            throw new MissingMethodException(chequeListingType.FullName, "Inquire(DateTime,DateTime,ChequeOptions,CancelledDocumentOption,bool)");
        }

        // The return value of Inquire is ignored; rows are read from DsChequeListing afterwards,
        // so this call must run first.
        Invoke(inquire, chequeListing, new object[] { fromDate, toDate, chequeOption, cancelledOption, showCashAccount });
        IDictionary<string, object> result = DataSetResult("glCheques", GetProperty(chequeListing, "DsChequeListing") as DataSet);
        // The resolved values are echoed so the caller sees any defaults applied; the enum values
        // are converted to their member names.
        result["fromDate"] = fromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        result["toDate"] = toDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        result["chequeOption"] = Convert.ToString(chequeOption);
        result["cancelled"] = Convert.ToString(cancelledOption);
        return result;
    }

    public IDictionary<string, object> ListGLCashBookDocuments(IDictionary<string, object> command)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.CashBook.CashBookCommand");
        object telroNexCommand = CreateTelroNexCommand(commandType);
        Type documentStatusType = TelroNexAssemblyLoader.RequireType("TelroNex.Document.DocumentStatus");
        // InquireAllMaster takes a DocumentStatus?, so the nullable type is built at runtime from
        // the loaded enum type to match the overload.
        Type nullableStatusType = typeof(Nullable<>).MakeGenericType(new Type[] { documentStatusType });
        MethodInfo method = commandType.GetMethod(
            "InquireAllMaster",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new Type[] { typeof(string), nullableStatusType },
            null);
        if (method == null)
        {
            throw new MissingMethodException(commandType.FullName, "InquireAllMaster(string,DocumentStatus?)");
        }

        // A comma-separated column list handed to the SDK unchanged; the caller can replace it
        // through "columns".
        string columns = Optional(command, "columns", "DocKey,DocNo,DocDate,Description,DealWith,Total,NetTotal,TotalPayment,Cancelled,LastModified");
        // Status stays null when omitted or blank, passing a null DocumentStatus? to the SDK.
        object status = null;
        string rawStatus = Optional(command, "status", "");
        if (!string.IsNullOrWhiteSpace(rawStatus))
        {
            // Parsing ignores case, and an unknown name throws ArgumentException before any SDK
            // query runs.
            status = Enum.Parse(documentStatusType, rawStatus, true);
        }

        // The returned value is kept only as sdkCount text; the rows themselves are read from
        // DataTableAllMaster after this call.
        object count = Invoke(method, telroNexCommand, new object[] { columns, status });
        IDictionary<string, object> result = TableResult("glCashBookDocuments", GetProperty(telroNexCommand, "DataTableAllMaster") as DataTable);
        result["source"] = "TelroNex.GL.CashBook.CashBookCommand";
        result["sdkCount"] = Convert.ToString(count, CultureInfo.InvariantCulture);
        // Status is echoed only when the caller supplied one.
        if (!string.IsNullOrWhiteSpace(rawStatus))
        {
            result["status"] = rawStatus;
        }
        return result;
    }

    public IDictionary<string, object> GetGLCashBookEntry(IDictionary<string, object> command)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.CashBook.CashBookCommand");
        object telroNexCommand = CreateTelroNexCommand(commandType);
        // Lookup by docKey or docNo is shared with GetJournalEntry; the last argument names the
        // document kind for that helper.
        object document = ViewDocumentByDocKeyOrDocNo(commandType, telroNexCommand, command, "cash book entry");
        return GLCashBookEntryResult("glCashBookEntry", document, "TelroNex.GL.CashBook.CashBookCommand.View");
    }

    public IDictionary<string, object> ListGLCashBookEntries(IDictionary<string, object> command)
    {
        // Cash book entries come from the receipt/payment report helper. A criteria object is
        // filled and assigned to the helper, Inquire runs, and then a dataset is pulled from the
        // helper.
        Type helperType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.ReceiptPayment.ReceiptPaymentFormHelper");
        Type criteriaType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.ReceiptPayment.ReceiptPaymentCriteria");
        // The constructor may be non-public and is matched on the runtime type of session.
        ConstructorInfo helperCtor = helperType.GetConstructor(
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null,
            new Type[] { session.GetType() },
            null);
        if (helperCtor == null)
        {
            throw new MissingMethodException(helperType.FullName, ".ctor(UserSession)");
        }

        object helper = Invoke(helperCtor, new object[] { session });

        DateTime fromDate = ParseDate(Optional(command, "fromDate", DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        DateTime toDate = ParseDate(Optional(command, "toDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        bool showTotal = ParseBool(Optional(command, "showTotal", "true"), true);
        bool showDebtorDetails = ParseBool(Optional(command, "showDebtorDetails", "false"), false);
        bool showCreditorDetails = ParseBool(Optional(command, "showCreditorDetails", "false"), false);
        bool showInLocalCurrency = ParseBool(Optional(command, "showInLocalCurrency", "false"), false);
        // sortBy is resolved against AccountOptions, and the resolved value is echoed in the
        // result.
        object sortBy = ParseEnumOrFirst("TelroNex.GL.AccountOptions", Optional(command, "sortBy", ""));

        // Carries the account selection, an optional alternate selection, a layout label for each,
        // and the account numbers echoed in the result.
        ReceiptPaymentBankCashSelection bankCash;
        // An IndexOutOfRangeException while reading the bank/cash criteria is rewrapped so the
        // message names this step.
        try
        {
            bankCash = BuildReceiptPaymentBankCashSelection(command);
        }
        catch (IndexOutOfRangeException error)
        {
            throw new InvalidOperationException("GL cash book inquiry failed while loading TelroNex bank/cash account criteria.", error);
        }

        ConstructorInfo criteriaCtor = criteriaType.GetConstructor(Type.EmptyTypes);
        if (criteriaCtor == null)
        {
            throw new MissingMethodException(criteriaType.FullName, ".ctor()");
        }

        object criteria = Invoke(criteriaCtor, new object[0]);
        // Criteria properties go through SetPropertyIfExists, so a criteria type lacking one of
        // them is tolerated. The filled object is assigned to the helper only after every field is
        // set.
        SetPropertyIfExists(criteria, "FromDate", fromDate);
        SetPropertyIfExists(criteria, "ToDate", toDate);
        SetPropertyIfExists(criteria, "SortBy", sortBy);
        SetPropertyIfExists(criteria, "ShowTotal", showTotal);
        SetPropertyIfExists(criteria, "ShowTradeDebtorDetails", showDebtorDetails);
        SetPropertyIfExists(criteria, "ShowTradeCreditorDetails", showCreditorDetails);
        SetPropertyIfExists(criteria, "ShowInLocalCurrency", showInLocalCurrency);
        // The same selection array feeds both the full and the checked bank/cash account lists.
        SetPropertyIfExists(criteria, "ArrBankCashAccValue", bankCash.Selection);
        SetPropertyIfExists(criteria, "ArrCheckedBankCashAccValue", bankCash.Selection);
        SetPropertyIfExists(criteria, "IsShowCriteria", false);
        SetProperty(helper, "Criteria", criteria);
        string selectionLayoutUsed = bankCash.SelectionLayout;
        // The first inquiry uses the primary selection layout; an IndexOutOfRangeException here
        // triggers one retry with the alternate layout.
        try
        {
            InvokeNoArg(helper, "Inquire");
        }
        catch (IndexOutOfRangeException)
        {
            if (bankCash.AlternateSelection == null)
            {
                // With no alternate layout available, the original exception is rethrown
                // unchanged.
                throw;
            }

            // A fresh helper and criteria are built instead of reusing the failed ones, and every
            // setting is repeated so the retry differs only in the bank/cash selection; a
            // criterion added above must be added here too.
            helper = Invoke(helperCtor, new object[] { session });
            criteria = Invoke(criteriaCtor, new object[0]);
            SetPropertyIfExists(criteria, "FromDate", fromDate);
            SetPropertyIfExists(criteria, "ToDate", toDate);
            SetPropertyIfExists(criteria, "SortBy", sortBy);
            SetPropertyIfExists(criteria, "ShowTotal", showTotal);
            SetPropertyIfExists(criteria, "ShowTradeDebtorDetails", showDebtorDetails);
            SetPropertyIfExists(criteria, "ShowTradeCreditorDetails", showCreditorDetails);
            SetPropertyIfExists(criteria, "ShowInLocalCurrency", showInLocalCurrency);
            SetPropertyIfExists(criteria, "ArrBankCashAccValue", bankCash.AlternateSelection);
            SetPropertyIfExists(criteria, "ArrCheckedBankCashAccValue", bankCash.AlternateSelection);
            SetPropertyIfExists(criteria, "IsShowCriteria", false);
            SetProperty(helper, "Criteria", criteria);
            // Records which layout actually succeeded, so the result reports it.
            selectionLayoutUsed = bankCash.AlternateSelectionLayout;
            try
            {
                InvokeNoArg(helper, "Inquire");
            }
            catch (IndexOutOfRangeException error)
            {
                // Both layouts failed; the message lists both layout labels and keeps the last
                // exception as inner.
                throw new InvalidOperationException("GL cash book inquiry failed with both bank/cash account selection layouts: " + bankCash.SelectionLayout + " and " + bankCash.AlternateSelectionLayout + ".", error);
            }
        }
        // The report data-source method is optional, and dsOverdueLetter is read first so there is
        // a fallback dataset either way.
        MethodInfo dataSourceMethod = helperType.GetMethod("GetReportDesignerDataSource", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        object dataSource = null;
        DataSet result = GetProperty(helper, "dsOverdueLetter") as DataSet;
        string dataSourceFallback = "";
        if (dataSourceMethod != null)
        {
            try
            {
                dataSource = Invoke(dataSourceMethod, helper, null);
                // A non-DataSet return keeps the internal dataset in result, while dataSource is
                // still kept for the DataTable branch below.
                result = dataSource as DataSet ?? result;
            }
            catch (IndexOutOfRangeException error)
            {
                // Extraction failure is tolerated when the internal dataset exists, and a note is
                // recorded; it becomes an error only if there is nothing to return.
                dataSourceFallback = "GetReportDesignerDataSource threw IndexOutOfRangeException; used internal dataset.";
                if (result == null)
                {
                    throw new InvalidOperationException("GL cash book inquiry succeeded with selection layout " + selectionLayoutUsed + ", but TelroNex report data-source extraction failed and no internal dataset was available.", error);
                }
            }
        }

        // A DataSet is preferred. Otherwise dataSource is cast to DataTable, which is null when
        // the method is missing or returned another type.
        IDictionary<string, object> apiResult = result != null
            ? DataSetResult("glCashBookEntries", result)
            : TableResult("glCashBookEntries", dataSource as DataTable);
        apiResult["fromDate"] = fromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        apiResult["toDate"] = toDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        apiResult["sortBy"] = Convert.ToString(sortBy, CultureInfo.InvariantCulture);
        apiResult["showTotal"] = showTotal;
        apiResult["showDebtorDetails"] = showDebtorDetails;
        apiResult["showCreditorDetails"] = showCreditorDetails;
        apiResult["showInLocalCurrency"] = showInLocalCurrency;
        apiResult["accountNos"] = bankCash.AccountNos;
        apiResult["selectionLayout"] = selectionLayoutUsed;
        // The fallback key appears only when the internal dataset replaced the report data source.
        if (!string.IsNullOrEmpty(dataSourceFallback)) apiResult["dataSourceFallback"] = dataSourceFallback;
        apiResult["source"] = "TelroNex.GL.ReceiptPayment.ReceiptPaymentFormHelper";
        return apiResult;
    }

    public IDictionary<string, object> ListGLBankReconciliations()
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.BankRecon.BankReconCommand");
        object telroNexCommand = CreateTelroNexCommand(commandType);
        MethodInfo inquire = commandType.GetMethod(
            "InquireAllMaster",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new Type[0],
            null);
        if (inquire == null)
        {
            throw new MissingMethodException(commandType.FullName, "InquireAllMaster()");
        }

        // The parameterless inquiry's return is used when it is a DataSet; otherwise the rows come
        // from DataTableAllMaster.
        DataSet ds = Invoke(inquire, telroNexCommand, null) as DataSet;
        DataTable table = GetProperty(telroNexCommand, "DataTableAllMaster") as DataTable;
        IDictionary<string, object> result = ds != null
            ? DataSetResult("glBankReconciliations", ds)
            : TableResult("glBankReconciliations", table);
        result["source"] = "TelroNex.GL.BankRecon.BankReconCommand.InquireAllMaster";
        return result;
    }

    public IDictionary<string, object> GetGLBankReconciliation(IDictionary<string, object> command)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.BankRecon.BankReconCommand");
        object telroNexCommand = CreateTelroNexCommand(commandType);
        // Any of the listed aliases can supply each value; a reconciliation is identified by
        // account number and reconciliation date.
        string accNo = RequiredAny(command, new string[] { "accNo", "accountNo", "bankAccNo" });
        DateTime reconDate = ParseDate(RequiredAny(command, new string[] { "reconDate", "bankStatementDate", "date" }));
        MethodInfo view = commandType.GetMethod(
            "View",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new Type[] { typeof(string), typeof(DateTime) },
            null);
        if (view == null)
        {
            throw new MissingMethodException(commandType.FullName, "View(string,DateTime)");
        }

        object reconciliation = Invoke(view, telroNexCommand, new object[] { accNo, reconDate });
        // A null view result becomes an InvalidOperationException naming the account and date.
        if (reconciliation == null)
        {
            throw new InvalidOperationException("Bank reconciliation was not found for " + accNo + " on " + reconDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".");
        }

        return GLBankReconciliationResult("glBankReconciliation", reconciliation, accNo, reconDate, "TelroNex.GL.BankRecon.BankReconCommand.View");
    }

    public IDictionary<string, object> ListGLBankReconciliationUncleared(IDictionary<string, object> command)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.BankRecon.BankReconCommand");
        object telroNexCommand = CreateTelroNexCommand(commandType);
        string accNo = RequiredAny(command, new string[] { "accNo", "accountNo", "bankAccNo" });
        // startDate accepts two aliases and defaults to one month before today; the SDK takes the
        // date before the account number.
        DateTime startDate = ParseDate(OptionalAny(command, new string[] { "startDate", "fromDate" }, DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        MethodInfo inquire = commandType.GetMethod(
            "InquireUnclearedData",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new Type[] { typeof(DateTime), typeof(string) },
            null);
        if (inquire == null)
        {
            throw new MissingMethodException(commandType.FullName, "InquireUnclearedData(DateTime,string)");
        }

        DataTable table = Invoke(inquire, telroNexCommand, new object[] { startDate, accNo }) as DataTable;
        IDictionary<string, object> result = TableResult("glBankReconciliationUncleared", table);
        result["accNo"] = accNo;
        result["startDate"] = startDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        result["source"] = "TelroNex.GL.BankRecon.BankReconCommand.InquireUnclearedData";
        return result;
    }

    public IDictionary<string, object> ValidateGLBankReconciliation(IDictionary<string, object> command)
    {
        // Builds the reconciliation draft under a validation result name.
        return BuildGLBankReconciliationDraft(command, "glBankReconciliationValidation");
    }

    public IDictionary<string, object> CreateGLBankReconciliation(IDictionary<string, object> command)
    {
        // Create and update share one save path; false here and true in UpdateGLBankReconciliation
        // select between them.
        return SaveGLBankReconciliation(command, false);
    }

    public IDictionary<string, object> UpdateGLBankReconciliation(IDictionary<string, object> command)
    {
        return SaveGLBankReconciliation(command, true);
    }

    public IDictionary<string, object> DeleteGLBankReconciliation(IDictionary<string, object> command)
    {
        // Delete needs an explicit confirmDelete; a missing or unparseable value counts as false
        // and stops before any SDK call.
        if (!ParseBool(Optional(command, "confirmDelete", "false"), false))
        {
            throw new InvalidOperationException("confirmDelete=true is required for delete-gl-bank-reconciliation.");
        }

        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.BankRecon.BankReconCommand");
        object telroNexCommand = CreateTelroNexCommand(commandType);
        string accNo = RequiredAny(command, new string[] { "accNo", "accountNo", "bankAccNo" });
        DateTime reconDate = ParseDate(RequiredAny(command, new string[] { "reconDate", "bankStatementDate", "date" }));
        MethodInfo delete = commandType.GetMethod(
            "Delete",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new Type[] { typeof(string), typeof(DateTime) },
            null);
        if (delete == null)
        {
            throw new MissingMethodException(commandType.FullName, "Delete(string,DateTime)");
        }

        // The return value of Delete is ignored; the result reports deleted as true once the call
        // returns without throwing.
        Invoke(delete, telroNexCommand, new object[] { accNo, reconDate });
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", "glBankReconciliationDelete" },
            { "deleted", true },
            { "accNo", accNo },
            { "reconDate", reconDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
            { "operationUsed", "BankReconCommand.Delete" },
            { "source", "TelroNex.GL.BankRecon.BankReconCommand.Delete" }
        };
    }

    public IDictionary<string, object> ValidateJournalEntry(IDictionary<string, object> command)
    {
        // false builds the journal without saving; CreateJournalEntry passes true through the same
        // builder.
        return BuildJournalEntry(command, false);
    }

    public IDictionary<string, object> ValidateGLCashBookPayment(IDictionary<string, object> command)
    {
        // "CashPayment" or "CashReceipt" selects the cash book kind, and the last argument names
        // the result; the create variants pass true instead of false.
        return BuildGLCashBook(command, false, "CashPayment", "glCashBookPaymentValidation");
    }

    public IDictionary<string, object> ValidateGLCashBookReceipt(IDictionary<string, object> command)
    {
        return BuildGLCashBook(command, false, "CashReceipt", "glCashBookReceiptValidation");
    }

    public IDictionary<string, object> CreateJournalEntry(IDictionary<string, object> command)
    {
        return BuildJournalEntry(command, true);
    }

    public IDictionary<string, object> ListJournalEntries(IDictionary<string, object> command)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.JournalEntry.JournalEntryCommand");
        // Journal entries use CreateJournalEntryCommand instead of the generic
        // CreateTelroNexCommand used for cash book and bank reconciliation commands.
        object telroNexCommand = CreateJournalEntryCommand(commandType);
        Type documentStatusType = TelroNexAssemblyLoader.RequireType("TelroNex.Document.DocumentStatus");
        Type nullableStatusType = typeof(Nullable<>).MakeGenericType(new Type[] { documentStatusType });
        MethodInfo method = commandType.GetMethod(
            "InquireAllMaster",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new Type[] { typeof(string), nullableStatusType },
            null);
        if (method == null)
        {
            throw new MissingMethodException(commandType.FullName, "InquireAllMaster(string,DocumentStatus?)");
        }

        // Default columns carry debit and credit totals, unlike the cash book listing.
        string columns = Optional(command, "columns", "DocKey,DocNo,DocDate,JournalType,Description,TotalDR,TotalCR,Cancelled,LastModified");
        object status = null;
        string rawStatus = Optional(command, "status", "");
        if (!string.IsNullOrWhiteSpace(rawStatus))
        {
            status = Enum.Parse(documentStatusType, rawStatus, true);
        }

        object count = Invoke(method, telroNexCommand, new object[] { columns, status });
        IDictionary<string, object> result = TableResult("journalEntries", GetProperty(telroNexCommand, "DataTableAllMaster") as DataTable);
        result["source"] = "TelroNex.GL.JournalEntry.JournalEntryCommand.InquireAllMaster";
        result["sdkCount"] = Convert.ToString(count, CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(rawStatus))
        {
            result["status"] = rawStatus;
        }
        return result;
    }

    public IDictionary<string, object> GetJournalEntry(IDictionary<string, object> command)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.JournalEntry.JournalEntryCommand");
        object telroNexCommand = CreateJournalEntryCommand(commandType);
        object document = ViewDocumentByDocKeyOrDocNo(commandType, telroNexCommand, command, "journal entry");
        return JournalEntryResult("journalEntryDetail", document, "TelroNex.GL.JournalEntry.JournalEntryCommand.View");
    }

    public IDictionary<string, object> CreateGLCashBookPayment(IDictionary<string, object> command)
    {
        return BuildGLCashBook(command, true, "CashPayment", "glCashBookPayment");
    }

    public IDictionary<string, object> CreateGLCashBookReceipt(IDictionary<string, object> command)
    {
        return BuildGLCashBook(command, true, "CashReceipt", "glCashBookReceipt");
    }

    /// <summary>
    /// docKey takes priority over docNo when both are sent; operation is only echoed in the result.
    /// </summary>
    public IDictionary<string, object> CancelGLCashBookEntry(IDictionary<string, object> command, string operation)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.CashBook.CashBookCommand");
        object telroNexCommand = CreateTelroNexCommand(commandType);
        string docKey = Optional(command, "docKey", "");
        string docNo = Optional(command, "docNo", "");
        if (string.IsNullOrWhiteSpace(docKey) && string.IsNullOrWhiteSpace(docNo))
        {
            throw new InvalidOperationException("Missing command value: docNo or docKey");
        }

        object result;
        if (!string.IsNullOrWhiteSpace(docKey))
        {
            long key;
            // docKey must parse as a whole number in the invariant culture, so "1,000" or "12.5"
            // fail with FormatException.
            if (!long.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out key))
            {
                throw new FormatException("Cash book docKey must be a whole number.");
            }

            MethodInfo cancel = commandType.GetMethod(
                "CancelDocument",
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new Type[] { typeof(long) },
                null);
            if (cancel == null)
            {
                throw new MissingMethodException(commandType.FullName, "CancelDocument(long)");
            }

            // Cancellation goes through the long overload when a docKey is present.
            result = Invoke(cancel, telroNexCommand, new object[] { key });
        }
        else
        {
            MethodInfo cancel = commandType.GetMethod(
                "CancelDocument",
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new Type[] { typeof(string) },
                null);
            if (cancel == null)
            {
                throw new MissingMethodException(commandType.FullName, "CancelDocument(string)");
            }

            // Without a docKey, the string overload cancels by document number.
            result = Invoke(cancel, telroNexCommand, new object[] { docNo });
        }

        // ok is false only when the SDK returns boolean false; a null or non-bool return counts as
        // success. docNo and docKey are echoed as given, so either may be empty.
        return new Dictionary<string, object>
        {
            { "ok", !(result is bool) || (bool)result },
            { "name", "glCashBookEntryCancellation" },
            { "operation", operation },
            { "docNo", docNo },
            { "docKey", docKey },
            { "operationUsed", "CashBookCommand.CancelDocument" },
            { "auditNote", "Cash book void uses TelroNex cancellation semantics to keep the accounting audit trail." }
        };
    }
}
