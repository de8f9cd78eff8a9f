/*
 * Builds, checks and reports on receivable and payable invoices and notes through an SDK reached
 * by reflection, and returns each outcome as a plain dictionary. A build runs in a fixed order:
 * create the entity, write the header fields, pick a fallback posting account, add the detail
 * rows, run the entity's update method, close the edit, and save only when asked. The fallback
 * account comes from the payload, then from a configured default, then, for invoices only, from
 * the party's most recent document that has an account. The AP helpers check the creditor, the
 * accounts and duplicate supplier invoices, and build diagnostic text when a save fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Tries each source in turn and tags the result with where it came from. When every line
    /// already has an account, it returns an empty account and an empty source, meaning no fallback
    /// is needed. The same empty pair is returned when no source gives a value, so callers must
    /// tell the two cases apart by looking at the lines, not by the result alone.
    /// </summary>
    private PostingAccountFallback ResolveAPInvoicePostingAccountFallback(IDictionary<string, object> command)
    {
        string explicitAccount = OptionalAny(command, new[] { "accountNo", "accNo", "glAccount", "postingAccountNo" }, "");
        if (!String.IsNullOrWhiteSpace(explicitAccount))
        {
            return new PostingAccountFallback(explicitAccount, "payload");
        }
        // The check treats a header account as covering every line, so it only passes here when
        // there is no header account and no line lacks one.
        if (!APInvoiceNeedsPostingAccountFallback(command))
        {
            return new PostingAccountFallback("", "");
        }

        string defaultPurchase = "";
        // Any exception from the default lookup is swallowed, so a missing or broken default
        // setting moves on to the history lookup instead of stopping the build.
        try
        {
            defaultPurchase = GetDefaultPurchaseCode();
            if (!String.IsNullOrWhiteSpace(defaultPurchase))
            {
                return new PostingAccountFallback(defaultPurchase, "default-purchase-account");
            }
        }
        catch
        {
            // The replacement row account is taken from the same creditor's recent APInvoice history instead.
        }

        // The creditor code is read only at this point, so a payload with explicit accounts never
        // needs one for this step.
        string recentAccount = FindRecentAPInvoicePostingAccount(Required(command, "creditorCode"));
        if (!String.IsNullOrWhiteSpace(recentAccount))
        {
            return new PostingAccountFallback(recentAccount, "recent-creditor-ap-invoice");
        }
        return new PostingAccountFallback("", "");
    }

    /// <summary>
    /// Follows the same order as the AP resolver but takes the sale default and searches ARInvoice
    /// rows by DebtorCode. A blank result with a blank source means either that every line has an
    /// account or that nothing was found.
    /// </summary>
    private PostingAccountFallback ResolveARInvoicePostingAccountFallback(IDictionary<string, object> command)
    {
        string explicitAccount = OptionalAny(command, new[] { "accountNo", "accNo", "glAccount", "postingAccountNo" }, "");
        if (!String.IsNullOrWhiteSpace(explicitAccount))
        {
            return new PostingAccountFallback(explicitAccount, "payload");
        }
        if (AllArapLinesHavePostingAccounts(command))
        {
            return new PostingAccountFallback("", "");
        }

        string defaultSale = "";
        try
        {
            defaultSale = GetDefaultSaleCode();
            if (!String.IsNullOrWhiteSpace(defaultSale))
            {
                return new PostingAccountFallback(defaultSale, "default-sale-account");
            }
        }
        catch
        {
            // The replacement row account is taken from the same debtor's recent ARInvoice history instead.
        }

        string recentAccount = FindRecentArapPostingAccount("ARInvoice", "ARInvoiceDTL", "DebtorCode", Required(command, "debtorCode"));
        if (!String.IsNullOrWhiteSpace(recentAccount))
        {
            return new PostingAccountFallback(recentAccount, "recent-debtor-ar-invoice");
        }
        return new PostingAccountFallback("", "");
    }

    /// <summary>
    /// Used for updates, with no history step. When every line has an account it still reports
    /// source "payload", but the account is the header value only. For example, lines
    /// [{accNo:"4000"}] with no header account give AccNo "" and source "payload".
    /// </summary>
    private PostingAccountFallback ResolveArapUpdatePostingAccountFallback(IDictionary<string, object> command, bool isAR)
    {
        if (AllArapLinesHavePostingAccounts(command))
        {
            return new PostingAccountFallback(OptionalArapLineAccount(command, "", ""), "payload");
        }

        // A throwing default lookup is ignored, and the empty pair is returned just as when the
        // default is blank.
        try
        {
            string defaultCode = isAR ? GetDefaultSaleCode() : GetDefaultPurchaseCode();
            if (!String.IsNullOrWhiteSpace(defaultCode))
            {
                return new PostingAccountFallback(defaultCode, isAR ? "default-sale-account" : "default-purchase-account");
            }
        }
        catch
        {
        }

        return new PostingAccountFallback("", "");
    }

    private bool APInvoiceNeedsPostingAccountFallback(IDictionary<string, object> command)
    {
        return !AllArapLinesHavePostingAccounts(command);
    }

    /// <summary>
    /// A non-blank header account under any of the four aliases counts as true for every line.
    /// Otherwise there must be a lines or items array in which each entry has one of the aliases.
    /// For example, [{accNo:"4000"},{}] gives false. A missing array, or an empty one (which
    /// ArapLineObjects returns as null), also gives false.
    /// </summary>
    private static bool AllArapLinesHavePostingAccounts(IDictionary<string, object> command)
    {
        string headerAccount = OptionalAny(command, new[] { "accountNo", "accNo", "glAccount", "postingAccountNo" }, "");
        if (!String.IsNullOrWhiteSpace(headerAccount))
        {
            return true;
        }
        List<IDictionary<string, object>> lines = ArapLineObjects(command);
        if (lines != null)
        {
            foreach (IDictionary<string, object> line in lines)
            {
                string lineAccount = OptionalAny(line, new[] { "accountNo", "accNo", "glAccount", "postingAccountNo" }, "");
                if (String.IsNullOrWhiteSpace(lineAccount))
                {
                    return false;
                }
            }
            return true;
        }
        return false;
    }

    private string FindRecentAPInvoicePostingAccount(string creditorCode)
    {
        return FindRecentArapPostingAccount("APInvoice", "APInvoiceDTL", "CreditorCode", creditorCode);
    }

    /// <summary>
    /// Returns the account of the newest detail row for this party that has a non-blank AccNo.
    /// Newest is ordered by document date, with document number breaking ties. A blank party code,
    /// an empty result or any query error all give "", so the history lookup never stops an invoice
    /// build.
    /// </summary>
    private string FindRecentArapPostingAccount(string headerTable, string detailTable, string partyColumn, string partyCode)
    {
        if (String.IsNullOrWhiteSpace(partyCode))
        {
            return "";
        }

        try
        {
            // The table and column names are literals passed by the callers in this class; only
            // the party code comes from the payload, and it goes through Sql before being placed
            // in the quoted literal.
            string sql =
                "SELECT TOP 1 d.AccNo FROM " + headerTable + " h " +
                "INNER JOIN " + detailTable + " d ON h.DocKey = d.DocKey " +
                "WHERE h." + partyColumn + " = '" + Sql(partyCode) + "' " +
                "AND d.AccNo IS NOT NULL AND LTRIM(RTRIM(d.AccNo)) <> '' " +
                "ORDER BY h.DocDate DESC, h.DocNo DESC";
            DataTable table = QueryDataTable(sql);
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
    /// Runs the AP checks one after another and throws on the first failure. The order is: creditor
    /// exists, journal type set, at least one detail row, then for each row a non-blank account
    /// that also exists in the GL master.
    /// </summary>
    private void ValidateAPInvoicePreSave(object invoice, IDictionary<string, object> command)
    {
        string creditorCode = Required(command, "creditorCode");
        EnsureCreditorExists(creditorCode);

        object journalTypeValue = GetProperty(invoice, "JournalType");
        string journalType = Convert.ToString(journalTypeValue);
        if (String.IsNullOrWhiteSpace(journalType))
        {
            throw new InvalidOperationException("AP invoice journalType is empty. Configure TelroNex AP Invoice default journal type or send journalType.");
        }

        DataTable table = GetProperty(invoice, "APInvoiceDTLTable") as DataTable;
        if (table == null || table.Rows.Count == 0)
        {
            throw new InvalidOperationException("AP invoice requires at least one detail line.");
        }
        foreach (DataRow row in table.Rows)
        {
            // The account is taken from the first non-blank of AccNo, AccountNo or GLAccNo, so the
            // check works whichever of these columns the detail table has.
            string accountNo = FirstTableValue(row, table, "AccNo", "AccountNo", "GLAccNo");
            if (String.IsNullOrWhiteSpace(accountNo))
            {
                throw new InvalidOperationException("AP invoice detail line is missing accountNo/AccNo. The connector tried payload accountNo/accNo/glAccount/postingAccountNo, TelroNex default purchase account, and recent AP invoice history for the same creditor. Send lines[].accountNo or a top-level accountNo if no safe fallback exists.");
            }
            // Each row triggers its own GL lookup, and that lookup loads a fresh account table
            // every time, so the cost grows with the number of rows.
            EnsureGLAccountExists(accountNo);
        }
    }

    /// <summary>
    /// Looks up an existing AP invoice by supplier invoice number together with creditor. The
    /// method is found by reflection with an exact (string, string) signature, and a missing
    /// overload throws MissingMethodException before any lookup runs.
    /// </summary>
    private void EnsureAPInvoiceSupplierInvoiceDoesNotExist(IDictionary<string, object> command)
    {
        string supplierInvoiceNo = Required(command, "supplierInvoiceNo");
        string creditorCode = Required(command, "creditorCode");
        object dataAccess = CreateDataAccess("TelroNex.ARAP.APInvoice.APInvoiceDataAccess");
        MethodInfo getAPInvoice = dataAccess.GetType().GetMethod(
            "GetAPInvoice",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new[] { typeof(string), typeof(string) },
            null);
        if (getAPInvoice == null) throw new MissingMethodException(dataAccess.GetType().FullName, "GetAPInvoice(supplierInvoiceNo, creditorCode)");
        object existing;
        try
        {
            // Only a record-not-found failure counts as "no duplicate"; every other exception is
            // rethrown unchanged.
            existing = Invoke(getAPInvoice, dataAccess, new object[] { supplierInvoiceNo, creditorCode });
        }
        catch (Exception ex)
        {
            // A record-not-found failure means no invoice exists for this supplier invoice number and creditor.
            if (IsArapRecordNotFound(ex))
            {
                return;
            }
            throw;
        }
        // A non-null result is a duplicate, and its document number and key are put into the
        // message so the caller can find the existing record.
        if (existing != null)
        {
            throw new InvalidOperationException("AP invoice already exists for supplierInvoiceNo " + supplierInvoiceNo + " and creditorCode " + creditorCode + ". Existing docNo=" + GetPropertyText(existing, "DocNo") + ", docKey=" + GetPropertyText(existing, "DocKey") + ".");
        }
    }

    /// <summary>
    /// Matches on the exception's full type name, ignoring case. For example, a type whose name
    /// contains "RecordNotFound" matches, whatever its namespace. A null exception gives false.
    /// </summary>
    private static bool IsArapRecordNotFound(Exception ex)
    {
        return ex != null && ex.GetType().FullName.IndexOf("RecordNotFound", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Keeps the original exception as the inner exception and adds the header and line snapshot
    /// from APInvoiceDiagnostics.
    /// </summary>
    private Exception WrapAPInvoiceSaveException(Exception ex, object invoice, IDictionary<string, object> command)
    {
        string diagnostics = APInvoiceDiagnostics(invoice, command);
        return new InvalidOperationException(
            "AP invoice save failed inside TelroNex SDK. The connector built the invoice, but TelroNex returned System.NullReferenceException during UpdateInvoice/SaveAPInvoice. " +
            "Check creditor, posting account, AP invoice journal type, currency, tax settings, and document numbering. " +
            "Diagnostics: " + diagnostics, ex);
    }

    /// <summary>
    /// Builds one text line made of the command keys, the invoice header values, the distinct
    /// posting accounts and a dump of each line. The command values go through Required again, so a
    /// command missing creditorCode or supplierInvoiceNo fails here as well.
    /// </summary>
    private string APInvoiceDiagnostics(object invoice, IDictionary<string, object> command)
    {
        List<string> accounts = new List<string>();
        DataTable table = GetProperty(invoice, "APInvoiceDTLTable") as DataTable;
        if (table != null)
        {
            foreach (DataRow row in table.Rows)
            {
                string accountNo = FirstTableValue(row, table, "AccNo", "AccountNo", "GLAccNo");
                // Accounts are removed as duplicates but kept in row order. For example, rows
                // 5000, 5000 and 5100 give "5000,5100".
                if (!String.IsNullOrWhiteSpace(accountNo) && !accounts.Contains(accountNo))
                {
                    accounts.Add(accountNo);
                }
            }
        }
        return
            "creditorCode=" + Required(command, "creditorCode") +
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
    /// Gives "none" for a missing or empty table. Otherwise each row is numbered from 1 and shown
    /// in braces, for example "#1{AccNo=5000,...}|#2{...}".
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
            index += 1;
            lines.Add("#" + index.ToString(CultureInfo.InvariantCulture) +
              "{AccNo=" + FirstTableValue(row, table, "AccNo", "AccountNo", "GLAccNo") +
              ",Amount=" + TableValue(row, table, "Amount") +
              ",SubTotal=" + TableValue(row, table, "SubTotal") +
              ",NetAmount=" + TableValue(row, table, "NetAmount") +
              ",TaxCode=" + TableValue(row, table, "TaxCode") +
              ",TaxRate=" + TableValue(row, table, "TaxRate") +
              ",TaxableAmt=" + TableValue(row, table, "TaxableAmt") +
              ",ToAccountRate=" + TableValue(row, table, "ToAccountRate") + "}");
        }
        return String.Join("|", lines.ToArray());
    }

    /// <summary>
    /// A null result from GetCreditor is taken as an unknown creditor; an exception from the call
    /// itself passes straight through.
    /// </summary>
    private void EnsureCreditorExists(string creditorCode)
    {
        object dataAccess = CreateDataAccess("TelroNex.ARAP.Creditor.CreditorDataAccess");
        MethodInfo getCreditor = dataAccess.GetType().GetMethod("GetCreditor", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
        if (getCreditor == null) throw new MissingMethodException(dataAccess.GetType().FullName, "GetCreditor(string)");
        object creditor = Invoke(getCreditor, dataAccess, new object[] { creditorCode });
        if (creditor == null)
        {
            throw new InvalidOperationException("AP invoice creditorCode was not found: " + creditorCode);
        }
    }

    /// <summary>
    /// Loads the GL master table from a new inquiry object and searches its AccNo column for the
    /// given text; no match throws.
    /// </summary>
    private void EnsureGLAccountExists(string accNo)
    {
        object dataAccess = CreateDbDataAccess("TelroNex.GL.AccountBalanceInquiry.AccountInquiry");
        DataTable table = GetProperty(dataAccess, "GLMastTable") as DataTable;
        DataRow row = FindRowByText(table, new[] { "AccNo" }, accNo);
        if (row == null)
        {
            throw new InvalidOperationException("AP invoice posting account was not found: " + accNo);
        }
    }

    /// <summary>
    /// Builds a receivable invoice and, when save is false, stops after the update and edit steps.
    /// In that case the result is named "arInvoiceValidation" and saved is false, so the same path
    /// works as a dry run. The result reports totals and detail rows as they stand after
    /// UpdateInvoice.
    /// </summary>
    private IDictionary<string, object> BuildARInvoice(IDictionary<string, object> command, bool save)
    {
        object dataAccess = CreateDataAccess("TelroNex.ARAP.ARInvoice.ARInvoiceDataAccess");
        MethodInfo newARInvoice = dataAccess.GetType().GetMethod("NewARInvoice", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newARInvoice == null) throw new MissingMethodException(dataAccess.GetType().FullName, "NewARInvoice()");
        object invoice = Invoke(newARInvoice, dataAccess, null);

        SetProperty(invoice, "DebtorCode", Required(command, "debtorCode"));
        // A missing docDate defaults to today's date written as invariant yyyy-MM-dd text, so it
        // goes through the same ParseDate as a supplied value.
        SetProperty(invoice, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        // The default journal type is an argument, so GetDefaultARInvoiceJournalType runs even
        // when the payload supplies journalType.
        SetProperty(invoice, "JournalType", Optional(command, "journalType", GetDefaultARInvoiceJournalType()));
        SetPropertyIfCommandValue(invoice, "Description", command, "description");
        SetPropertyIfCommandValue(invoice, "RefNo2", command, "refNo2");
        // The RefNo2 aliases are applied one after another in this order, so when more than one is
        // present the later calls run last.
        SetPropertyIfCommandValue(invoice, "RefNo2", command, "ref2");
        SetPropertyIfCommandValue(invoice, "RefNo2", command, "reference2");
        SetPropertyIfCommandValue(invoice, "RefNo2", command, "refNoTwo");
        SetPropertyIfCommandValue(invoice, "TaxDocNo", command, "taxDocNo");
        // Native master fields are written after the named header fields, and the report they
        // return is added to the result at the end.
        NativeFieldWriteReport nativeWriteReport = ApplyNativeMasterFields(invoice, command);

        // The fallback is resolved before any detail is added, and its account becomes the default
        // for lines that give none.
        PostingAccountFallback accountFallback = ResolveARInvoicePostingAccountFallback(command);
        AddArapInvoiceDetails(invoice, command, accountFallback.AccNo);
        // UpdateInvoice runs after all details exist and before EndEdit, and the totals read into
        // the result come after both calls.
        InvokeNoArg(invoice, "UpdateInvoice");
        InvokeNoArg(invoice, "EndEdit");

        if (save)
        {
            MethodInfo saveARInvoice = dataAccess.GetType().GetMethod("SaveARInvoice", BindingFlags.Instance | BindingFlags.Public, null, new[] { invoice.GetType(), typeof(string), typeof(bool) }, null);
            if (saveARInvoice == null) throw new MissingMethodException(dataAccess.GetType().FullName, "SaveARInvoice(ARInvoiceEntity,string,bool)");
            Invoke(saveARInvoice, dataAccess, new[] { invoice, config.User, false });
        }

        // The fallback account and its source are returned so the caller can see which source
        // filled the lines that had no account.
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", save ? "arInvoice" : "arInvoiceValidation" },
            { "saved", save },
            { "docNo", Convert.ToString(GetProperty(invoice, "DocNo")) },
            { "docKey", Convert.ToString(GetProperty(invoice, "DocKey")) },
            { "debtorCode", Required(command, "debtorCode") },
            { "journalType", Convert.ToString(GetProperty(invoice, "JournalType")) },
            { "postingAccountFallback", accountFallback.AccNo },
            { "postingAccountFallbackSource", accountFallback.Source },
            { "total", Convert.ToString(GetProperty(invoice, "Total")) },
            { "netTotal", Convert.ToString(GetProperty(invoice, "NetTotal")) },
            { "outstanding", Convert.ToString(GetProperty(invoice, "Outstanding")) },
            { "detailCount", GetTableRowCount(invoice, "ARInvoiceDTLTable") }
        };
        AddNativeFieldWriteResult(result, nativeWriteReport, invoice);
        AddLineItems(result, GetProperty(invoice, "ARInvoiceDTLTable") as DataTable);
        return result;
    }

    /// <summary>
    /// Accepts two payload shapes. A lines or items array gives one detail per entry. Without one,
    /// flat suffixed keys describe up to ten lines, and the flat path is used only when no usable
    /// array exists.
    /// </summary>
    private void AddArapInvoiceDetails(object invoice, IDictionary<string, object> command, string defaultAccountCode)
    {
        MethodInfo newDetail = invoice.GetType().GetMethod("NewDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newDetail == null) throw new MissingMethodException(invoice.GetType().FullName, "NewDetail()");

        List<IDictionary<string, object>> lines = ArapLineObjects(command);
        if (lines != null)
        {
            foreach (IDictionary<string, object> line in lines)
            {
                AddArapInvoiceDetail(invoice, newDetail, line, defaultAccountCode, command);
            }
            return;
        }

        for (int index = 1; index <= 10; index++)
        {
            string suffix = index == 1 ? "" : Convert.ToString(index, CultureInfo.InvariantCulture);
            string lineAccountCode = OptionalArapLineAccount(command, suffix, "");
            string lineDescription = Optional(command, "lineDescription" + suffix, "");
            string amount = Optional(command, "amount" + suffix, "");
            if (index > 1 && String.IsNullOrWhiteSpace(lineAccountCode) && String.IsNullOrWhiteSpace(lineDescription) && String.IsNullOrWhiteSpace(amount))
            {
                continue;
            }
            object detail = Invoke(newDetail, invoice, null);
            // An empty line account takes the resolved fallback, which may itself be empty;
            // ValidateAPInvoicePreSave is where a blank account is rejected.
            SetProperty(detail, "AccNo", String.IsNullOrEmpty(lineAccountCode) ? defaultAccountCode : lineAccountCode);
            SetPropertyIfCommandValueIfExists(detail, "Description", command, "lineDescription" + suffix);
            SetPropertyIfCommandValueIfExists(detail, "TaxCode", command, "taxCode" + suffix);
            SetArapDetailCommandValueIfExists(detail, "DeptNo", command, "deptNo" + suffix, "departmentNo" + suffix, "department" + suffix);
            SetArapDetailCommandValueIfExists(detail, "ProjNo", command, "projNo" + suffix, "projectNo" + suffix, "project" + suffix);
            // Header project and department fill only the fields the suffixed keys left blank, so
            // line values win.
            ApplyArapInvoiceDetailFallbacks(detail, command);
            decimal lineAmount = ParseDecimal(String.IsNullOrEmpty(amount) ? "1" : amount);
            SetProperty(detail, "Amount", lineAmount);
            SetPropertyIfExists(detail, "TaxableAmt", lineAmount);
            // In the flat shape the whole command is passed for native detail fields, so each
            // detail receives the same native values.
            ApplyNativeDetailFields(detail, command);
            InvokeNoArg(detail, "EndEdit");
        }
    }

    /// <summary>
    /// Builds one detail from a line object. The account falls back to the resolved default, and
    /// the amount is the first of amount, netAmount, subtotal or subTotal, else 1. Header project
    /// and department are used only after the line's own values, and Amount and TaxableAmt are set
    /// after TaxAmt and the UDF values.
    /// </summary>
    private void AddArapInvoiceDetail(object invoice, MethodInfo newDetail, IDictionary<string, object> line, string defaultAccountCode, IDictionary<string, object> invoiceCommand)
    {
        string lineAccountCode = OptionalAny(line, new[] { "accountNo", "accNo", "glAccount", "postingAccountNo" }, defaultAccountCode);
        decimal lineAmount = ParseDecimal(LineOptional(line, "1", new[] { "amount", "netAmount", "subtotal", "subTotal" }));
        object detail = Invoke(newDetail, invoice, null);
        SetProperty(detail, "AccNo", lineAccountCode);
        SetPropertyIfLineValueIfExists(detail, "Description", line, new[] { "description", "lineDescription" });
        SetPropertyIfLineValueIfExists(detail, "TaxCode", line, new[] { "taxCode", "taxType" });
        SetPropertyIfLineValueIfExists(detail, "DeptNo", line, new[] { "deptNo", "departmentNo", "department" });
        SetPropertyIfLineValueIfExists(detail, "ProjNo", line, new[] { "projNo", "projectNo", "project" });
        ApplyArapInvoiceDetailFallbacks(detail, invoiceCommand);
        SetPropertyIfLineValueIfExists(detail, "TaxAmt", line, new[] { "taxAmount", "taxAmt" });
        // The helper's name says it throws, so a bad UDF on any line stops the whole build before
        // EndEdit.
        ApplyObjectUdfValuesOrThrow(detail, line, "AR/AP invoice detail");
        SetProperty(detail, "Amount", lineAmount);
        SetPropertyIfExists(detail, "TaxableAmt", lineAmount);
        ApplyNativeDetailFields(detail, line);
        InvokeNoArg(detail, "EndEdit");
    }

    /// <summary>
    /// Fills ProjNo and DeptNo only when the detail's current value is blank, using the
    /// invoice-level aliases. A null command leaves the detail unchanged.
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
    /// Uses the first alias whose value is non-blank and ignores the rest. For example, a blank
    /// deptNo with departmentNo "D1" writes "D1", and any department value after it is ignored.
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
    /// Reads "lines" first and looks at "items" only when lines is missing or null. An empty lines
    /// array therefore hides items. The method returns null for a missing or empty array, and
    /// throws FormatException for a string, a non-enumerable value or any entry that is not an
    /// object.
    /// </summary>
    private static List<IDictionary<string, object>> ArapLineObjects(IDictionary<string, object> command)
    {
        object raw;
        if (!command.TryGetValue("lines", out raw) || raw == null)
        {
            if (!command.TryGetValue("items", out raw) || raw == null)
            {
                return null;
            }
        }

        // A string is itself enumerable as characters, so it has to be rejected before the
        // IEnumerable test.
        if (raw is String)
        {
            throw new FormatException("AR/AP lines must be an array.");
        }
        IEnumerable enumerable = raw as IEnumerable;
        if (enumerable == null)
        {
            throw new FormatException("AR/AP lines must be an array.");
        }

        List<IDictionary<string, object>> result = new List<IDictionary<string, object>>();
        foreach (object item in enumerable)
        {
            IDictionary<string, object> line = item as IDictionary<string, object>;
            if (line == null)
            {
                throw new FormatException("Each AR/AP line must be an object.");
            }
            result.Add(line);
        }
        // An empty array becomes null, so callers treat it exactly like a missing array and use
        // the flat-field path instead.
        return result.Count == 0 ? null : result;
    }

    /// <summary>
    /// An empty suffix reads the plain aliases; suffix "2" reads accountNo2, accNo2, glAccount2 and
    /// postingAccountNo2, in that order.
    /// </summary>
    private static string OptionalArapLineAccount(IDictionary<string, object> command, string suffix, string fallback)
    {
        if (String.IsNullOrEmpty(suffix))
        {
            return OptionalAny(command, new[] { "accountNo", "accNo", "glAccount", "postingAccountNo" }, fallback);
        }
        return OptionalAny(command, new[] { "accountNo" + suffix, "accNo" + suffix, "glAccount" + suffix, "postingAccountNo" + suffix }, fallback);
    }

    /// <summary>
    /// Builds a credit or debit style note, whose type names, method names and field names all come
    /// from the spec chosen by kind. It adds journal type handling and knock-offs to the invoice
    /// steps, and the result also reports knock-off and refund amounts.
    /// </summary>
    private IDictionary<string, object> BuildArapNote(IDictionary<string, object> command, bool save, ArapNoteKind kind)
    {
        ArapNoteSpec spec = ArapNoteSpec.For(kind);
        object dataAccess = CreateDataAccess(spec.DataAccessType);
        MethodInfo newMethod = dataAccess.GetType().GetMethod(spec.NewMethod, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newMethod == null) throw new MissingMethodException(dataAccess.GetType().FullName, spec.NewMethod + "()");
        object note = Invoke(newMethod, dataAccess, null);

        SetProperty(note, spec.PartyProperty, Required(command, spec.PartyCommandName));
        SetProperty(note, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValue(note, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(note, "Ref", command, "ref");
        SetPropertyIfCommandValue(note, "Description", command, "description");
        SetPropertyIfCommandValue(note, "Reason", command, "reason");
        SetPropertyIfCommandValue(note, spec.ExternalDocProperty, command, spec.ExternalDocCommandName);
        SetPropertyIfCommandValue(note, spec.SourceInvoiceProperty, command, spec.SourceInvoiceCommandName);
        // The journal type step is told whether the spec is payable, so AP and AR notes can use
        // different journal defaults.
        ApplyJournalType(note, command, spec.IsAP);
        NativeFieldWriteReport nativeWriteReport = ApplyNativeMasterFields(note, command);
        // NewDetail is looked up before the fallback is resolved, so a missing method fails before
        // any default or history lookup runs.
        MethodInfo addDetail = note.GetType().GetMethod("NewDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addDetail == null) throw new MissingMethodException(note.GetType().FullName, "NewDetail()");
        PostingAccountFallback accountFallback = ResolveArapNotePostingAccountFallback(command, spec);
        AddArapNoteDetails(note, addDetail, command, spec, accountFallback.AccNo);
        // Knock-offs are applied after the details and before the update method. The flag passed
        // is the inverse of IsAP, so it is true for receivable notes.
        List<object> knockOffs = ApplyKnockOffs(note, command, !spec.IsAP);
        InvokeNoArg(note, spec.UpdateMethod);
        InvokeNoArg(note, "EndEdit");

        if (save)
        {
            // The save overload is found by the note's runtime type plus (string, bool), and
            // config.User is passed as the string.
            MethodInfo saveMethod = dataAccess.GetType().GetMethod(spec.SaveMethod, BindingFlags.Instance | BindingFlags.Public, null, new[] { note.GetType(), typeof(string), typeof(bool) }, null);
            if (saveMethod == null) throw new MissingMethodException(dataAccess.GetType().FullName, spec.SaveMethod + "(" + note.GetType().Name + ",string,bool)");
            Invoke(saveMethod, dataAccess, new[] { note, config.User, false });
        }

        // The party value is stored under the spec's command key, so the result key matches the
        // input, for example debtorCode or creditorCode.
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", save ? spec.ResultName : spec.ResultName + "Validation" },
            { "saved", save },
            { "docNo", Convert.ToString(GetProperty(note, "DocNo")) },
            { "docKey", Convert.ToString(GetProperty(note, "DocKey")) },
            { spec.PartyCommandName, Required(command, spec.PartyCommandName) },
            { "journalType", Convert.ToString(GetProperty(note, "JournalType")) },
            { "postingAccountFallback", accountFallback.AccNo },
            { "postingAccountFallbackSource", accountFallback.Source },
            { "total", Convert.ToString(GetProperty(note, "Total")) },
            { "netTotal", Convert.ToString(GetProperty(note, "NetTotal")) },
            { "knockOffAmt", Convert.ToString(GetProperty(note, "KnockOffAmt")) },
            { "refundAmt", Convert.ToString(GetProperty(note, "RefundAmt")) },
            { "knockOffCount", knockOffs.Count },
            { "knockOffAppliedCount", CountAppliedKnockOffs(knockOffs) },
            { "knockOffs", knockOffs.ToArray() },
            { "detailCount", GetTableRowCount(note, spec.DetailTableProperty) }
        };
        AddNativeFieldWriteResult(result, nativeWriteReport, note);
        AddLineItems(result, GetProperty(note, spec.DetailTableProperty) as DataTable);
        return result;
    }
}
