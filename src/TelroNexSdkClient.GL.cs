/*
 * Exposes TelroNex general-ledger work as calls that take a command dictionary of named values and
 * return a result dictionary. Each public method reads its inputs, loads TelroNex types by name
 * through TelroNexAssemblyLoader, creates a command, helper or data-access object for that call,
 * and reaches its members by reflection. It then wraps what comes back (a DataTable, a DataSet or
 * fields read back from a saved object) together with echoed inputs and a "source" label. The
 * account balance is the one read that runs its own SQL. The cash book entry listing retries with
 * a second bank/cash selection layout when TelroNex throws IndexOutOfRangeException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Turns a special account type given as a short code or a loose spelling into the name written
    /// to TelroNex. For example "s-fa" normalizes to SFA and gives FixedAsset, and "Fixed Asset"
    /// normalizes to FIXEDASSET and gives the same name. A key that matches no case comes back
    /// exactly as passed, with its spaces and casing kept.
    /// </summary>
    private static string SpecialAccTypeName(string value)
    {
        // The switch compares normalized keys, so case, spaces and punctuation in the input never
        // decide the match.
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
            case "CLOSESTOCK":
            case "SCC":
                return "CloseStock";
            case "DEBTORCONTROL":
            case "ACCOUNTSRECEIVABLE":
            case "SDC":
                return "DebtorControl";
            // SCC already selects CloseStock above, so creditor control is reached only through
            // the spelled-out names, SCCREDITOR or SCRCTRL.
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
            default:
                // This returns the caller's raw value, not the normalized key.
                return value;
        }
    }

    /// <summary>
    /// Builds the match key: null becomes empty, the text is upper-cased, and only letters and
    /// digits are kept. For example " Accum. Depreciation " becomes ACCUMDEPRECIATION.
    /// Char.IsLetterOrDigit also accepts non-ASCII letters, so those stay in the key.
    /// </summary>
    private static string NormalizeSpecialAccTypeKey(string value)
    {
        StringBuilder result = new StringBuilder();
        // Invariant upper-casing keeps the key the same under any current culture, such as one
        // with a dotted and dotless i.
        string text = (value ?? "").Trim().ToUpperInvariant();
        for (int index = 0; index < text.Length; index++)
        {
            char ch = text[index];
            if (Char.IsLetterOrDigit(ch)) result.Append(ch);
        }
        return result.ToString();
    }

    /// <summary>
    /// Reads no command values and returns the whole bank/cash account table under the name
    /// glBankCashAccounts.
    /// </summary>
    public IDictionary<string, object> ListGLBankCashAccounts()
    {
        return TableResult("glBankCashAccounts", GetReceiptPaymentBankCashAccountsTable());
    }

    public IDictionary<string, object> ReadGLCashFlowAccounts()
    {
        // Cash-flow accounts, the chart of accounts and single-account lookup all read the same
        // GLMastTable from an AccountInquiry object created fresh on each call.
        object data = CreateDbDataAccess("TelroNex.GL.AccountBalanceInquiry.AccountInquiry");
        return TableResult("glCashFlowAccounts", GetProperty(data, "GLMastTable") as DataTable);
    }

    /// <summary>
    /// The first of limit or maxRows caps the returned rows. Without either, every account is
    /// returned.
    /// </summary>
    public IDictionary<string, object> ReadChartAccounts(IDictionary<string, object> command)
    {
        object data = CreateDbDataAccess("TelroNex.GL.AccountBalanceInquiry.AccountInquiry");
        // With no limit given, OptionalInt returns whatever it uses for an absent value, and
        // TableResult decides how that caps the rows.
        return TableResult("chartAccounts", GetProperty(data, "GLMastTable") as DataTable, OptionalInt(command, new String[] { "limit", "maxRows" }));
    }

    public IDictionary<string, object> GetGLAccount(IDictionary<string, object> command)
    {
        // The account number may arrive under any of three keys, so callers that use "code" reach
        // the same lookup.
        string accNo = RequiredAny(command, "accNo", "accountNo", "code");
        object data = CreateDbDataAccess("TelroNex.GL.AccountBalanceInquiry.AccountInquiry");
        DataTable table = GetProperty(data, "GLMastTable") as DataTable;
        // The whole account table is loaded first and then searched in memory on its AccNo column.
        DataRow row = FindRowByText(table, new String[] { "AccNo" }, accNo);
        if (row == null) throw new InvalidOperationException("GL account was not found: " + accNo);
        // Wrapping the one matched row as a table gives the single-account result the same shape
        // as the list results.
        IDictionary<string, object> result = TableResult("glAccount", SingleRowTable(table, row));
        // This echoes the value the caller asked for, not the AccNo text stored on the matched
        // row.
        result["accNo"] = accNo;
        result["source"] = "TelroNex.GL.AccountBalanceInquiry.AccountInquiry.GLMastTable";
        return result;
    }

    /// <summary>
    /// The balance is the sum of DR less the sum of CR over every GL posting of the account. An
    /// account without postings has a balance of 0.
    /// </summary>
    public IDictionary<string, object> ReadGLAccountBalance(IDictionary<string, object> command)
    {
        // The account number is taken from the same three keys as GetGLAccount.
        string accNo = RequiredAny(command, "accNo", "accountNo", "code");
        // The account number is bound as a positional parameter, not concatenated.
        DataTable table = QueryDataTable(
            "SELECT M.AccNo, M.Description, M.AccType, ISNULL(SUM(D.DR), 0) AS DR, ISNULL(SUM(D.CR), 0) AS CR, ISNULL(SUM(D.DR), 0) - ISNULL(SUM(D.CR), 0) AS Balance" +
            " FROM GLMast M LEFT JOIN GLDTL D ON D.AccNo = M.AccNo WHERE M.AccNo = ? GROUP BY M.AccNo, M.Description, M.AccType",
            new object[] { accNo });
        // An AccNo absent from GLMast filters every row out before grouping, so the query returns
        // no row at all, and that empty result is the not-found case.
        if (table == null || table.Rows.Count == 0) throw new InvalidOperationException("GL account was not found: " + accNo);
        IDictionary<string, object> result = TableResult("glAccountBalance", table);
        result["accNo"] = accNo;
        // The balance is lifted from the single grouped row, so callers need not dig it out of the
        // table.
        result["balance"] = JsonValue(table.Rows[0]["Balance"]);
        return result;
    }

    public IDictionary<string, object> CreateGLAccount(IDictionary<string, object> command)
    {
        // Unlike the read methods, creation takes no "code" key. The optional parent and special
        // type default to empty text, and SaveGLAccount treats empty text as not given.
        return SaveGLAccount(
            "glAccount",
            RequiredAny(command, "accNo", "accountNo"),
            RequiredAny(command, "description"),
            RequiredAny(command, "accType", "accountType"),
            OptionalAny(command, new String[] { "parentAccNo", "parentAccountNo" }, ""),
            OptionalAny(command, new String[] { "specialAccType", "specialAccountType" }, ""));
    }

    /// <summary>
    /// Both accounts take the same account type and parent. Every value is read before the first
    /// save, so a missing one saves neither account.
    /// </summary>
    public IDictionary<string, object> CreateFixedAssetGLAccounts(IDictionary<string, object> command)
    {
        // The plain "accNo" and "description" keys fall back only to the fixed-asset account, so a
        // command shaped for CreateGLAccount fills that side.
        string fixedAssetAccNo = RequiredAny(command, "fixedAssetAccNo", "accNo");
        string fixedAssetDescription = RequiredAny(command, "fixedAssetDescription", "description");
        string depreciationAccNo = RequiredAny(command, "accumulatedDepreciationAccNo", "depreciationAccNo");
        string depreciationDescription = RequiredAny(command, "accumulatedDepreciationDescription", "depreciationDescription");
        string accType = RequiredAny(command, "accType", "accountType");
        string parentAccNo = OptionalAny(command, new String[] { "parentAccNo", "parentAccountNo" }, "");
        // The collection initializer runs its entries in order, so the fixed-asset account is
        // saved before the depreciation account. An exception from the second save arrives after
        // the first account is already stored.
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", "fixedAssetGLAccounts" },
            { "fixedAssetAccount", SaveGLAccount("fixedAssetGLAccount", fixedAssetAccNo, fixedAssetDescription, accType, parentAccNo, "FixedAsset") },
            { "accumulatedDepreciationAccount", SaveGLAccount("accumulatedDepreciationGLAccount", depreciationAccNo, depreciationDescription, accType, parentAccNo, "AccumulatedDepreciation") }
        };
    }

    /// <summary>
    /// A blank parent or special type leaves the value the new account starts with. A special type
    /// given as a code or loose spelling, such as SFA, is written as its SpecialAccTypeName name.
    /// </summary>
    private IDictionary<string, object> SaveGLAccount(string name, string accNo, string description, string accType, string parentAccNo, string specialAccType)
    {
        // Each save uses a new AccountCommand, and NewAccount supplies the blank account object
        // whose properties are set by name below.
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.AccountMaintenance.AccountCommand");
        object commandInstance = CreateTelroNexCommand(commandType);
        object account = InvokeNoArg(commandInstance, "NewAccount");
        SetProperty(account, "AccNo", accNo);
        SetProperty(account, "Description", description);
        SetProperty(account, "AccType", accType);
        if (!String.IsNullOrEmpty(parentAccNo)) SetProperty(account, "ParentAccNo", parentAccNo);
        // Values passed in as canonical names still map to themselves. For example "FixedAsset"
        // normalizes to FIXEDASSET and is written as FixedAsset again.
        if (!String.IsNullOrEmpty(specialAccType)) SetProperty(account, "SpecialAccType", SpecialAccTypeName(specialAccType));
        // Save must come after all the property sets, because those sets only change the in-memory
        // account object.
        InvokeNoArg(account, "Save");
        // The fields are read back after the save, so the caller sees what TelroNex stored.
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", name },
            { "saved", true },
            { "accNo", GetPropertyText(account, "AccNo") },
            { "description", GetPropertyText(account, "Description") },
            { "accType", GetPropertyText(account, "AccType") },
            { "parentAccNo", GetPropertyText(account, "ParentAccNo") },
            { "specialAccType", GetPropertyText(account, "SpecialAccType") },
            { "source", "TelroNex.GL.AccountMaintenance.AccountCommand.NewAccount" }
        };
    }

    public IDictionary<string, object> ListGLCheques(IDictionary<string, object> command)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.ChequeListing.ChequeListing");

        // ChequeListing is built through its static Create factory, looked up by the runtime type
        // of dbSetting, not through CreateTelroNexCommand.
        MethodInfo createMethod = commandType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new Type[] { dbSetting.GetType() }, null);
        if (createMethod == null) throw new MissingMethodException(commandType.FullName, "Create(DBSetting)");
        object commandInstance = Invoke(createMethod, null, new object[] { dbSetting });

        // Both defaults are written as yyyy-MM-dd text and then read back through ParseDate, so
        // default and supplied dates take the same parsing path. AddMonths clamps the day, so a
        // run on the 31st starts on the last day of the shorter month before it.
        DateTime fromDate = ParseDate(Optional(command, "fromDate", DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        DateTime toDate = ParseDate(Optional(command, "toDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        // The friendly option text goes through ChequeOptionName to get an enum member name, and
        // ParseEnum then resolves that name on the TelroNex enum type.
        object chequeOption = ParseEnum("TelroNex.GL.ChequeOptions", ChequeOptionName(Optional(command, "chequeOption", "issued")));
        object cancelledOption = ParseEnum("TelroNex.SearchFilter.CancelledDocumentOption", CancelledOptionName(Optional(command, "cancelled", "uncancelled")));
        bool showCashAccount = ParseBool(Optional(command, "showCashAccount", "true"), true);
        // The overload is matched by the runtime types of the two parsed enums, so only the
        // five-parameter Inquire with these exact types is found.
        MethodInfo inquire = commandType.GetMethod(
            "Inquire",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new Type[] { typeof(DateTime), typeof(DateTime), chequeOption.GetType(), cancelledOption.GetType(), typeof(bool) },
            null);
        if (inquire == null) throw new MissingMethodException(commandType.FullName, "Inquire(DateTime,DateTime,ChequeOptions,CancelledDocumentOption,bool)");
        Invoke(inquire, commandInstance, new object[] { fromDate, toDate, chequeOption, cancelledOption, showCashAccount });
        // DsChequeListing is read only after Inquire, because the inquiry is what fills it.
        IDictionary<string, object> result = DataSetResult("glCheques", GetProperty(commandInstance, "DsChequeListing") as DataSet);
        // The resolved dates and options are echoed back, so the caller can see which defaults
        // were applied.
        result["fromDate"] = fromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        result["toDate"] = toDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        result["chequeOption"] = Convert.ToString(chequeOption);
        result["cancelled"] = Convert.ToString(cancelledOption);
        return result;
    }

    public IDictionary<string, object> ListGLCashBookDocuments(IDictionary<string, object> command)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.CashBook.CashBookCommand");
        object commandInstance = CreateTelroNexCommand(commandType);

        Type documentStatusType = TelroNexAssemblyLoader.RequireType("TelroNex.Document.DocumentStatus");
        // DocumentStatus is known only at run time, so its nullable form is built with
        // MakeGenericType to match the InquireAllMaster(string, DocumentStatus?) signature.
        Type nullableStatusType = typeof(Nullable<>).MakeGenericType(documentStatusType);
        MethodInfo inquire = commandType.GetMethod(
            "InquireAllMaster",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new Type[] { typeof(string), nullableStatusType },
            null);
        if (inquire == null) throw new MissingMethodException(commandType.FullName, "InquireAllMaster(string,DocumentStatus?)");

        // The column list is passed to TelroNex as a single comma-separated string, with no
        // checking here.
        string columns = Optional(command, "columns", "DocKey,DocNo,DocDate,Description,DealWith,Total,NetTotal,TotalPayment,Cancelled,LastModified");
        object statusArgument = null;
        string status = Optional(command, "status", "");
        // A blank status leaves the nullable argument null. Otherwise Enum.Parse matches a member
        // name in any casing, and an unknown name throws ArgumentException before the inquiry
        // runs.
        if (!String.IsNullOrWhiteSpace(status))
        {
            statusArgument = Enum.Parse(documentStatusType, status, true);
        }
        // The value returned by the inquiry is only recorded as sdkCount. The rows themselves come
        // from DataTableAllMaster, which is read after the call.
        object count = Invoke(inquire, commandInstance, new object[] { columns, statusArgument });
        IDictionary<string, object> result = TableResult("glCashBookDocuments", GetProperty(commandInstance, "DataTableAllMaster") as DataTable);
        result["source"] = "TelroNex.GL.CashBook.CashBookCommand";
        result["sdkCount"] = Convert.ToString(count, CultureInfo.InvariantCulture);
        if (!String.IsNullOrWhiteSpace(status)) result["status"] = status;
        return result;
    }

    public IDictionary<string, object> GetGLCashBookEntry(IDictionary<string, object> command)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.CashBook.CashBookCommand");
        object commandInstance = CreateTelroNexCommand(commandType);
        // The shared view helper picks the document by DocKey or DocNo. The text label names the
        // document kind for that helper.
        object document = ViewDocumentByDocKeyOrDocNo(commandType, commandInstance, command, "cash book entry");
        return GLCashBookEntryResult("glCashBookEntry", document, "TelroNex.GL.CashBook.CashBookCommand.View");
    }

    public IDictionary<string, object> ListGLCashBookEntries(IDictionary<string, object> command)
    {
        Type helperType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.ReceiptPayment.ReceiptPaymentFormHelper");
        Type criteriaType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.ReceiptPayment.ReceiptPaymentCriteria");

        // The report helper's constructor is looked up by the runtime type of session, and a
        // non-public constructor is accepted as well.
        ConstructorInfo helperCtor = helperType.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { session.GetType() }, null);
        if (helperCtor == null) throw new MissingMethodException(helperType.FullName, ".ctor(UserSession)");
        object helper = Invoke(helperCtor, new object[] { session });

        DateTime fromDate = ParseDate(Optional(command, "fromDate", DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        DateTime toDate = ParseDate(Optional(command, "toDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        bool showTotal = ParseBool(Optional(command, "showTotal", "true"), true);
        bool showDebtorDetails = ParseBool(Optional(command, "showDebtorDetails", "false"), false);
        bool showCreditorDetails = ParseBool(Optional(command, "showCreditorDetails", "false"), false);
        bool showInLocalCurrency = ParseBool(Optional(command, "showInLocalCurrency", "false"), false);
        object sortBy = ParseEnumOrFirst("TelroNex.GL.AccountOptions", Optional(command, "sortBy", ""));

        // Only an IndexOutOfRangeException from building the selection is wrapped with cash-book
        // context. Any other exception passes through unchanged.
        ReceiptPaymentBankCashSelection bankCashSelection;
        try
        {
            bankCashSelection = BuildReceiptPaymentBankCashSelection(command);
        }
        catch (IndexOutOfRangeException exception)
        {
            throw new InvalidOperationException("GL cash book inquiry failed while loading TelroNex bank/cash account criteria.", exception);
        }

        ConstructorInfo criteriaCtor = criteriaType.GetConstructor(Type.EmptyTypes);
        if (criteriaCtor == null) throw new MissingMethodException(criteriaType.FullName, ".ctor()");
        object criteria = Invoke(criteriaCtor, new object[0]);
        // SetPropertyIfExists lets a criteria type that lacks one of these properties still run.
        // Criteria itself is set with SetProperty, so the helper must expose it.
        SetPropertyIfExists(criteria, "FromDate", fromDate);
        SetPropertyIfExists(criteria, "ToDate", toDate);
        SetPropertyIfExists(criteria, "SortBy", sortBy);
        SetPropertyIfExists(criteria, "ShowTotal", showTotal);
        SetPropertyIfExists(criteria, "ShowTradeDebtorDetails", showDebtorDetails);
        SetPropertyIfExists(criteria, "ShowTradeCreditorDetails", showCreditorDetails);
        SetPropertyIfExists(criteria, "ShowInLocalCurrency", showInLocalCurrency);
        // The same account selection goes into both the full and the checked account arrays.
        SetPropertyIfExists(criteria, "ArrBankCashAccValue", bankCashSelection.Selection);
        SetPropertyIfExists(criteria, "ArrCheckedBankCashAccValue", bankCashSelection.Selection);
        SetPropertyIfExists(criteria, "IsShowCriteria", false);
        SetProperty(helper, "Criteria", criteria);
        // This tracks which layout actually produced the result, so the result can report it.
        string selectionLayout = bankCashSelection.SelectionLayout;
        try
        {
            InvokeNoArg(helper, "Inquire");
        }
        catch (IndexOutOfRangeException)
        {
            // With no alternate layout, throw; rethrows the original exception with its stack
            // intact.
            if (bankCashSelection.AlternateSelection == null) throw;
            // A new helper and criteria are built for the retry, so nothing left from the failed
            // inquiry is reused. These settings must stay in step with the first attempt,
            // differing only in the selection.
            helper = Invoke(helperCtor, new object[] { session });
            criteria = Invoke(criteriaCtor, new object[0]);
            SetPropertyIfExists(criteria, "FromDate", fromDate);
            SetPropertyIfExists(criteria, "ToDate", toDate);
            SetPropertyIfExists(criteria, "SortBy", sortBy);
            SetPropertyIfExists(criteria, "ShowTotal", showTotal);
            SetPropertyIfExists(criteria, "ShowTradeDebtorDetails", showDebtorDetails);
            SetPropertyIfExists(criteria, "ShowTradeCreditorDetails", showCreditorDetails);
            SetPropertyIfExists(criteria, "ShowInLocalCurrency", showInLocalCurrency);
            SetPropertyIfExists(criteria, "ArrBankCashAccValue", bankCashSelection.AlternateSelection);
            SetPropertyIfExists(criteria, "ArrCheckedBankCashAccValue", bankCashSelection.AlternateSelection);
            SetPropertyIfExists(criteria, "IsShowCriteria", false);
            SetProperty(helper, "Criteria", criteria);
            selectionLayout = bankCashSelection.AlternateSelectionLayout;
            try
            {
                InvokeNoArg(helper, "Inquire");
            }
            catch (IndexOutOfRangeException retryException)
            {
                // When both layouts fail, the message names both of them, and only the retry's
                // exception is kept as the inner exception.
                throw new InvalidOperationException(
                    "GL cash book inquiry failed with both bank/cash account selection layouts: " +
                    bankCashSelection.SelectionLayout + " and " + bankCashSelection.AlternateSelectionLayout + ".",
                    retryException);
            }
        }

        // GetReportDesignerDataSource is optional. Without it, the result comes only from the
        // helper's dsOverdueLetter dataset.
        MethodInfo dataSourceMethod = helperType.GetMethod("GetReportDesignerDataSource", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        object designerDataSource = null;
        // The internal dataset is read before the designer call, so it can serve as the fallback
        // if that call throws.
        DataSet data = GetProperty(helper, "dsOverdueLetter") as DataSet;
        string dataSourceFallback = "";
        if (dataSourceMethod != null)
        {
            try
            {
                designerDataSource = Invoke(dataSourceMethod, helper, null);
                // The designer source replaces the internal dataset only when it is itself a
                // DataSet.
                data = designerDataSource as DataSet ?? data;
            }
            catch (IndexOutOfRangeException exception)
            {
                dataSourceFallback = "GetReportDesignerDataSource threw IndexOutOfRangeException; used internal dataset.";
                // An IndexOutOfRangeException here is tolerated only while an internal dataset
                // exists. The fallback note then marks that the result came from that dataset.
                if (data == null)
                {
                    throw new InvalidOperationException(
                        "GL cash book inquiry succeeded with selection layout " + selectionLayout +
                        ", but TelroNex report data-source extraction failed and no internal dataset was available.",
                        exception);
                }
            }
        }
        IDictionary<string, object> result;
        // Any non-null DataSet wins. The designer source is used as a table only when no dataset
        // exists, and if it is not a DataTable either, a null table reaches TableResult.
        if (data != null)
        {
            result = DataSetResult("glCashBookEntries", data);
        }
        else
        {
            result = TableResult("glCashBookEntries", designerDataSource as DataTable);
        }
        result["fromDate"] = fromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        result["toDate"] = toDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        result["sortBy"] = Convert.ToString(sortBy, CultureInfo.InvariantCulture);
        result["showTotal"] = showTotal;
        result["showDebtorDetails"] = showDebtorDetails;
        result["showCreditorDetails"] = showCreditorDetails;
        result["showInLocalCurrency"] = showInLocalCurrency;
        // The account numbers come from the selection builder whichever layout ran. Only
        // selectionLayout shows whether the alternate was used.
        result["accountNos"] = bankCashSelection.AccountNos;
        result["selectionLayout"] = selectionLayout;
        if (!String.IsNullOrEmpty(dataSourceFallback)) result["dataSourceFallback"] = dataSourceFallback;
        result["source"] = "TelroNex.GL.ReceiptPayment.ReceiptPaymentFormHelper";
        return result;
    }

    public IDictionary<string, object> ListGLBankReconciliations()
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.BankRecon.BankReconCommand");
        object commandInstance = CreateTelroNexCommand(commandType);

        MethodInfo inquireAllMaster = commandType.GetMethod("InquireAllMaster", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (inquireAllMaster == null) throw new MissingMethodException(commandType.FullName, "InquireAllMaster()");

        // InquireAllMaster's return value is used when it is a DataSet. Otherwise the
        // DataTableAllMaster property, read after the call, supplies the rows.
        DataSet data = Invoke(inquireAllMaster, commandInstance, null) as DataSet;
        DataTable table = GetProperty(commandInstance, "DataTableAllMaster") as DataTable;
        IDictionary<string, object> result = data != null ? DataSetResult("glBankReconciliations", data) : TableResult("glBankReconciliations", table);
        result["source"] = "TelroNex.GL.BankRecon.BankReconCommand.InquireAllMaster";
        return result;
    }

    public IDictionary<string, object> GetGLBankReconciliation(IDictionary<string, object> command)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.BankRecon.BankReconCommand");
        object commandInstance = CreateTelroNexCommand(commandType);

        string accNo = RequiredAny(command, "accNo", "accountNo", "bankAccNo");
        // A reconciliation is identified by the bank account and statement date together, and both
        // are required.
        DateTime reconDate = ParseDate(RequiredAny(command, "reconDate", "bankStatementDate", "date"));
        MethodInfo view = commandType.GetMethod("View", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(string), typeof(DateTime) }, null);
        if (view == null) throw new MissingMethodException(commandType.FullName, "View(string,DateTime)");
        // A null from View means no reconciliation exists for that account and date, and it
        // becomes a not-found error whose date is written as yyyy-MM-dd.
        object reconciliation = Invoke(view, commandInstance, new object[] { accNo, reconDate });
        if (reconciliation == null) throw new InvalidOperationException("Bank reconciliation was not found for " + accNo + " on " + reconDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".");
        return GLBankReconciliationResult("glBankReconciliation", reconciliation, accNo, reconDate, "TelroNex.GL.BankRecon.BankReconCommand.View");
    }

    public IDictionary<string, object> ListGLBankReconciliationUncleared(IDictionary<string, object> command)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.BankRecon.BankReconCommand");
        object commandInstance = CreateTelroNexCommand(commandType);

        string accNo = RequiredAny(command, "accNo", "accountNo", "bankAccNo");
        // The start date defaults to one month before today, and either startDate or fromDate may
        // supply it.
        DateTime startDate = ParseDate(OptionalAny(command, new String[] { "startDate", "fromDate" }, DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));

        MethodInfo inquireUnclearedData = commandType.GetMethod("InquireUnclearedData", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(DateTime), typeof(string) }, null);
        if (inquireUnclearedData == null) throw new MissingMethodException(commandType.FullName, "InquireUnclearedData(DateTime,string)");
        // This SDK method takes the date first and the account second, the reverse of View and
        // Delete.
        IDictionary<string, object> result = TableResult("glBankReconciliationUncleared", Invoke(inquireUnclearedData, commandInstance, new object[] { startDate, accNo }) as DataTable);
        result["accNo"] = accNo;
        result["startDate"] = startDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        result["source"] = "TelroNex.GL.BankRecon.BankReconCommand.InquireUnclearedData";
        return result;
    }

    public IDictionary<string, object> ValidateGLBankReconciliation(IDictionary<string, object> command)
    {
        // Validation only builds a draft under its own result name. Create and update share one
        // save path, and the flag tells them apart.
        return BuildGLBankReconciliationDraft(command, "glBankReconciliationValidation");
    }

    public IDictionary<string, object> CreateGLBankReconciliation(IDictionary<string, object> command)
    {
        return SaveGLBankReconciliation(command, false);
    }

    public IDictionary<string, object> UpdateGLBankReconciliation(IDictionary<string, object> command)
    {
        return SaveGLBankReconciliation(command, true);
    }

    public IDictionary<string, object> DeleteGLBankReconciliation(IDictionary<string, object> command)
    {
        // Confirmation is checked before any TelroNex type is loaded, so an unconfirmed request
        // never touches the SDK. Only a value that ParseBool reads as true goes past this check.
        bool confirm = ParseBool(Optional(command, "confirmDelete", "false"), false);
        if (!confirm) throw new InvalidOperationException("confirmDelete=true is required for delete-gl-bank-reconciliation.");

        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.BankRecon.BankReconCommand");
        object commandInstance = CreateTelroNexCommand(commandType);
        string accNo = RequiredAny(command, "accNo", "accountNo", "bankAccNo");
        DateTime reconDate = ParseDate(RequiredAny(command, "reconDate", "bankStatementDate", "date"));
        MethodInfo delete = commandType.GetMethod("Delete", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(string), typeof(DateTime) }, null);
        if (delete == null) throw new MissingMethodException(commandType.FullName, "Delete(string,DateTime)");
        // Anything Delete returns is ignored, so deleted is reported as true whenever the call
        // completes without throwing.
        Invoke(delete, commandInstance, new object[] { accNo, reconDate });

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
        // Validation and creation of journal entries share BuildJournalEntry, and the flag selects
        // whether it saves.
        return BuildJournalEntry(command, false);
    }

    public IDictionary<string, object> ValidateGLCashBookPayment(IDictionary<string, object> command)
    {
        // Payments and receipts share BuildGLCashBook, which is told the document kind by its text
        // name and saves only when the flag is true.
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
        // Journal entries use their own command factory, while the rest of this listing mirrors
        // ListGLCashBookDocuments with journal-specific default columns.
        object commandInstance = CreateJournalEntryCommand(commandType);

        Type documentStatusType = TelroNexAssemblyLoader.RequireType("TelroNex.Document.DocumentStatus");
        Type nullableStatusType = typeof(Nullable<>).MakeGenericType(documentStatusType);
        MethodInfo inquire = commandType.GetMethod(
            "InquireAllMaster",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new Type[] { typeof(string), nullableStatusType },
            null);
        if (inquire == null) throw new MissingMethodException(commandType.FullName, "InquireAllMaster(string,DocumentStatus?)");

        string columns = Optional(command, "columns", "DocKey,DocNo,DocDate,JournalType,Description,TotalDR,TotalCR,Cancelled,LastModified");
        object statusArgument = null;
        string status = Optional(command, "status", "");
        if (!String.IsNullOrWhiteSpace(status))
        {
            statusArgument = Enum.Parse(documentStatusType, status, true);
        }
        object count = Invoke(inquire, commandInstance, new object[] { columns, statusArgument });
        IDictionary<string, object> result = TableResult("journalEntries", GetProperty(commandInstance, "DataTableAllMaster") as DataTable);
        result["source"] = "TelroNex.GL.JournalEntry.JournalEntryCommand.InquireAllMaster";
        result["sdkCount"] = Convert.ToString(count, CultureInfo.InvariantCulture);
        if (!String.IsNullOrWhiteSpace(status)) result["status"] = status;
        return result;
    }

    public IDictionary<string, object> GetJournalEntry(IDictionary<string, object> command)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.JournalEntry.JournalEntryCommand");
        object commandInstance = CreateJournalEntryCommand(commandType);

        // The shared view helper resolves the journal by DocKey or DocNo, and JournalEntryResult
        // shapes the detail.
        object document = ViewDocumentByDocKeyOrDocNo(commandType, commandInstance, command, "journal entry");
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

    public IDictionary<string, object> CancelGLCashBookEntry(IDictionary<string, object> command, string operation)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.CashBook.CashBookCommand");
        object commandInstance = CreateTelroNexCommand(commandType);

        // At least one of docNo and docKey must be non-blank. When both are given, docKey decides
        // and docNo is only echoed.
        string docNo = Optional(command, "docNo", "");
        string docKey = Optional(command, "docKey", "");
        if (String.IsNullOrWhiteSpace(docKey) && String.IsNullOrWhiteSpace(docNo))
        {
            throw new InvalidOperationException("Missing command value: docNo or docKey");
        }

        object success;
        if (!String.IsNullOrWhiteSpace(docKey))
        {
            long docKeyValue;
            // NumberStyles.Integer with the invariant culture accepts text such as "1024" or " -7
            // " but rejects "10.5" and "1,024".
            if (!Int64.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out docKeyValue))
            {
                throw new FormatException("Cash book docKey must be a whole number.");
            }
            // The two CancelDocument overloads are told apart only by their parameter type, long
            // for a key and string for a document number.
            MethodInfo cancelByKey = commandType.GetMethod(
                "CancelDocument",
                BindingFlags.Public | BindingFlags.Instance,
                null,
                new Type[] { typeof(Int64) },
                null);
            if (cancelByKey == null) throw new MissingMethodException(commandType.FullName, "CancelDocument(long)");
            success = Invoke(cancelByKey, commandInstance, new object[] { docKeyValue });
        }
        else
        {
            MethodInfo cancelByDocNo = commandType.GetMethod(
                "CancelDocument",
                BindingFlags.Public | BindingFlags.Instance,
                null,
                new Type[] { typeof(string) },
                null);
            if (cancelByDocNo == null) throw new MissingMethodException(commandType.FullName, "CancelDocument(string)");
            success = Invoke(cancelByDocNo, commandInstance, new object[] { docNo });
        }

        // ok is false only when CancelDocument returns the Boolean false. A null or non-Boolean
        // return counts as success. Both docNo and docKey are echoed as given, including a blank
        // one.
        return new Dictionary<string, object>
        {
            { "ok", !(success is Boolean) || (Boolean)success },
            { "name", "glCashBookEntryCancellation" },
            { "operation", operation },
            { "docNo", docNo },
            { "docKey", docKey },
            { "operationUsed", "CashBookCommand.CancelDocument" },
            { "auditNote", "Cash book void uses TelroNex cancellation semantics to keep the accounting audit trail." }
        };
    }
}
