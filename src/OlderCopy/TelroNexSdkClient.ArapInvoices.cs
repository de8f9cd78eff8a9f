/*
 * Builds AR invoices and AR/AP notes through the accounting SDK by reflection, and checks AP
 * invoices before and after saving them. Header fields are written first, then detail lines, then
 * the SDK's update and EndEdit calls; the save runs only when asked. A posting account for lines
 * that lack one is chosen in order from the top-level payload account, then the default sale or
 * purchase account, then the newest AR/AP invoice line for the same party. Lines come either from
 * a "lines"/"items" array of objects or from flat keys with numeric suffixes. Errors come back as
 * exceptions that carry readable diagnostics.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Tries each source in turn and returns the first non-blank account with a source tag. If
    /// every line already carries an account it returns an empty fallback and skips the lookups. A
    /// failing default-purchase lookup is swallowed so that history is tried next. Empty AccNo and
    /// Source mean no fallback was found.
    /// </summary>
    private PostingAccountFallback ResolveAPInvoicePostingAccountFallback(IDictionary<string, object> command)
    {
        string accountNo = OptionalAny(command, new string[] { "accountNo", "accNo", "glAccount", "postingAccountNo" }, "");
        if (!string.IsNullOrWhiteSpace(accountNo))
        {
            return new PostingAccountFallback(accountNo, "payload");
        }

        if (!APInvoiceNeedsPostingAccountFallback(command))
        {
            return new PostingAccountFallback("", "");
        }

        try
        {
            string defaultPurchaseCode = GetDefaultPurchaseCode();
            if (!string.IsNullOrWhiteSpace(defaultPurchaseCode))
            {
                return new PostingAccountFallback(defaultPurchaseCode, "default-purchase-account");
            }
        }
        catch
        {
        }

        // Creditor history is read only after the payload and the default both gave nothing.
        string creditorCode = Required(command, "creditorCode");
        string recentAccountNo = FindRecentAPInvoicePostingAccount(creditorCode);
        if (!string.IsNullOrWhiteSpace(recentAccountNo))
        {
            return new PostingAccountFallback(recentAccountNo, "recent-creditor-ap-invoice");
        }

        return new PostingAccountFallback("", "");
    }

    /// <summary>
    /// Same order as the AP resolver, but it uses the default sale account and AR invoice history
    /// keyed by debtorCode.
    /// </summary>
    private PostingAccountFallback ResolveARInvoicePostingAccountFallback(IDictionary<string, object> command)
    {
        string accountNo = OptionalAny(command, new string[] { "accountNo", "accNo", "glAccount", "postingAccountNo" }, "");
        if (!string.IsNullOrWhiteSpace(accountNo))
        {
            return new PostingAccountFallback(accountNo, "payload");
        }

        if (AllArapLinesHavePostingAccounts(command))
        {
            return new PostingAccountFallback("", "");
        }

        try
        {
            string defaultSaleCode = GetDefaultSaleCode();
            if (!string.IsNullOrWhiteSpace(defaultSaleCode))
            {
                return new PostingAccountFallback(defaultSaleCode, "default-sale-account");
            }
        }
        catch
        {
        }

        string debtorCode = Required(command, "debtorCode");
        string recentAccountNo = FindRecentArapPostingAccount("ARInvoice", "ARInvoiceDTL", "DebtorCode", debtorCode);
        if (!string.IsNullOrWhiteSpace(recentAccountNo))
        {
            return new PostingAccountFallback(recentAccountNo, "recent-debtor-ar-invoice");
        }

        return new PostingAccountFallback("", "");
    }

    /// <summary>
    /// For updates, when all lines have accounts this returns the top-level account tagged
    /// "payload". If only the lines carry accounts, the AccNo is "" but the tag is still "payload".
    /// Party history is not consulted here; only the default sale or purchase account is tried.
    /// </summary>
    private PostingAccountFallback ResolveArapUpdatePostingAccountFallback(IDictionary<string, object> command, bool isAR)
    {
        if (AllArapLinesHavePostingAccounts(command))
        {
            return new PostingAccountFallback(OptionalArapLineAccount(command, "", ""), "payload");
        }

        try
        {
            string defaultAccountNo = isAR ? GetDefaultSaleCode() : GetDefaultPurchaseCode();
            if (!string.IsNullOrWhiteSpace(defaultAccountNo))
            {
                return new PostingAccountFallback(defaultAccountNo, isAR ? "default-sale-account" : "default-purchase-account");
            }
        }
        catch
        {
        }

        return new PostingAccountFallback("", "");
    }

    /// <summary>
    /// True when at least one line, or the absence of any lines, still leaves an account to be
    /// supplied.
    /// </summary>
    private bool APInvoiceNeedsPostingAccountFallback(IDictionary<string, object> command)
    {
        return !AllArapLinesHavePostingAccounts(command);
    }

    /// <summary>
    /// A top-level account covers every line, so it returns true at once. With no lines (null, or
    /// an empty array, which ArapLineObjects turns into null) it returns false. For example, lines
    /// [{accNo:"5000"},{description:"x"}] gives false.
    /// </summary>
    private static bool AllArapLinesHavePostingAccounts(IDictionary<string, object> command)
    {
        string accountNo = OptionalAny(command, new string[] { "accountNo", "accNo", "glAccount", "postingAccountNo" }, "");
        if (!string.IsNullOrWhiteSpace(accountNo))
        {
            return true;
        }

        List<IDictionary<string, object>> linesObjects = ArapLineObjects(command);
        if (linesObjects != null)
        {
            foreach (IDictionary<string, object> line in linesObjects)
            {
                if (string.IsNullOrWhiteSpace(OptionalAny(line, new string[] { "accountNo", "accNo", "glAccount", "postingAccountNo" }, "")))
                {
                    return false;
                }
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads AP history: the header table is APInvoice, the detail table APInvoiceDTL, and the
    /// party column CreditorCode.
    /// </summary>
    private string FindRecentAPInvoicePostingAccount(string creditorCode)
    {
        return FindRecentArapPostingAccount("APInvoice", "APInvoiceDTL", "CreditorCode", creditorCode);
    }

    /// <summary>
    /// Returns the AccNo of the newest non-blank detail line, ordered by DocDate and then DocNo
    /// descending, or "" when partyCode is blank, nothing matches or the query throws. Table and
    /// column names are joined into the SQL as given; only the party code passes through Sql().
    /// </summary>
    private string FindRecentArapPostingAccount(string headerTable, string detailTable, string partyColumn, string partyCode)
    {
        if (string.IsNullOrWhiteSpace(partyCode))
        {
            return "";
        }

        try
        {
            string query = "SELECT TOP 1 d.AccNo FROM " + headerTable + " h " +
                "INNER JOIN " + detailTable + " d ON h.DocKey = d.DocKey " +
                "WHERE h." + partyColumn + " = '" + Sql(partyCode) + "' " +
                "AND d.AccNo IS NOT NULL AND LTRIM(RTRIM(d.AccNo)) <> '' " +
                "ORDER BY h.DocDate DESC, h.DocNo DESC";
            DataTable table = QueryDataTable(query);
            if (table != null && table.Rows.Count > 0)
            {
                return FirstTableValue(table.Rows[0], table, "AccNo");
            }
        }
        catch
        {
        }

        return "";
    }

    /// <summary>
    /// Checks run in order: the creditor exists, the journal type is set, there is at least one
    /// detail line, and each line's account is non-blank and exists in the GL. The first failure
    /// throws, so later lines are not checked.
    /// </summary>
    private void ValidateAPInvoicePreSave(object invoice, IDictionary<string, object> command)
    {
        string creditorCode = Required(command, "creditorCode");
        EnsureCreditorExists(creditorCode);

        string journalType = Convert.ToString(GetProperty(invoice, "JournalType"));
        if (string.IsNullOrWhiteSpace(journalType))
        {
            throw new InvalidOperationException("AP invoice journalType is empty. Configure TelroNex AP Invoice default journal type or send journalType.");
        }

        DataTable lines = GetProperty(invoice, "APInvoiceDTLTable") as DataTable;
        if (lines == null || lines.Rows.Count == 0)
        {
            throw new InvalidOperationException("AP invoice requires at least one detail line.");
        }

        foreach (DataRow row in lines.Rows)
        {
            // The account column may be named AccNo, AccountNo or GLAccNo; the first one found is
            // used.
            string accountNo = FirstTableValue(row, lines, "AccNo", "AccountNo", "GLAccNo");
            if (string.IsNullOrWhiteSpace(accountNo))
            {
                throw new InvalidOperationException("AP invoice detail line is missing accountNo/AccNo. The connector tried payload accountNo/accNo/glAccount/postingAccountNo, TelroNex default purchase account, and recent AP invoice history for the same creditor. Send lines[].accountNo or a top-level accountNo if no safe fallback exists.");
            }

            EnsureGLAccountExists(accountNo);
        }
    }

    /// <summary>
    /// Looks up an existing AP invoice by supplier invoice number and creditor. A
    /// RecordNotFound-type exception or a null result both count as "absent" and return quietly. A
    /// found record throws, and the message quotes its DocNo and DocKey.
    /// </summary>
    private void EnsureAPInvoiceSupplierInvoiceDoesNotExist(IDictionary<string, object> command)
    {
        string supplierInvoiceNo = Required(command, "supplierInvoiceNo");
        string creditorCode = Required(command, "creditorCode");
        object dataAccess = CreateDataAccess("TelroNex.ARAP.APInvoice.APInvoiceDataAccess");
        // The overload must take exactly (string, string); otherwise a MissingMethodException
        // names the expected signature.
        MethodInfo getMethod = dataAccess.GetType().GetMethod("GetAPInvoice", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string), typeof(string) }, null);
        if (getMethod == null) throw new MissingMethodException(dataAccess.GetType().FullName, "GetAPInvoice(supplierInvoiceNo, creditorCode)");

        object existing;
        try
        {
            existing = Invoke(getMethod, dataAccess, supplierInvoiceNo, creditorCode);
        }
        catch (Exception ex)
        {
            if (IsArapRecordNotFound(ex))
            {
                return;
            }
            // Any other exception is rethrown with its stack trace unchanged.
            throw;
        }

        if (existing != null)
        {
            throw new InvalidOperationException("AP invoice already exists for supplierInvoiceNo " + supplierInvoiceNo + " and creditorCode " + creditorCode + ". Existing docNo=" + GetPropertyText(existing, "DocNo") + ", docKey=" + GetPropertyText(existing, "DocKey") + ".");
        }
    }

    /// <summary>
    /// Matches on the exception's full type name and ignores case, so any type whose name contains
    /// "RecordNotFound" counts. A null exception gives false.
    /// </summary>
    private static bool IsArapRecordNotFound(Exception ex)
    {
        return ex != null && ex.GetType().FullName.IndexOf("RecordNotFound", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Returns the wrapped exception rather than throwing it, so the caller throws it. The original
    /// exception is kept as InnerException, and the message adds header and line diagnostics.
    /// </summary>
    private Exception WrapAPInvoiceSaveException(Exception ex, object invoice, IDictionary<string, object> command)
    {
        string details = APInvoiceDiagnostics(invoice, command);
        return new InvalidOperationException("AP invoice save failed inside TelroNex SDK. The connector built the invoice, but TelroNex returned System.NullReferenceException during UpdateInvoice/SaveAPInvoice. Check creditor, posting account, AP invoice journal type, currency, tax settings, and document numbering. Diagnostics: " + details, ex);
    }

    /// <summary>
    /// Builds a single "key=value; key=value" string. postingAccounts lists each distinct account
    /// once, in first-seen order; for example, lines on 5000, 5000 and 6100 give "5000,6100".
    /// Reading creditorCode and supplierInvoiceNo through Required means both must be present in
    /// the command.
    /// </summary>
    private string APInvoiceDiagnostics(object invoice, IDictionary<string, object> command)
    {
        List<string> accounts = new List<string>();
        DataTable table = GetProperty(invoice, "APInvoiceDTLTable") as DataTable;
        if (table != null)
        {
            foreach (DataRow row in table.Rows)
            {
                string value = FirstTableValue(row, table, "AccNo", "AccountNo", "GLAccNo");
                if (!string.IsNullOrWhiteSpace(value) && !accounts.Contains(value))
                {
                    accounts.Add(value);
                }
            }
        }

        return "creditorCode=" + Required(command, "creditorCode") +
            "; supplierInvoiceNo=" + Required(command, "supplierInvoiceNo") +
            "; docNo=" + GetPropertyText(invoice, "DocNo") +
            "; docDate=" + GetPropertyText(invoice, "DocDate") +
            "; dueDate=" + GetPropertyText(invoice, "DueDate") +
            "; agingDate=" + GetPropertyText(invoice, "AgingDate") +
            "; currencyCode=" + GetPropertyText(invoice, "CurrencyCode") +
            "; currencyRate=" + GetPropertyText(invoice, "CurrencyRate") +
            "; toTaxCurrencyRate=" + GetPropertyText(invoice, "ToTaxCurrencyRate") +
            "; displayTerm=" + GetPropertyText(invoice, "DisplayTerm") +
            "; taxEntityID=" + GetPropertyText(invoice, "TaxEntityID") +
            "; journalType=" + GetPropertyText(invoice, "JournalType") +
            "; detailCount=" + GetTableRowCount(invoice, "APInvoiceDTLTable").ToString(CultureInfo.InvariantCulture) +
            "; postingAccounts=" + String.Join(",", accounts.ToArray()) +
            "; lines=" + LineDiagnostics(table);
    }

    /// <summary>
    /// Formats each row as "#n{AccNo=…,Amount=…,…}" with 1-based n, and joins rows with "|". For
    /// example, two rows give "#1{…}|#2{…}". A null or empty table gives "none".
    /// </summary>
    private static string LineDiagnostics(DataTable table)
    {
        if (table == null || table.Rows.Count == 0)
        {
            return "none";
        }

        List<string> lines = new List<string>();
        int index = 0;
        foreach (DataRow row in table.Rows)
        {
            index++;
            lines.Add("#" + index.ToString(CultureInfo.InvariantCulture) + "{" +
                "AccNo=" + FirstTableValue(row, table, "AccNo", "AccountNo", "GLAccNo") +
                ",Amount=" + TableValue(row, table, "Amount") +
                ",SubTotal=" + TableValue(row, table, "SubTotal") +
                ",NetAmount=" + TableValue(row, table, "NetAmount") +
                ",TaxCode=" + TableValue(row, table, "TaxCode") +
                ",TaxRate=" + TableValue(row, table, "TaxRate") +
                ",TaxableAmt=" + TableValue(row, table, "TaxableAmt") +
                ",ToAccountRate=" + TableValue(row, table, "ToAccountRate") +
                "}");
        }
        return String.Join("|", lines.ToArray());
    }

    /// <summary>
    /// Resolves GetCreditor(string) by reflection and treats a null result as not found.
    /// </summary>
    private void EnsureCreditorExists(string creditorCode)
    {
        object creditorDataAccess = CreateDataAccess("TelroNex.ARAP.Creditor.CreditorDataAccess");
        MethodInfo getMethod = creditorDataAccess.GetType().GetMethod("GetCreditor", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
        if (getMethod == null) throw new MissingMethodException(creditorDataAccess.GetType().FullName, "GetCreditor(string)");
        object creditor = Invoke(getMethod, creditorDataAccess, creditorCode);
        if (creditor == null)
        {
            throw new InvalidOperationException("AP invoice creditorCode was not found: " + creditorCode);
        }
    }

    /// <summary>
    /// Builds a new AccountInquiry object and reads its GLMastTable on every call. Because
    /// ValidateAPInvoicePreSave calls this once per line, the table is loaded again for each line.
    /// </summary>
    private void EnsureGLAccountExists(string accNo)
    {
        object glAccountDataAccess = CreateDbDataAccess("TelroNex.GL.AccountBalanceInquiry.AccountInquiry");
        DataTable accounts = GetProperty(glAccountDataAccess, "GLMastTable") as DataTable;
        DataRow row = FindRowByText(accounts, new string[] { "AccNo" }, accNo);
        if (row == null)
        {
            throw new InvalidOperationException("AP invoice posting account was not found: " + accNo);
        }
    }

    /// <summary>
    /// With save false, the invoice is built and updated but SaveARInvoice is never called, and the
    /// result is named "arInvoiceValidation". Posting fallback and native fields are resolved
    /// before the lines, because AddArapInvoiceDetails needs the fallback account.
    /// </summary>
    private IDictionary<string, object> BuildARInvoice(IDictionary<string, object> command, bool save)
    {
        object dataAccess = CreateDataAccess("TelroNex.ARAP.ARInvoice.ARInvoiceDataAccess");
        MethodInfo newMethod = dataAccess.GetType().GetMethod("NewARInvoice", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newMethod == null) throw new MissingMethodException(dataAccess.GetType().FullName, "NewARInvoice()");

        object invoice = Invoke(newMethod, dataAccess);
        SetProperty(invoice, "DebtorCode", Required(command, "debtorCode"));
        // With no docDate, today's date is formatted as yyyy-MM-dd and parsed back, so both paths
        // go through ParseDate.
        SetProperty(invoice, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        SetProperty(invoice, "JournalType", Optional(command, "journalType", GetDefaultARInvoiceJournalType()));
        SetPropertyIfCommandValue(invoice, "Description", command, "description");
        SetPropertyIfCommandValue(invoice, "RefNo2", command, "refNo2");
        // The four RefNo2 aliases are applied in this order, so a later alias that writes a value
        // overrides an earlier one.
        SetPropertyIfCommandValue(invoice, "RefNo2", command, "ref2");
        SetPropertyIfCommandValue(invoice, "RefNo2", command, "reference2");
        SetPropertyIfCommandValue(invoice, "RefNo2", command, "refNoTwo");
        SetPropertyIfCommandValue(invoice, "TaxDocNo", command, "taxDocNo");

        NativeFieldWriteReport nativeFieldsWritten = ApplyNativeMasterFields(invoice, command);
        PostingAccountFallback accountFallback = ResolveARInvoicePostingAccountFallback(command);
        AddArapInvoiceDetails(invoice, command, accountFallback.AccNo);
        // UpdateInvoice runs after every detail is added, then EndEdit commits the edit, and only
        // then can the invoice be saved.
        InvokeNoArg(invoice, "UpdateInvoice");
        InvokeNoArg(invoice, "EndEdit");

        if (save)
        {
            // The save overload is looked up using the invoice's runtime type, so it must accept
            // that exact entity type plus (string, bool).
            MethodInfo saveMethod = dataAccess.GetType().GetMethod("SaveARInvoice", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { invoice.GetType(), typeof(string), typeof(bool) }, null);
            if (saveMethod == null) throw new MissingMethodException(dataAccess.GetType().FullName, "SaveARInvoice(ARInvoiceEntity,string,bool)");
            // The current user from config is passed as the string argument of the save call.
            Invoke(saveMethod, dataAccess, invoice, config.User, false);
        }

        Dictionary<string, object> result = new Dictionary<string, object>();
        result["ok"] = true;
        result["name"] = save ? "arInvoice" : "arInvoiceValidation";
        result["saved"] = save;
        result["docNo"] = Convert.ToString(GetProperty(invoice, "DocNo"));
        result["docKey"] = Convert.ToString(GetProperty(invoice, "DocKey"));
        result["debtorCode"] = Required(command, "debtorCode");
        result["journalType"] = Convert.ToString(GetProperty(invoice, "JournalType"));
        result["postingAccountFallback"] = accountFallback.AccNo;
        result["postingAccountFallbackSource"] = accountFallback.Source;
        result["total"] = Convert.ToString(GetProperty(invoice, "Total"));
        result["netTotal"] = Convert.ToString(GetProperty(invoice, "NetTotal"));
        result["outstanding"] = Convert.ToString(GetProperty(invoice, "Outstanding"));
        result["detailCount"] = GetTableRowCount(invoice, "ARInvoiceDTLTable");
        AddNativeFieldWriteResult(result, nativeFieldsWritten, invoice);
        AddLineItems(result, GetProperty(invoice, "ARInvoiceDTLTable") as DataTable);
        return result;
    }

    /// <summary>
    /// A "lines"/"items" array takes priority, and each object becomes one detail. Without an
    /// array, flat keys are read with suffixes "", "2", "3" … up to IntelligenceSuggestionLimit.
    /// </summary>
    private void AddArapInvoiceDetails(object invoice, IDictionary<string, object> command, string defaultAccountCode)
    {
        MethodInfo newDetail = invoice.GetType().GetMethod("NewDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newDetail == null) throw new MissingMethodException(invoice.GetType().FullName, "NewDetail()");

        List<IDictionary<string, object>> lineObjects = ArapLineObjects(command);
        if (lineObjects != null)
        {
            foreach (IDictionary<string, object> line in lineObjects)
            {
                AddArapInvoiceDetail(invoice, newDetail, line, defaultAccountCode, command);
            }
            return;
        }

        for (int index = 1; index <= IntelligenceSuggestionLimit; index++)
        {
            string suffix = index == 1 ? "" : Convert.ToString(index, CultureInfo.InvariantCulture);
            string accountNo = OptionalArapLineAccount(command, suffix, "");
            string description = Optional(command, "lineDescription" + suffix, "");
            string amount = Optional(command, "amount" + suffix, "");
            if (index > 1 && String.IsNullOrWhiteSpace(accountNo) && String.IsNullOrWhiteSpace(description) && String.IsNullOrWhiteSpace(amount))
            {
                continue;
            }

            object detail = Invoke(newDetail, invoice);
            SetProperty(detail, "AccNo", String.IsNullOrEmpty(accountNo) ? defaultAccountCode : accountNo);
            SetPropertyIfCommandValueIfExists(detail, "Description", command, "lineDescription" + suffix);
            SetPropertyIfCommandValueIfExists(detail, "TaxCode", command, "taxCode" + suffix);
            // Uses the suffixed department keys; the first alias with a non-blank value wins.
            SetArapDetailCommandValueIfExists(detail, "DeptNo", command, "deptNo" + suffix, "departmentNo" + suffix, "department" + suffix);
            SetArapDetailCommandValueIfExists(detail, "ProjNo", command, "projNo" + suffix, "projectNo" + suffix, "project" + suffix);
            // Runs after the suffixed keys, so unsuffixed header deptNo/projNo only fill fields
            // that are still blank.
            ApplyArapInvoiceDetailFallbacks(detail, command);
            // A missing amount becomes 1, so a line with no amount still posts a quantity of one.
            decimal lineAmount = ParseDecimal(String.IsNullOrEmpty(amount) ? "1" : amount);
            SetProperty(detail, "Amount", lineAmount);
            // TaxableAmt is given the same value as Amount where the detail has that property.
            SetPropertyIfExists(detail, "TaxableAmt", lineAmount);
            // Native detail fields are applied after Amount, so whatever they write is applied
            // last.
            ApplyNativeDetailFields(detail, command);
            InvokeNoArg(detail, "EndEdit");
        }
    }

    /// <summary>
    /// A line with no account of its own uses defaultAccountCode, which may be "". The amount is
    /// taken from amount, netAmount, subtotal or subTotal, and defaults to "1".
    /// </summary>
    private void AddArapInvoiceDetail(object invoice, MethodInfo newDetail, IDictionary<string, object> line, string defaultAccountCode, IDictionary<string, object> invoiceCommand)
    {
        string accountNo = OptionalAny(line, new string[] { "accountNo", "accNo", "glAccount", "postingAccountNo" }, defaultAccountCode);
        decimal amount = ParseDecimal(LineOptional(line, "1", "amount", "netAmount", "subtotal", "subTotal"));

        object detail = Invoke(newDetail, invoice);
        SetProperty(detail, "AccNo", accountNo);
        SetPropertyIfLineValueIfExists(detail, "Description", line, "description", "lineDescription");
        SetPropertyIfLineValueIfExists(detail, "TaxCode", line, "taxCode", "taxType");
        SetPropertyIfLineValueIfExists(detail, "DeptNo", line, "deptNo", "departmentNo", "department");
        SetPropertyIfLineValueIfExists(detail, "ProjNo", line, "projNo", "projectNo", "project");
        // Header project and department values fill in only where this line left them blank.
        ApplyArapInvoiceDetailFallbacks(detail, invoiceCommand);
        // TaxAmt is written before Amount and TaxableAmt are set on the detail.
        SetPropertyIfLineValueIfExists(detail, "TaxAmt", line, "taxAmount", "taxAmt");
        // UDF values from the line are applied here; the "…OrThrow" call labels its errors "AR/AP
        // invoice detail".
        ApplyObjectUdfValuesOrThrow(detail, line, "AR/AP invoice detail");
        SetProperty(detail, "Amount", amount);
        SetPropertyIfExists(detail, "TaxableAmt", amount);
        ApplyNativeDetailFields(detail, line);
        InvokeNoArg(detail, "EndEdit");
    }

    /// <summary>
    /// A null command leaves the detail unchanged. A non-blank ProjNo or DeptNo already on the
    /// detail is never overwritten.
    /// </summary>
    private static void ApplyArapInvoiceDetailFallbacks(object detail, IDictionary<string, object> invoiceCommand)
    {
        if (invoiceCommand == null)
        {
            return;
        }

        if (String.IsNullOrWhiteSpace(GetPropertyText(detail, "ProjNo")))
        {
            SetArapDetailCommandValueIfExists(detail, "ProjNo", invoiceCommand, "projNo", "projectNo", "project");
        }
        if (String.IsNullOrWhiteSpace(GetPropertyText(detail, "DeptNo")))
        {
            SetArapDetailCommandValueIfExists(detail, "DeptNo", invoiceCommand, "deptNo", "departmentNo", "department");
        }
    }

    /// <summary>
    /// Writes at most one value: the first alias with a non-blank value. For example, with deptNo
    /// blank and departmentNo "D1", the property gets "D1".
    /// </summary>
    private static void SetArapDetailCommandValueIfExists(object detail, string propertyName, IDictionary<string, object> command, params string[] commandNames)
    {
        foreach (string commandName in commandNames)
        {
            if (!String.IsNullOrWhiteSpace(Optional(command, commandName, "")))
            {
                SetPropertyIfCommandValueIfExists(detail, propertyName, command, commandName);
                return;
            }
        }
    }

    /// <summary>
    /// "lines" is used when present and not null; "items" is read only otherwise. With neither, the
    /// result is null.
    /// </summary>
    private static List<IDictionary<string, object>> ArapLineObjects(IDictionary<string, object> command)
    {
        object value;
        if (!command.TryGetValue("lines", out value) || value == null)
        {
            if (!command.TryGetValue("items", out value) || value == null)
            {
                return null;
            }
        }

        // A string is itself IEnumerable of characters, so it is rejected before the generic
        // enumerable check.
        if (value is string)
        {
            throw new FormatException("AR/AP lines must be an array.");
        }

        IEnumerable enumerable = value as IEnumerable;
        if (enumerable == null)
        {
            throw new FormatException("AR/AP lines must be an array.");
        }

        List<IDictionary<string, object>> lines = new List<IDictionary<string, object>>();
        foreach (object item in enumerable)
        {
            // Every element must be a dictionary; one non-object element rejects the whole array.
            IDictionary<string, object> row = item as IDictionary<string, object>;
            if (row == null)
            {
                throw new FormatException("Each AR/AP line must be an object.");
            }
            lines.Add(row);
        }

        // An empty array returns null, so callers treat it the same as having no lines.
        return lines.Count == 0 ? null : lines;
    }

    /// <summary>
    /// An empty suffix reads the base names. A suffix such as "3" reads accountNo3, accNo3,
    /// glAccount3 and postingAccountNo3, and the first non-blank one wins.
    /// </summary>
    private static string OptionalArapLineAccount(IDictionary<string, object> command, string suffix, string fallback)
    {
        if (String.IsNullOrEmpty(suffix))
        {
            return OptionalAny(command, new string[] { "accountNo", "accNo", "glAccount", "postingAccountNo" }, fallback);
        }

        return OptionalAny(
            command,
            new string[]
            {
                "accountNo" + suffix,
                "accNo" + suffix,
                "glAccount" + suffix,
                "postingAccountNo" + suffix
            },
            fallback);
    }

    /// <summary>
    /// The note kind selects, through ArapNoteSpec, the data-access type, method names, party and
    /// external-document fields, the detail table and the result name. The order of steps matches
    /// BuildARInvoice, with knock-offs applied after the details and before the update method.
    /// </summary>
    private IDictionary<string, object> BuildArapNote(IDictionary<string, object> command, bool save, ArapNoteKind kind)
    {
        ArapNoteSpec spec = ArapNoteSpec.For(kind);
        object dataAccess = CreateDataAccess(spec.DataAccessType);
        MethodInfo newMethod = dataAccess.GetType().GetMethod(spec.NewMethod, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newMethod == null) throw new MissingMethodException(dataAccess.GetType().FullName, spec.NewMethod + "()");

        object note = Invoke(newMethod, dataAccess);
        SetProperty(note, spec.PartyProperty, Required(command, spec.PartyCommandName));
        SetProperty(note, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValue(note, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(note, "Ref", command, "ref");
        SetPropertyIfCommandValue(note, "Description", command, "description");
        SetPropertyIfCommandValue(note, "Reason", command, "reason");
        // Property and command names for the external document and source invoice come from the
        // spec, so each kind maps its own fields.
        SetPropertyIfCommandValue(note, spec.ExternalDocProperty, command, spec.ExternalDocCommandName);
        SetPropertyIfCommandValue(note, spec.SourceInvoiceProperty, command, spec.SourceInvoiceCommandName);
        ApplyJournalType(note, command, spec.IsAP);
        NativeFieldWriteReport nativeFieldsWritten = ApplyNativeMasterFields(note, command);

        MethodInfo newDetail = note.GetType().GetMethod("NewDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newDetail == null) throw new MissingMethodException(note.GetType().FullName, "NewDetail()");
        PostingAccountFallback accountFallback = ResolveArapNotePostingAccountFallback(command, spec);
        AddArapNoteDetails(note, newDetail, command, spec, accountFallback.AccNo);
        // The third argument is true for AR notes and false for AP notes. The returned list feeds
        // knockOffCount and knockOffAppliedCount.
        List<object> knockOffs = ApplyKnockOffs(note, command, !spec.IsAP);

        // The spec's update method recalculates the note only after both the details and the
        // knock-offs are in place.
        InvokeNoArg(note, spec.UpdateMethod);
        InvokeNoArg(note, "EndEdit");

        if (save)
        {
            // As with invoices, the save overload is resolved against the note's runtime type.
            MethodInfo saveMethod = dataAccess.GetType().GetMethod(spec.SaveMethod, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { note.GetType(), typeof(string), typeof(bool) }, null);
            if (saveMethod == null) throw new MissingMethodException(dataAccess.GetType().FullName, spec.SaveMethod + "(" + note.GetType().Name + ",string,bool)");
            Invoke(saveMethod, dataAccess, note, config.User, false);
        }

        Dictionary<string, object> result = new Dictionary<string, object>();
        result["ok"] = true;
        // A validation run appends "Validation" to the spec's result name.
        result["name"] = save ? spec.ResultName : spec.ResultName + "Validation";
        result["saved"] = save;
        result["docNo"] = Convert.ToString(GetProperty(note, "DocNo"));
        result["docKey"] = Convert.ToString(GetProperty(note, "DocKey"));
        // The party code is echoed back under the same key the command used for it.
        result[spec.PartyCommandName] = Required(command, spec.PartyCommandName);
        result["journalType"] = Convert.ToString(GetProperty(note, "JournalType"));
        result["postingAccountFallback"] = accountFallback.AccNo;
        result["postingAccountFallbackSource"] = accountFallback.Source;
        result["total"] = Convert.ToString(GetProperty(note, "Total"));
        result["netTotal"] = Convert.ToString(GetProperty(note, "NetTotal"));
        result["knockOffAmt"] = Convert.ToString(GetProperty(note, "KnockOffAmt"));
        result["refundAmt"] = Convert.ToString(GetProperty(note, "RefundAmt"));
        result["knockOffCount"] = knockOffs.Count;
        // knockOffCount counts every knock-off entry returned, while knockOffAppliedCount holds
        // only those that CountAppliedKnockOffs accepts.
        result["knockOffAppliedCount"] = CountAppliedKnockOffs(knockOffs);
        result["knockOffs"] = knockOffs.ToArray();
        result["detailCount"] = GetTableRowCount(note, spec.DetailTableProperty);
        AddNativeFieldWriteResult(result, nativeFieldsWritten, note);
        AddLineItems(result, GetProperty(note, spec.DetailTableProperty) as DataTable);
        return result;
    }
}
