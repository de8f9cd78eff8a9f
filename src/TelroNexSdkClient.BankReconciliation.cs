/*
 * Drives accounting documents from command dictionaries through reflection over the TelroNex SDK
 * objects. Cash book lines and payments are patched in one of several modes. Journals are checked
 * for balance, and results for journals, cash books and bank reconciliations are built as
 * string-keyed dictionaries. For bank reconciliations, the requested transaction keys or rows are
 * matched against the detail table's Tick column and totalled. The reconciliation is then either
 * returned as an unsaved draft or given the actual statement balance and saved through
 * Save(decimal,bool).
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Returns how many input lines were processed in the chosen mode, not how many details the
    /// cash book holds afterwards. Mode names are compared exactly, so "Replace" or "APPEND" fall
    /// through to the exception.
    /// </summary>
    private int ApplyGLCashBookLinePatch(object cashBook, List<IDictionary<string, object>> lines, string mode)
    {
        int count = 0;
        // Replace clears every existing detail before adding, so the cash book ends with only the
        // supplied lines; an empty list leaves it with no details.
        if (mode == "replace")
        {
            InvokeNoArg(cashBook, "ClearDetails");
            foreach (IDictionary<string, object> line in lines)
            {
                // The account number is required for adding a line, while the amount is read from
                // whichever of the listed amount keys LineDecimal accepts.
                string accNo = CashBookLineRequired(line, new string[] { "accNo", "accountNo" });
                AddGLCashBookDetail(cashBook, line, accNo, LineDecimal(line, new string[] { "amount", "lineAmount", "taxableAmount", "taxableAmt" }));
                count++;
            }
        }
        else if (mode == "append" || mode == "add")
        {
            foreach (IDictionary<string, object> line in lines)
            {
                string accNo = CashBookLineRequired(line, new string[] { "accNo", "accountNo" });
                AddGLCashBookDetail(cashBook, line, accNo, LineDecimal(line, new string[] { "amount", "lineAmount", "taxableAmount", "taxableAmt" }));
                count++;
            }
        }
        else if (mode == "update" || mode == "edit")
        {
            // Update edits an existing detail located by EditGenericDetail from the line's own
            // values, then overwrites only the fields the line supplies.
            foreach (IDictionary<string, object> line in lines)
            {
                ApplyGLCashBookDetailValues(EditGenericDetail(cashBook, line, "cash book detail"), line);
                count++;
            }
        }
        else if (mode == "delete" || mode == "remove")
        {
            // Deletions go through InDeleteOrder rather than the input order, and each one is
            // counted even when several lines are supplied.
            foreach (IDictionary<string, object> line in InDeleteOrder(lines))
            {
                DeleteGenericDetail(cashBook, line, "cash book detail");
                count++;
            }
        }
        else
        {
            throw new InvalidOperationException("Unsupported cash book detailMode: " + mode);
        }
        return count;
    }

    /// <summary>
    /// Payment rows support only replace and append. Update and delete raise an error whose message
    /// points callers to resending the full payment set with replace.
    /// </summary>
    private int ApplyGLCashBookPaymentPatch(object cashBook, List<IDictionary<string, object>> payments, string mode)
    {
        int count = 0;
        if (mode == "replace")
        {
            // Clearing payment details first is what makes replace a full resave of the payment
            // rows.
            InvokeNoArg(cashBook, "ClearPaymentDetails");
            foreach (IDictionary<string, object> payment in payments)
            {
                // The payment amount is looked up under paymentAmount, paymentAmt or amount, so a
                // payment row can reuse the plain amount key.
                AddGLCashBookPaymentDetail(cashBook, payment, LineDecimal(payment, new string[] { "paymentAmount", "paymentAmt", "amount" }));
                count++;
            }
        }
        else if (mode == "append" || mode == "add")
        {
            foreach (IDictionary<string, object> payment in payments)
            {
                AddGLCashBookPaymentDetail(cashBook, payment, LineDecimal(payment, new string[] { "paymentAmount", "paymentAmt", "amount" }));
                count++;
            }
        }
        else
        {
            throw new InvalidOperationException("Cash book payment detail edit currently supports replace or append. Use paymentLines with detailMode replace to resave payment rows.");
        }
        return count;
    }

    /// <summary>
    /// Adds one empty detail through the document's public parameterless AddDetail and returns it
    /// for the caller to fill. A document type without that overload fails fast with
    /// MissingMethodException instead of a null detail.
    /// </summary>
    private object AddGLGenericDetail(object document)
    {
        MethodInfo addDetail = document.GetType().GetMethod("AddDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addDetail == null)
        {
            throw new MissingMethodException(document.GetType().FullName, "AddDetail()");
        }
        return Invoke(addDetail, document, null);
    }

    /// <summary>
    /// Writes only the fields present in the line, so an update with just a description leaves the
    /// account, tax code and amount of the detail untouched.
    /// </summary>
    private static void ApplyGLCashBookDetailValues(object detail, IDictionary<string, object> line)
    {
        SetPropertyIfLineValueIfExists(detail, "AccNo", line, new string[] { "accNo", "accountNo" });
        SetPropertyIfLineValueIfExists(detail, "Description", line, new string[] { "description", "lineDescription" });
        SetPropertyIfLineValueIfExists(detail, "FurtherDescription", line, new string[] { "furtherDescription", "desc2" });
        SetPropertyIfLineValueIfExists(detail, "ProjNo", line, new string[] { "projNo", "projectNo" });
        SetPropertyIfLineValueIfExists(detail, "DeptNo", line, new string[] { "deptNo", "departmentNo" });
        SetPropertyIfLineValueIfExists(detail, "SalesAgent", line, new string[] { "salesAgent" });
        SetPropertyIfLineValueIfExists(detail, "TaxCode", line, new string[] { "taxCode" });
        SetPropertyIfLineValueIfExists(detail, "TaxRefNo", line, new string[] { "taxRefNo" });
        // The amount is written only when one of the amount keys is present, and the same value
        // goes to both TaxableAmount and Amount. For example, an amount of 250 sets both
        // properties to 250, whichever of them the detail type has.
        if (HasLine(line, new string[] { "amount", "lineAmount", "taxableAmount", "taxableAmt" }))
        {
            decimal amount = LineDecimal(line, new string[] { "amount", "lineAmount", "taxableAmount", "taxableAmt" });
            SetPropertyIfExists(detail, "TaxableAmount", amount);
            SetPropertyIfExists(detail, "Amount", amount);
        }
        // Native fields are applied after the named ones, and EndEdit runs last so that every
        // value is committed in one edit.
        ApplyNativeDetailFields(detail, line);
        InvokeNoArgIfExists(detail, "EndEdit");
    }

    /// <summary>
    /// Rejects a journal whose totals differ before the SDK's own Validate runs. For example,
    /// TotalDR "100.00" against TotalCR "99.50" throws with both figures. If either total is
    /// missing or does not parse, the balance check is skipped and only Validate decides.
    /// </summary>
    private static void ValidateJournalBalance(object journal)
    {
        string totalDebitText = GetPropertyText(journal, "TotalDR");
        string totalCreditText = GetPropertyText(journal, "TotalCR");
        decimal totalDebit;
        decimal totalCredit;
        // NumberStyles.Any with the invariant culture accepts thousands separators and currency
        // symbols, so "1,000.50" parses as 1000.50.
        if (decimal.TryParse(totalDebitText, NumberStyles.Any, CultureInfo.InvariantCulture, out totalDebit)
            && decimal.TryParse(totalCreditText, NumberStyles.Any, CultureInfo.InvariantCulture, out totalCredit)
            && totalDebit != totalCredit)
        {
            throw new InvalidOperationException("Journal entry is not balanced. Total debit " + totalDebit.ToString(CultureInfo.InvariantCulture) + " does not equal total credit " + totalCredit.ToString(CultureInfo.InvariantCulture) + ".");
        }
        ValidateIfAvailable(journal, "TelroNex journal entry validation returned false.");
    }

    /// <summary>
    /// Calls a public parameterless Validate when the document type has one and treats only a
    /// boolean false as failure. A missing method or a non-bool result passes silently.
    /// </summary>
    private static void ValidateIfAvailable(object document, string falseMessage)
    {
        MethodInfo validate = document.GetType().GetMethod("Validate", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (validate == null)
        {
            return;
        }
        object result = validate.Invoke(document, null);
        if (result is bool && !(bool)result)
        {
            throw new InvalidOperationException(falseMessage);
        }
    }

    /// <summary>
    /// Any one of these keys marks the command as touching lines or amounts rather than header
    /// fields only. Presence alone counts, so a key sent with a null value still triggers detail
    /// handling.
    /// </summary>
    private static bool HasGLDetailEditRequest(IDictionary<string, object> command)
    {
        return Has(command, "lines")
            || Has(command, "items")
            || Has(command, "detailMode")
            || Has(command, "debit")
            || Has(command, "credit")
            || Has(command, "amount")
            || Has(command, "accNo")
            || Has(command, "accountNo");
    }

    /// <summary>
    /// Extends the general line keys with the payment keys, so a cash book command carrying only
    /// paymentMethod is still treated as a detail edit.
    /// </summary>
    private static bool HasGLCashBookDetailEditRequest(IDictionary<string, object> command)
    {
        return HasGLDetailEditRequest(command)
            || Has(command, "payments")
            || Has(command, "paymentLines")
            || Has(command, "paymentAmount")
            || Has(command, "paymentMethod");
    }

    /// <summary>
    /// Returns a refusal result with ok false and editBlocked true instead of throwing. The caller
    /// receives a normal response naming the operation and the suggested alternative.
    /// </summary>
    private static IDictionary<string, object> GLHeaderUpdateBlocked(string name)
    {
        return new Dictionary<string, object>
        {
            { "ok", false },
            { "editBlocked", true },
            { "name", name },
            { "message", "Line/detail update is not enabled for this TelroNex document yet. Send only header/simple fields, or create a reversing/correcting entry." },
            { "suggestedAction", "header-only update or reversal/correcting document" }
        };
    }

    /// <summary>
    /// Sets only the header properties whose command key is present. Fields that are left out keep
    /// their current values on an edited cash book.
    /// </summary>
    private static void ApplyGLCashBookHeaderFields(object cashBook, IDictionary<string, object> command)
    {
        SetPropertyIfCommandValueIfExists(cashBook, "DocDate", command, "docDate");
        SetPropertyIfCommandValueIfExists(cashBook, "TaxDate", command, "taxDate");
        SetPropertyIfCommandValueIfExists(cashBook, "Description", command, "description");
        SetPropertyIfCommandValueIfExists(cashBook, "Note", command, "note");
        SetPropertyIfCommandValueIfExists(cashBook, "CurrencyCode", command, "currencyCode");
        SetPropertyIfCommandValueIfExists(cashBook, "CurrencyRate", command, "currencyRate");
        SetPropertyIfCommandValueIfExists(cashBook, "ToTaxCurrencyRate", command, "toTaxCurrencyRate");
        SetPropertyIfCommandValueIfExists(cashBook, "DealWith", command, "dealWith");
        SetPropertyIfCommandValueIfExists(cashBook, "TaxEntityID", command, "taxEntityID");
        // Both spellings of the tax entity key are accepted. When both are sent, the taxEntityId
        // write runs second.
        SetPropertyIfCommandValueIfExists(cashBook, "TaxEntityID", command, "taxEntityId");
        SetPropertyIfCommandValueIfExists(cashBook, "PayTo", command, "payTo");
        SetPropertyIfCommandValueIfExists(cashBook, "ReceiveFrom", command, "receiveFrom");
        SetPropertyIfCommandValueIfExists(cashBook, "PostDetailDesc", command, "postDetailDesc");
    }

    /// <summary>
    /// Every header value is turned into a string. DocDate is formatted with the invariant culture
    /// so the text does not depend on the server's locale.
    /// </summary>
    private static IDictionary<string, object> JournalEntryResult(string name, object journal, string source)
    {
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", name },
            { "docNo", Convert.ToString(GetProperty(journal, "DocNo")) },
            { "docKey", Convert.ToString(GetProperty(journal, "DocKey")) },
            { "docDate", Convert.ToString(GetProperty(journal, "DocDate"), CultureInfo.InvariantCulture) },
            { "description", Convert.ToString(GetProperty(journal, "Description")) },
            { "journalType", Convert.ToString(GetProperty(journal, "JournalType")) },
            { "totalDR", Convert.ToString(GetProperty(journal, "TotalDR")) },
            { "totalCR", Convert.ToString(GetProperty(journal, "TotalCR")) },
            { "detailCount", Convert.ToString(GetProperty(journal, "DetailCount")) },
            { "source", source }
        };
        // Only the first master row is copied into data. A missing or empty master table leaves
        // the data key out of the result.
        DataTable masterTable = GetProperty(journal, "DataTableMaster") as DataTable;
        if (masterTable != null && masterTable.Rows.Count > 0)
        {
            result["data"] = RowObject(masterTable.Rows[0]);
        }
        // Journal lines come from FindDetailTable, whereas the cash book result below reads
        // DataTableDetail directly.
        AddLineItems(result, FindDetailTable(journal));
        return result;
    }

    private static IDictionary<string, object> GLCashBookEntryResult(string name, object cashBook, string source)
    {
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", name },
            { "docNo", Convert.ToString(GetProperty(cashBook, "DocNo")) },
            { "docKey", Convert.ToString(GetProperty(cashBook, "DocKey")) },
            { "docDate", Convert.ToString(GetProperty(cashBook, "DocDate"), CultureInfo.InvariantCulture) },
            { "description", Convert.ToString(GetProperty(cashBook, "Description")) },
            { "dealWith", Convert.ToString(GetProperty(cashBook, "DealWith")) },
            { "taxEntityID", Convert.ToString(GetProperty(cashBook, "TaxEntityID")) },
            { "total", Convert.ToString(GetProperty(cashBook, "Total")) },
            { "tax", Convert.ToString(GetProperty(cashBook, "Tax")) },
            { "netTotal", Convert.ToString(GetProperty(cashBook, "NetTotal")) },
            { "totalPayment", Convert.ToString(GetProperty(cashBook, "TotalPayment")) },
            { "detailCount", Convert.ToString(GetProperty(cashBook, "DetailCount")) },
            { "paymentCount", Convert.ToString(GetProperty(cashBook, "PaymentCount")) },
            { "source", source }
        };
        DataTable masterTable = GetProperty(cashBook, "DataTableMaster") as DataTable;
        if (masterTable != null && masterTable.Rows.Count > 0)
        {
            result["data"] = RowObject(masterTable.Rows[0]);
        }
        // Detail rows go under the standard line items, and payment rows are added separately
        // under paymentLines, so the two sets stay apart in the result.
        AddLineItems(result, GetProperty(cashBook, "DataTableDetail") as DataTable);
        AddNamedTableItems(result, "paymentLines", GetProperty(cashBook, "DataTablePayment") as DataTable);
        return result;
    }

    /// <summary>
    /// Opens a new reconciliation for the account and date through BankReconCommand.AddNew but
    /// never calls Save. Callers can preview the uncleared rows and the effect of a selection
    /// without writing anything.
    /// </summary>
    private IDictionary<string, object> BuildGLBankReconciliationDraft(IDictionary<string, object> command, string resultName)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.BankRecon.BankReconCommand");
        object reconCommand = CreateTelroNexCommand(commandType);
        // The account is accepted as accNo, accountNo or bankAccNo, and the date as reconDate,
        // bankStatementDate or date. The first key present is used.
        string accNo = RequiredAny(command, new string[] { "accNo", "accountNo", "bankAccNo" });
        DateTime reconDate = ParseDate(RequiredAny(command, new string[] { "reconDate", "bankStatementDate", "date" }));
        MethodInfo addNew = commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string), typeof(DateTime) }, null);
        if (addNew == null)
        {
            throw new MissingMethodException(commandType.FullName, "AddNew(string,DateTime)");
        }
        object bankRecon = Invoke(addNew, reconCommand, new object[] { accNo, reconDate });
        BankReconSelectionSummary selectionSummary = null;
        // Selections are applied only when one of the selection keys is present. A plain draft
        // request therefore never fails on an empty selection.
        if (HasGLBankReconciliationSelection(command))
        {
            selectionSummary = ApplyGLBankReconciliationSelections(bankRecon, command);
        }
        IDictionary<string, object> result = GLBankReconciliationResult(resultName, bankRecon, accNo, reconDate, "TelroNex.GL.BankRecon.BankReconCommand.AddNew");
        result["saved"] = false;
        result["operationUsed"] = "BankReconCommand.AddNew";
        // The statement balance is optional here and is only echoed back. actualBalanceNotSaved
        // marks that it was not written into the reconciliation.
        string actualBalance = OptionalAny(command, new string[] { "actualBalance", "bankStatementBalance" }, "");
        if (!string.IsNullOrWhiteSpace(actualBalance))
        {
            result["actualBalance"] = ParseDecimal(actualBalance).ToString(CultureInfo.InvariantCulture);
            result["actualBalanceNotSaved"] = true;
        }
        if (selectionSummary != null)
        {
            AddGLBankReconciliationSelectionResult(result, selectionSummary);
        }
        return result;
    }

    /// <summary>
    /// Opens the reconciliation with Edit or AddNew, marks the selected rows, writes the actual
    /// statement balance and native master fields, then saves. The steps run in that order, so the
    /// ticks and the balance are already in place when Save runs.
    /// </summary>
    private IDictionary<string, object> SaveGLBankReconciliation(IDictionary<string, object> command, bool edit)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.BankRecon.BankReconCommand");
        object reconCommand = CreateTelroNexCommand(commandType);
        string accNo = RequiredAny(command, new string[] { "accNo", "accountNo", "bankAccNo" });
        DateTime reconDate = ParseDate(RequiredAny(command, new string[] { "reconDate", "bankStatementDate", "date" }));
        // Saving needs the statement balance, unlike the draft path. It is parsed up front so a
        // bad value fails before any SDK call.
        decimal actualBalance = ParseDecimal(RequiredAny(command, new string[] { "actualBalance", "bankStatementBalance" }));
        string methodName = edit ? "Edit" : "AddNew";
        MethodInfo openMethod = commandType.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string), typeof(DateTime) }, null);
        if (openMethod == null)
        {
            throw new MissingMethodException(commandType.FullName, methodName + "(string,DateTime)");
        }
        object bankRecon = Invoke(openMethod, reconCommand, new object[] { accNo, reconDate });
        // A null result means the command found nothing for this account and date. The error names
        // both, with the date formatted as yyyy-MM-dd.
        if (bankRecon == null)
        {
            throw new InvalidOperationException("Bank reconciliation was not found for " + accNo + " on " + reconDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".");
        }
        // This call runs whether or not selection keys were sent. A save with no selection throws
        // unless allowEmptySelection is true.
        BankReconSelectionSummary selectionSummary = ApplyGLBankReconciliationSelections(bankRecon, command);
        SetGLBankReconciliationActualBalance(bankRecon, actualBalance);
        NativeFieldWriteReport nativeReport = ApplyNativeMasterFields(bankRecon, command);
        MethodInfo save = bankRecon.GetType().GetMethod("Save", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(decimal), typeof(bool) }, null);
        if (save == null)
        {
            throw new MissingMethodException(bankRecon.GetType().FullName, "Save(decimal,bool)");
        }
        // The same parsed balance is passed to Save as well as written into the recon table,
        // together with true for the second parameter.
        Invoke(save, bankRecon, new object[] { actualBalance, true });
        string source = edit
            ? "TelroNex.GL.BankRecon.BankReconCommand.Edit + BankReconCommand.Save"
            : "TelroNex.GL.BankRecon.BankReconCommand.AddNew + BankReconCommand.Save";
        IDictionary<string, object> result = GLBankReconciliationResult(edit ? "glBankReconciliationUpdate" : "glBankReconciliation", bankRecon, accNo, reconDate, source);
        AddNativeFieldWriteResult(result, nativeReport, bankRecon);
        result["saved"] = true;
        result["operationUsed"] = edit ? "BankReconCommand.Edit + BankReconCommand.Save" : "BankReconCommand.AddNew + BankReconCommand.Save";
        result["actualBalance"] = actualBalance.ToString(CultureInfo.InvariantCulture);
        AddGLBankReconciliationSelectionResult(result, selectionSummary);
        return result;
    }

    /// <summary>
    /// Checks key presence only. An empty list under any of these keys still counts as a selection
    /// request and then goes through the empty-selection rules.
    /// </summary>
    private static bool HasGLBankReconciliationSelection(IDictionary<string, object> command)
    {
        return command.ContainsKey("selectedBankTransKeys")
            || command.ContainsKey("bankTransKeys")
            || command.ContainsKey("clearedBankTransKeys")
            || command.ContainsKey("lines")
            || command.ContainsKey("clearedRows");
    }

    /// <summary>
    /// Clears the Tick on every detail row, then ticks each row that any selection matches. The
    /// saved reconciliation therefore reflects exactly the requested rows and none ticked earlier.
    /// Any selection that matches no row fails the whole call.
    /// </summary>
    private static BankReconSelectionSummary ApplyGLBankReconciliationSelections(object bankRecon, IDictionary<string, object> command)
    {
        List<BankReconSelection> selections = GLBankReconciliationSelections(command);
        bool allowEmptySelection = ParseBool(Optional(command, "allowEmptySelection", "false"), false);
        if (selections.Count == 0 && !allowEmptySelection)
        {
            throw new InvalidOperationException("selectedBankTransKeys, native Details, normalized lines, or clearedRows is required for saving bank reconciliation. Use list-gl-bank-reconciliation-uncleared first, then pass the selected BankTransKey values.");
        }
        DataTable detailTable = GetProperty(bankRecon, "DataTableDetail") as DataTable;
        if (detailTable == null)
        {
            throw new InvalidOperationException("TelroNex BankRecon detail table is not available.");
        }
        // The Tick column is the only marker used for selection, so a detail table without it
        // cannot be reconciled here.
        if (!detailTable.Columns.Contains("Tick"))
        {
            throw new InvalidOperationException("TelroNex BankRecon detail table does not contain Tick column.");
        }
        foreach (DataRow row in detailTable.Rows)
        {
            SetBankReconRowTick(row, false);
        }
        List<DataRow> selectedRows = new List<DataRow>();
        // Matches are tracked by each selection's Display text, ignoring case. Two selections with
        // the same Display text are satisfied by one match.
        HashSet<string> matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (BankReconSelection selection in selections)
        {
            foreach (DataRow row in detailTable.Rows)
            {
                if (!selection.Matches(row))
                {
                    continue;
                }
                SetBankReconRowTick(row, true);
                // A row matched by several selections is added once, so the count and payment
                // total do not double up.
                if (!selectedRows.Contains(row))
                {
                    selectedRows.Add(row);
                }
                matched.Add(selection.Display);
            }
        }
        List<string> missing = new List<string>();
        foreach (BankReconSelection selection in selections)
        {
            if (!matched.Contains(selection.Display))
            {
                missing.Add(selection.Display);
            }
        }
        if (missing.Count > 0)
        {
            throw new InvalidOperationException("Selected bank reconciliation rows were not found in TelroNex detail table: " + string.Join(", ", missing.ToArray()));
        }
        // This second check catches the case where selections existed but matched nothing. Usually
        // the missing-row error fires first, so it matters mainly when the selection list itself
        // was empty.
        if (selectedRows.Count == 0 && !allowEmptySelection)
        {
            throw new InvalidOperationException("No bank reconciliation rows were selected. Use allowEmptySelection=true only when intentionally saving a zero-row reconciliation.");
        }
        // The payment total adds PaymentAmt over the selected rows only. For example, rows of
        // 120.50 and 79.50 give 200.00, while a row without a readable PaymentAmt adds 0.
        decimal paymentTotal = 0m;
        List<object> rows = new List<object>();
        foreach (DataRow row in selectedRows)
        {
            paymentTotal += RowDecimal(row, "PaymentAmt");
            rows.Add(RowObject(row));
        }
        return new BankReconSelectionSummary(selectedRows.Count, paymentTotal, rows.ToArray());
    }

    /// <summary>
    /// Key selections from all three key lists are combined. Row selections come from clearedRows
    /// when that is a list, and only otherwise from lines, so the two are never merged.
    /// </summary>
    private static List<BankReconSelection> GLBankReconciliationSelections(IDictionary<string, object> command)
    {
        List<BankReconSelection> selections = new List<BankReconSelection>();
        AddBankReconKeySelections(selections, CommandValue(command, "selectedBankTransKeys"));
        AddBankReconKeySelections(selections, CommandValue(command, "bankTransKeys"));
        AddBankReconKeySelections(selections, CommandValue(command, "clearedBankTransKeys"));
        IEnumerable<object> rows = CommandValue(command, "clearedRows") as IEnumerable<object>;
        if (rows == null)
        {
            rows = CommandValue(command, "lines") as IEnumerable<object>;
        }
        if (rows != null)
        {
            foreach (object item in rows)
            {
                IDictionary<string, object> row = item as IDictionary<string, object>;
                if (row == null)
                {
                    // A non-object entry rejects the whole request instead of being skipped.
                    throw new FormatException("Each native Details, normalized lines, or clearedRows item must be an object.");
                }
                selections.Add(BankReconSelection.From(row));
            }
        }
        return selections;
    }

    /// <summary>
    /// Accepts either a list of keys or one comma-separated string. A string is not an IEnumerable
    /// of object, so it always takes the split branch.
    /// </summary>
    private static void AddBankReconKeySelections(List<BankReconSelection> selections, object raw)
    {
        if (raw == null)
        {
            return;
        }
        IEnumerable<object> values = raw as IEnumerable<object>;
        if (values != null)
        {
            foreach (object value in values)
            {
                string key = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    selections.Add(BankReconSelection.FromBankTransKey(key));
                }
            }
        }
        else
        {
            string text = Convert.ToString(raw, CultureInfo.InvariantCulture);
            // Splitting "101, 102,,103" with empty entries removed gives "101", " 102" and "103".
            // These are trimmed into three keys, and parts made only of whitespace are skipped.
            foreach (string part in text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!string.IsNullOrWhiteSpace(part))
                {
                    selections.Add(BankReconSelection.FromBankTransKey(part.Trim()));
                }
            }
        }
    }

    /// <summary>
    /// Returns null both for a missing key and for a key stored with a null value, so callers treat
    /// the two the same way.
    /// </summary>
    private static object CommandValue(IDictionary<string, object> command, string key)
    {
        object value;
        return command.TryGetValue(key, out value) ? value : null;
    }

    /// <summary>
    /// A boolean Tick column gets true or false, and any other column type gets the text "T" or
    /// "F".
    /// </summary>
    private static void SetBankReconRowTick(DataRow row, bool selected)
    {
        DataColumn tickColumn = row.Table.Columns["Tick"];
        if (tickColumn.DataType == typeof(bool))
        {
            row[tickColumn] = selected;
        }
        else
        {
            row[tickColumn] = selected ? "T" : "F";
        }
    }

    /// <summary>
    /// Writes the balance into the first recon row only, and does nothing when that table, its rows
    /// or the ActualBankStatementBalance column are absent. The value is converted to the column's
    /// own type before assignment.
    /// </summary>
    private static void SetGLBankReconciliationActualBalance(object bankRecon, decimal actualBalance)
    {
        DataTable reconTable = GetProperty(bankRecon, "DataTableRecon") as DataTable;
        if (reconTable == null || reconTable.Rows.Count == 0 || !reconTable.Columns.Contains("ActualBankStatementBalance"))
        {
            return;
        }
        reconTable.Rows[0]["ActualBankStatementBalance"] = ConvertForDataColumn(reconTable.Columns["ActualBankStatementBalance"], actualBalance);
    }

    /// <summary>
    /// Returns 0 for a null row, a missing column, or text that does not parse, so one odd row
    /// cannot stop the payment total.
    /// </summary>
    private static decimal RowDecimal(DataRow row, string columnName)
    {
        if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName))
        {
            return 0m;
        }
        decimal value;
        return decimal.TryParse(Convert.ToString(row[columnName], CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out value) ? value : 0m;
    }

    /// <summary>
    /// The payment total is returned as invariant-culture text. The count and row objects are
    /// stored as they are.
    /// </summary>
    private static void AddGLBankReconciliationSelectionResult(IDictionary<string, object> result, BankReconSelectionSummary selectionSummary)
    {
        result["selectedRowCount"] = selectionSummary.Count;
        result["selectedPaymentTotal"] = selectionSummary.PaymentTotal.ToString(CultureInfo.InvariantCulture);
        result["selectedRows"] = selectionSummary.Rows;
    }

    /// <summary>
    /// Builds the reconciliation result shared by the draft and save paths. The reconDate is echoed
    /// as yyyy-MM-dd from the request, not read back from the document.
    /// </summary>
    private static IDictionary<string, object> GLBankReconciliationResult(string name, object bankRecon, string accNo, DateTime reconDate, string source)
    {
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", name },
            { "accNo", accNo },
            { "reconDate", reconDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
            { "bankReconState", Convert.ToString(GetProperty(bankRecon, "BankReconState"), CultureInfo.InvariantCulture) },
            { "detailCount", Convert.ToString(GetProperty(bankRecon, "DetailCount"), CultureInfo.InvariantCulture) },
            { "source", source }
        };
        DataTable masterTable = GetProperty(bankRecon, "DataTableMaster") as DataTable;
        if (masterTable != null && masterTable.Rows.Count > 0)
        {
            result["data"] = RowObject(masterTable.Rows[0]);
        }
        // Detail, sub-detail and recon rows go under separate keys, so callers can tell cleared
        // transactions apart from reconciliation totals.
        AddLineItems(result, GetProperty(bankRecon, "DataTableDetail") as DataTable);
        AddNamedTableItems(result, "subLines", GetProperty(bankRecon, "DataTableSubDetail") as DataTable);
        AddNamedTableItems(result, "reconciliationLines", GetProperty(bankRecon, "DataTableRecon") as DataTable);
        // Row counts and table summaries are added only when the document exposes its DataSet.
        // Otherwise totalRows and tables are left out.
        DataSet dataSet = GetProperty(bankRecon, "BankReconDataSet") as DataSet;
        if (dataSet != null)
        {
            result["totalRows"] = TotalRows(dataSet);
            result["tables"] = DataSetTableSummaries(dataSet);
        }
        return result;
    }
}
